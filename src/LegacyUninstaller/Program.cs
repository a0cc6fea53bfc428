/*
 * Removes an older MSI-installed package found through a fixed upgrade code and reports the result
 * as the process exit code. Main looks up the product code under the Windows Installer
 * UpgradeCodes key in the 64-bit HKLM view, converting between normal and packed GUID text with
 * _Reverse. When a product is found, the install folder on the system drive is first given an ACL
 * that _CheckProtected accepts, then msiexec removes the product silently. The static _logger is
 * set by Main and used directly by _GetProductCode, and leaving Main's using block writes the
 * buffered log to a file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using TbtDchInstallerShared;

namespace LegacyUninstaller
{
    class Program
    {
        #region Interop

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern uint GetWindowsDirectory(StringBuilder lpBuffer, uint uSize);

        #endregion Interop

        #region Public methods

        /// <summary>
        /// Returns 0 when the product is removed or was never found, -2 when msiexec gives any
        /// non-zero code (including the -1 RunProcess returns on timeout), and -1 when any step
        /// throws. Returning from inside the using block still disposes the logger, so every exit
        /// path writes the log file.
        /// </summary>
        static int Main(string[] args)
        {
            string logFile = string.Empty;

            // Assigned to the static field so _GetProductCode can log through it; storeToFile is
            // true, so Dispose writes all buffered lines to the temp folder.
            using (_logger = new ConsoleLogger("TBT-DCH-UNINSTALL-W32", true))
            {
                if (args.Length == 1)
                {
                    _logger.Log("Assuming first parameter is log file name");
                    // Only exactly one argument is taken as a log path, with its quotes removed
                    // before one pair is added: C:\my "log".txt becomes /log "C:\my log.txt".
                    logFile = $"/log \"{args[0].Replace("\"", "")}\"";
                }

                try
                {
                    // Null when the upgrade code key or its values are missing; a malformed value
                    // throws FormatException, which the catch below turns into -1.
                    Guid? w32ProductId = _GetProductCode(_legacyUpgradeCode);

                    // In case the upgrade code wasn't found, it means the w32 lacks as well.
                    if (w32ProductId == null)
                    {
                        _logger.Log($"W32 driver product id is not found, therefore not installed");
                        return ExitCodeSuccess;
                    }

                    // Runs before msiexec, so a delete that fails here throws and msiexec is never
                    // started.
                    _ApplySecurityPatchToW32InstallDirectory(_logger);

                    // The triple braces emit literal braces, giving /x {guid}; /QN runs with no UI
                    // and /norestart suppresses a reboot. After 60000 ms RunProcess kills msiexec
                    // and returns -1.
                    int uninstallExitCode = ProcessRunner.RunSystemToolInProcess("msiexec.exe",
                        $"/x {{{w32ProductId}}} /QN /norestart NO_DRIVERS=TRUE {logFile}",
                        out string msiexecOutput,
                        _logger, 60000);

                    if (uninstallExitCode != ExitCodeSuccess)
                    {
                        _logger.Log("Error: the W32 driver couldn't be uninstalled.");
                        return ExitCodeW32MsiUninstallFailed;
                    }
                }
                catch (Exception e)
                {
                    _logger.Log($"{e}");
                    return ExitCodeFail;
                }
            }

            return ExitCodeSuccess;
        }

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// If the W32 folder permissions have been changed, we can't uninstall W32.
        /// To solve it, we apply a security patch on w32 directory with admin-only write permissions.
        /// This way, we will be able to uninstall w32 no matter what permissions where assigned on the directory before.
        /// </summary>
        private static void _ApplySecurityPatchToW32InstallDirectory(ILogger log)
        {
            string w32InstallDir = $@"{_GetSystemDrivePath()}\Intel\Thunderbolt";

            if (Directory.Exists(w32InstallDir))
            {
                // An already-protected folder is left as it is, files included.
                if (_CheckProtected(w32InstallDir, log))
                {
                    log.Log("The W32 directory is already protected, no need to do it again.");
                    return;
                }

                // A delete that fails or doesn't finish within about 60 s throws out to Main,
                // ending with -1.
                _SafelyDeleteW32InstallDirectory(w32InstallDir, log);
            }

            Directory.CreateDirectory(w32InstallDir);

            _AssignAdminPermissionsToDir(w32InstallDir, log);

            // Removes files at the top level only; subfolders stay.
            _CleanDirectory(w32InstallDir);
        }

        /// <summary>
        /// Returns false at the first Allow rule, explicit or inherited, that grants Write to a SID
        /// outside _sidsWithWritePermissions, otherwise true, including when there are no rules.
        /// Deny rules never affect the result. HasFlag needs every bit of FileSystemRights.Write,
        /// so FullControl or Modify counts but AppendData alone does not.
        /// </summary>
        private static bool _CheckProtected(string w32InstallDir, ILogger log)
        {
            var dirInfo = new DirectoryInfo(w32InstallDir);

            // Requesting SecurityIdentifier makes IdentityReference.Value a SID string comparable
            // to the list entries.
            AuthorizationRuleCollection rules =
                dirInfo.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier));

            foreach (FileSystemAccessRule rule in rules)
            {
                if (_sidsWithWritePermissions.FirstOrDefault(sid => sid == rule.IdentityReference.Value) == null)
                {
                    if (rule.FileSystemRights.HasFlag(FileSystemRights.Write) &&
                        rule.AccessControlType == AccessControlType.Allow)
                    {
                        log.Log(
                            $@"Rule - {rule.IdentityReference} has the following permissions: {rule.FileSystemRights}");
                        return false;
                    }
                }
            }

            return true;
        }

        private static void _CleanDirectory(string w32InstallDir)
        {
            var dirInfo = new DirectoryInfo(w32InstallDir);
            
            foreach (FileInfo file in dirInfo.EnumerateFiles())
            {
                file.Delete();
            }
        }

        /// <summary>
        /// Drops the inherited rules and adds a fixed set: read and execute for S-1-1-0 and
        /// built-in Users, full control for Administrators and SYSTEM, each inherited by subfolders
        /// and files. Explicit rules already present are kept, since the existing security object
        /// is modified, not rebuilt.
        /// </summary>
        private static void _AssignAdminPermissionsToDir(string w32InstallDir, ILogger log)
        {
            var dirInfo = new DirectoryInfo(w32InstallDir);

            DirectorySecurity dirSecurity = dirInfo.GetAccessControl();

            dirSecurity.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            // true blocks inheritance from the parent; false discards inherited rules instead of
            // copying them as explicit ones.
            dirSecurity.SetAccessRuleProtection(true, false);
            dirSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-1-0"),
                FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            dirSecurity.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow));
            dirSecurity.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow));
            dirSecurity.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow));

            // Owner and rules reach the disk only here; if setting them is refused this throws and
            // Main returns -1.
            dirInfo.SetAccessControl(dirSecurity);
        }

        /// <summary>
        /// Deletes the folder through cmd under runas, then polls until it is gone. Throws if the
        /// command exits non-zero or the folder still exists after about 60 s.
        /// </summary>
        private static void _SafelyDeleteW32InstallDirectory(string w32InstallDir, ILogger log)
        {
            int res = ProcessRunner.RunSystemToolInProcess("cmd.exe",
                @"/c runas /trustlevel:0x20000 ""cmd /c rmdir /q /s " + w32InstallDir + @"""",
                out _, log, 60000);

            if (res != ExitCodeSuccess)
            {
                throw new Exception($"Couldn't delete the install directory {w32InstallDir}");
            }

            // runas returns once the removal has started, so wait up to the same timeout for the
            // folder to go.
            var waited = Stopwatch.StartNew();
            while (Directory.Exists(w32InstallDir) && waited.ElapsedMilliseconds < 60000)
            {
                Thread.Sleep(500);
            }

            if (Directory.Exists(w32InstallDir))
            {
                throw new Exception($"Couldn't delete the install directory {w32InstallDir}");
            }
        }

        private static string _GetWindowsDirectory()
        {
            // Weird but allows you to determine the needed size of the buffer
            uint size = 0;
            size = GetWindowsDirectory(null, size);

            // Create the right buffer
            var buffer = new StringBuilder((int)size);

            // And retrieve the path
            GetWindowsDirectory(buffer, size);

            return buffer.ToString();
        }

        private static string _GetSystemDrivePath()
        {
            return Path.GetPathRoot(_GetWindowsDirectory());
        }

        private static Guid? _GetProductCode(Guid upgradeCode)
        {
            string regUpgradeCodeFormat =
                _ConvertToRegistryFormat(upgradeCode);

            _logger.Log($"Searching for W32 product ID based on upgrade code");
            _logger.Log($"Upgrade code - {upgradeCode}");
            _logger.Log($"Upgrade code in reg format - {regUpgradeCodeFormat}");

            // Check that the Upgrade Code exists in the registry and if it does, retrieve the Product Code
            RegistryKey folderKey =
                _GetRegistryKey(Path.Combine(UpgradeCodesRegKey, regUpgradeCodeFormat));
            if (folderKey == null)
            {
                _logger.Log(
                    $"Upgrade code is not found in registry. The W32 not installed");
                return null;
            }

            // If the upgrade code folder exists, check if there's a product code, else error out
            // There is usually a single product code. In this instance we're only retrieving the first value
            string productCodeRaw = folderKey.GetValueNames().FirstOrDefault();
            folderKey.Dispose();
            // An empty name, as the key's default value is listed, also counts as no product.
            if (string.IsNullOrEmpty(productCodeRaw))
            {
                _logger.Log(
                    $"Upgrade code reg entry doesn't have value.");
                return null;
            }

            _logger.Log($"Found product W32 ID - {productCodeRaw}");

            return _ConvertFromRegistryFormat(productCodeRaw);
        }

        /// <summary>
        /// Reverses each chunk given by GuidRegistryFormatPattern:
        /// 01234567-89ab-cdef-0123-456789abcdef becomes 76543210ba98fedc1032547698badcfe.
        /// </summary>
        private static string _ConvertToRegistryFormat(Guid code)
        {
            return _Reverse(code, GuidRegistryFormatPattern);
        }

        private static Guid _ConvertFromRegistryFormat(string code)
        {
            // Exactly the pattern's 32 characters are needed; shorter input would make Substring
            // throw, longer would lose its tail.
            if (code == null || code.Length != 32)
            {
                throw new FormatException("Product code was in an invalid format");
            }

            code = _Reverse(code, GuidRegistryFormatPattern);
            return Guid.Parse(code);
        }

        /// <summary>
        /// Strips hyphens from value.ToString() and reverses the characters of consecutive chunks
        /// sized by pattern; applying it twice with one pattern restores the input.
        /// </summary>
        private static string _Reverse(object value, params int[] pattern)
        {
            string code = value.ToString().Replace("-", "");

            StringBuilder format = new StringBuilder();
            var offset = 0;
            foreach (int i in pattern)
            {
                format.Append(code.Substring(offset, i).Reverse().ToArray());
                offset += i;
            }

            return format.ToString();
        }

        /// <summary>
        /// Always opens the 64-bit view, whatever the process bitness; the caller disposes the
        /// returned key, and null means the path doesn't exist.
        /// </summary>
        private static RegistryKey _GetRegistryKey(string registryPath)
        {
            // Open the 64-bit view of the HKLM portion of the registry
            using (RegistryKey view64 =
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                return view64.OpenSubKey(registryPath);
            }
        }

        #endregion Private methods

        #region Fields

        private const int ExitCodeSuccess = 0;
        private const int ExitCodeFail = -1;
        private const int ExitCodeW32MsiUninstallFailed = -2;
        private static readonly Guid _legacyUpgradeCode = new Guid("98F4A036-8424-4944-9373-DB1ED859B6EE");
        private const string UpgradeCodesRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes";
        /// <summary>
        /// Sums to 32: the first three GUID groups are reversed whole, the last 16 digits pairwise.
        /// </summary>
        private static readonly int[] GuidRegistryFormatPattern = new int[] { 8, 4, 4, 2, 2, 2, 2, 2, 2, 2, 2 };
        private static readonly List<string> _sidsWithWritePermissions = new List<string> { "S-1-5-18", "S-1-5-32-544" };
        private static ConsoleLogger _logger;

        #endregion Fields
    }
}

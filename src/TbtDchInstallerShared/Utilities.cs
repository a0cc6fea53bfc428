using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TbtDchInstallerShared
{
    public class Utilities
    {
        /// <summary>
        ///     Returns the latest WiX binaries from the packages folder
        /// </summary>
        public static string GetWixBinariesPath()
        {
            // Paths are relative to the current directory, so this must run from the build folder.
            var versions = Directory.GetDirectories("..\\packages", "*WixSharp.wix.bin*");
            if (versions.Length == 0)
            {
                throw new DirectoryNotFoundException("Wix binaries aren't found in packages");
            }

            // The latest is picked by the version number in the folder name, so 10.x comes before 9.x.
            string wixBinariesPath = Path.GetFullPath(
                versions.OrderByDescending(d => new Version(Regex.Match(d, @"\d+(\.\d+)+").Value)).ElementAt(0) +
                @"\tools\bin");

            return wixBinariesPath;
        }

        public static void SignFile(string filepath, ILogger logger)
        {
            logger.Log($"Signing {filepath}");

            var buildFolder = Path.Combine(Environment.CurrentDirectory, "..");

            string args = @"/C ..\Scripts\SignFile.bat " + WrapArgWithQuotesForRunProcess(buildFolder) + " " +
                          WrapArgWithQuotesForRunProcess(filepath);

            bool hasCredentials = false;

            //In case that the credentials exist, it means signtool is invoked locally and should have credentials supplied
            //instead of using pre-configured stored credentials
            if (File.Exists(TbtDchInstallerConfig.SignCredentialsFilePath))
            {
                using (var file = new StreamReader(TbtDchInstallerConfig.SignCredentialsFilePath))
                {
                    var credentialsStr = file.ReadToEnd();
                    var credentials = credentialsStr.Split(' ');
                    // The file must hold at least two space-separated tokens, otherwise indexing
                    // throws.
                    args += $" {credentials[0]} {credentials[1]}";
                    hasCredentials = true;
                }
            }

            // Credentials must not end up in the log
            var res = ProcessRunner.RunProcess(@"cmd.exe", args, out _, hasCredentials ? null : logger);

            if (res != 0)
            {
                throw new Exception($@"Failed to sign {filepath}");
            }
        }

        /// <summary>
        /// Returns the first four-part version after "DriverVer", e.g. "1.41.1054.0"; throws
        /// VersionNotFoundException when absent.
        /// </summary>
        public static string GetDriverVersionFromInf(string infPath)
        {
            using (var reader = File.OpenText(infPath))
            {
                var content = reader.ReadToEnd();
                var r = new Regex(@"DriverVer.*,(?<driverVer>\d+\.\d+\.\d+\.\d+)");
                var m = r.Match(content);
                if (!m.Success)
                {
                    throw new VersionNotFoundException($"Driver version wasn't found in the {infPath}");
                }

                return m.Groups["driverVer"].Value;
            }
        }

        public static string WrapArgWithQuotesForRunProcess(string arg)
        {
            return arg;
        }
    }
}

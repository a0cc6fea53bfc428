/*
 * Runs the built LegacyUninstaller.exe under mono against a fake registry. MONO_REGISTRY_PATH
 * points Mono's file-based registry at a per-test temp root, and TMPDIR at the same root keeps the
 * uninstaller's log file there. Before each launch, _Run can write an upgrade-code key with or
 * without a value, then returns the exit code and captured standard output. The tests cover no
 * key, a 32-character product code, a key with no value and a 16-character code. Dispose deletes
 * the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TbtDchInstallerShared.Tests
{
    /// <summary>
    /// Runs the built LegacyUninstaller.exe under mono with its own file registry and temp folder.
    /// </summary>
    public class LegacyUninstallerTests : IDisposable
    {
        public LegacyUninstallerTests()
        {
            _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        [Fact]
        public void NothingRegisteredLogsNotInstalledToConsoleAndFile()
        {
            // With nothing registered and "msiexec.log" as the only argument, the uninstaller
            // treats that argument as a log file name.
            int exitCode = _Run(null, out string output, "msiexec.log");

            Assert.Equal(0, exitCode);
            Assert.Contains("Assuming first parameter is log file name", output);
            Assert.Contains("W32 driver product id is not found, therefore not installed", output);
            string logFile = Assert.Single(Directory.GetFiles(_root, "TBT-DCH-UNINSTALL-W32_log_*.txt"));
            // The file log must match the console output exactly.
            Assert.Equal(output, File.ReadAllText(logFile));
        }

        [Fact]
        public void RegisteredProductCodeIsFound()
        {
            _Run("1234567890abcdef1234567890abcdef", out string output);

            Assert.Contains("Found product W32 ID - 1234567890abcdef1234567890abcdef", output);
        }

        [Fact]
        public void UpgradeCodeKeyWithoutValueExitsZero()
        {
            int exitCode = _Run("", out string output);

            Assert.Equal(0, exitCode);
            Assert.Contains("Upgrade code reg entry doesn't have value.", output);
        }

        [Fact]
        public void ProductCodeOfWrongLengthFailsWithFormatError()
        {
            // Sixteen characters is half the length of the 32-character code that succeeds above.
            int exitCode = _Run("1234567890abcdef", out string output);

            // Unix exit statuses keep only 8 bits, so a negative code such as -1 reads as 255
            // here.
            Assert.Equal(255, exitCode);
            Assert.Contains("Product code was in an invalid format", output);
        }

        /// <summary>
        /// productCode null registers nothing; empty registers the upgrade-code key with no value.
        /// </summary>
        private int _Run(string productCode, out string output, params string[] args)
        {
            if (productCode != null)
            {
                // This folder tree stands for the key LocalMachine\...\UpgradeCodes\<code> in
                // Mono's file registry, with the product code stored as the name of a value.
                string key = Path.Combine(_root, "LocalMachine", "software", "microsoft", "windows",
                    "currentversion", "installer", "upgradecodes", "630a4f89424844943937bde18d956bee");
                Directory.CreateDirectory(key);
                File.WriteAllText(Path.Combine(key, "values.xml"), productCode == ""
                    ? "<values/>"
                    : $"<values><value name=\"{productCode}\" type=\"string\"/></values>");
            }

            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LegacyUninstaller.exe");
            var startInfo = new ProcessStartInfo("mono", $"\"{exe}\" {string.Join(" ", args)}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = _root;
            startInfo.EnvironmentVariables["TMPDIR"] = _root;
            // MONO_IOMAP=all lets Mono resolve paths regardless of case and accept backslashes.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";

            using (Process process = Process.Start(startInfo))
            {
                // Standard output is read to the end before waiting, so a full pipe cannot block
                // the child while the test waits on it.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private readonly string _root;
    }
}

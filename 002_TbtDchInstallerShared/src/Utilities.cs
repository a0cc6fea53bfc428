/*
 * Helpers for the build steps: finding the newest WixSharp binaries under ..\packages, signing a
 * file through a batch script run by cmd.exe, and reading the version from a driver INF file.
 * Relative paths resolve against the current directory, whose parent must hold the packages and
 * Scripts folders.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TbtDchInstallerShared
{
    public class Utilities
    {
        public static string GetWixBinariesPath()
        {
            // Picks the folder with the greatest version number, so 10.x comes before 9.x.
            var versions = Directory.GetDirectories(@"..\packages", @"*WixSharp.wix.bin*");
            if (versions.Length == 0)
                throw new DirectoryNotFoundException("Wix binaries aren't found in packages");

            // The regex takes the first dotted number in the whole path, so
            // "..\packages\WixSharp.wix.bin.3.11.2" yields 3.11.2. A path with no such number
            // makes the Version constructor throw.
            var wixpath = versions.OrderByDescending(d => new Version(Regex.Match(d, @"\d+(\.\d+)+").Value)).ElementAt(0);
            return Path.GetFullPath(wixpath + @"\tools\bin");
        }

        public static void SignFile(string filepath, ILogger logger)
        {
            logger.Log("Signing " + filepath);

            var parentDir = Path.Combine(Environment.CurrentDirectory, "..");
            // /C makes cmd run the batch file and then exit, so RunProcess can wait for it to
            // finish.
            var scriptArgs = String.Concat(
                @"/C ..\Scripts\SignFile.bat",
                " ",
                WrapArgWithQuotesForRunProcess(parentDir),
                " ",
                WrapArgWithQuotesForRunProcess(filepath));

            var hasCredentials = false;
            if (File.Exists(TbtDchInstallerConfig.SignCredentialsFilePath))
            {
                using (var sr = new StreamReader(TbtDchInstallerConfig.SignCredentialsFilePath))
                {
                    // The file's whole text is split on single spaces and the first two tokens are
                    // appended. Fewer than two tokens throws.
                    var creds = sr.ReadToEnd().Split(' ');
                    scriptArgs += " " + creds[0] + " " + creds[1];
                    hasCredentials = true;
                }
            }

            string output;
            // When credentials are present, no logger is passed, so RunProcess does not log the
            // argument line that holds them; the output is logged afterwards instead. A timeout
            // returns -1, so it also throws below.
            var exitCode = ProcessRunner.RunProcess("cmd.exe", scriptArgs, out output, hasCredentials ? null : logger);
            if (hasCredentials)
                logger.Log(output);
            if (exitCode != 0)
                throw new Exception("Failed to sign " + filepath);
        }

        public static string GetDriverVersionFromInf(string infPath)
        {
            using (StreamReader reader = File.OpenText(infPath))
            {
                var content = reader.ReadToEnd();
                var driverVersionRegex = new Regex(@"DriverVer.*,(?<driverVer>\d+\.\d+\.\d+\.\d+)");
                var match = driverVersionRegex.Match(content);
                if (!match.Success)
                {
                    throw new VersionNotFoundException("Driver version wasn't found in the " + infPath);
                }
                return match.Groups["driverVer"].Value;
            }
        }

        public static string WrapArgWithQuotesForRunProcess(string arg)
        {
            // Returns the argument unchanged, so paths reach the command line exactly as given.
            return arg;
        }
    }
}

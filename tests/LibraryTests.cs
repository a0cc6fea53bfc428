/*
 * Tests the shared installer library: the logger's line format and its copy in the temp folder,
 * running a child process with and without a timeout, the fixed language list, and the Utilities
 * helpers for INF versions, WiX package lookup and signing. UtilitiesTests makes a fresh temp root
 * per test and sets the current directory to a Build folder inside it, so relative paths such as
 * ..\packages and ..\Scripts resolve inside that root. Dispose puts the directory back and removes
 * the tree. CaptureConsole swaps Console.Out around an action and hands back the non-empty lines
 * written.
 */
using System;
using System.Data;
using System.IO;
using TbtDchInstallerShared;
using Xunit;

// The tests swap the console and the current directory, which are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TbtDchInstallerShared.Tests
{
    public class ConsoleLoggerTests
    {
        [Fact]
        public void LogWritesStampedLineToConsoleAndOnDisposeToTempFile()
        {
            // A GUID in N format keeps the name unique, so the temp folder holds exactly one
            // matching log file and Assert.Single can find it.
            string name = "TEST-" + Guid.NewGuid().ToString("N");
            // The hour is read before and after the run, so a test that crosses an hour boundary
            // (say 09:59:59 to 10:00:00) still passes with either "09" or "10".
            string hourBefore = DateTime.Now.ToString("HH");
            string[] lines = LibraryTestHelpers.CaptureConsole(() =>
            {
                using (var logger = new ConsoleLogger(name, true))
                {
                    // Passing caller info explicitly fixes the expected tag: the path is cut to
                    // its last folder and file name, giving a line like "TEST-...: 14:03:07.125
                    // [member@proj\Utilities.cs:42] text".
                    logger.Log("text", "member", @"C:\src\proj\Utilities.cs", 42);
                }
            });
            string[] hours = { hourBefore, DateTime.Now.ToString("HH") };

            string line = Assert.Single(lines);
            Assert.Matches($@"^{name}: \d\d:\d\d:\d\d\.\d{{3}} \[member@proj\\Utilities\.cs:42\] text$", line);
            // The two characters right after "name: " are the hour of the time stamp.
            Assert.Contains(line.Substring(name.Length + 2, 2), hours);

            // The log file is looked for only after the using block has ended and the logger has
            // been disposed.
            string logFile = Assert.Single(Directory.GetFiles(Path.GetTempPath(), name + "_log_*.txt"));
            try
            {
                Assert.Equal(lines, File.ReadAllLines(logFile));
                // The GUID and the TEST- prefix contain no underscore, so after the name and
                // "log", the sixth underscore-separated field must be one of the two hours.
                Assert.Contains(Path.GetFileNameWithoutExtension(logFile).Split('_')[5], hours);
            }
            finally
            {
                // Deleting in finally keeps a failed assertion from leaving the log file behind in
                // the shared temp folder.
                File.Delete(logFile);
            }
        }
    }

    public class ProcessRunnerTests
    {
        [Fact]
        public void RunProcessReturnsExitCodeAndStandardOutput()
        {
            // This runs through sh, and echo adds the trailing "\n" that the output check expects.
            int exitCode = ProcessRunner.RunProcess("sh", "-c \"echo hello; exit 3\"", out string output);

            Assert.Equal(3, exitCode);
            Assert.Equal("hello\n", output);
        }

        [Fact]
        public void RunProcessGivesMinusOneAndEmptyOutputAfterTimeout()
        {
            // The timeout of 500 is far below the 10-second sleep, and exec makes sleep the
            // started process itself.
            int exitCode = ProcessRunner.RunProcess("sh", "-c \"echo lost; exec sleep 10\"",
                out string output, null, 500);

            Assert.Equal(-1, exitCode);
            // Output is empty although "lost" was echoed before the timeout, so whatever was read
            // before a timeout is dropped.
            Assert.Equal(string.Empty, output);
        }
    }

    public class TbtDchInstallerConfigTests
    {
        [Fact]
        public void LanguagesToCodesStringJoinsTheCultureNamesInOrder()
        {
            // The order matters. Adding or reordering a language in the config means updating this
            // string.
            Assert.Equal("en-US,de-DE,es-ES,fr-FR,it-IT,ja-JP,ko-KR,pt-BR,zh-CN,zh-TW,zh-HK,uk-UA",
                TbtDchInstallerConfig.LanguagesToCodesString());
        }
    }

    public class UtilitiesTests : IDisposable
    {
        public UtilitiesTests()
        {
            _originalDirectory = Environment.CurrentDirectory;
            _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(_root, "Build")).FullName;
        }

        public void Dispose()
        {
            // The old directory is restored first, so the process is no longer inside the tree
            // that the next line deletes.
            Environment.CurrentDirectory = _originalDirectory;
            Directory.Delete(_root, true);
        }

        [Fact]
        public void GetDriverVersionFromInfReadsDriverVerOrThrows()
        {
            // Only the part of DriverVer after the comma is expected back as the version.
            File.WriteAllText("driver.inf", "[Version]\nClass=System\nDriverVer=01/02/2020,1.41.1054.0\n");
            File.WriteAllText("empty.inf", "[Version]\nClass=System\n");

            Assert.Equal("1.41.1054.0", Utilities.GetDriverVersionFromInf("driver.inf"));
            Assert.Throws<VersionNotFoundException>(() => Utilities.GetDriverVersionFromInf("empty.inf"));
        }

        [Fact]
        public void GetWixBinariesPathTakesTheLatestPackageOrThrows()
        {
            string packages = Directory.CreateDirectory(Path.Combine(_root, "packages")).FullName;
            // A packages folder with no WixSharp.wix.bin package makes the lookup throw.
            Assert.Throws<DirectoryNotFoundException>(() => Utilities.GetWixBinariesPath());

            Directory.CreateDirectory(Path.Combine(packages, "WixSharp.wix.bin.3.9.0", "tools", "bin"));
            // The test expects 3.10.0 to win, although a plain string ordering would put it below
            // 3.9.0.
            Directory.CreateDirectory(Path.Combine(packages, "WixSharp.wix.bin.3.10.0", "tools", "bin"));

            Assert.Equal(Path.Combine(packages, "WixSharp.wix.bin.3.10.0", "tools", "bin"),
                Utilities.GetWixBinariesPath());
        }

        [Fact]
        public void SignFileRunsTheSigningScriptAndKeepsCredentialsOutOfTheLog()
        {
            File.WriteAllText("driver.inf", "");

            // No Credentials.txt exists yet. The log only has to show the cmd line that runs the
            // batch script.
            string[] log = LibraryTestHelpers.CaptureConsole(
                () => Utilities.SignFile("driver.inf", new ConsoleLogger("SIGN")));
            Assert.Contains(log, line => line.Contains(@"/C ..\Scripts\SignFile.bat"));

            Directory.CreateDirectory(Path.Combine(_root, "Scripts"));
            File.WriteAllText(Path.Combine(_root, "Scripts", "Credentials.txt"), "user secret");
            log = LibraryTestHelpers.CaptureConsole(
                () => Utilities.SignFile("driver.inf", new ConsoleLogger("SIGN")));
            Assert.Contains(log, line => line.Contains("Signing driver.inf"));
            // The credentials file holds "user secret", so this proves its contents never reach
            // the log even on a successful call.
            Assert.DoesNotContain(log, line => line.Contains("secret"));

            // A file that doesn't exist gives a plain Exception with this exact message.
            var e = Assert.Throws<Exception>(() => Utilities.SignFile("missing.inf", new ConsoleLogger("SIGN")));
            Assert.Equal("Failed to sign missing.inf", e.Message);
        }

        private readonly string _originalDirectory;
        private readonly string _root;
    }

    internal static class LibraryTestHelpers
    {
        public static string[] CaptureConsole(Action action)
        {
            TextWriter original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                // Console.Out is restored in finally, so a throwing action cannot leave later
                // tests writing into this buffer.
                Console.SetOut(original);
            }
            // RemoveEmptyEntries drops the empty item after the final newline and any blank lines.
            return writer.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}

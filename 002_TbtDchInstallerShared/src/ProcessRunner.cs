/*
 * Runs an external program with no window, captures its standard output and returns its exit code,
 * killing it if it runs past a timeout. The two wrapper methods only build a full path under the
 * Windows system directory and hand off to RunProcess. All three therefore share the same logging,
 * timeout and return rules.
 */
using System.Diagnostics;

namespace TbtDchInstallerShared
{
    public class ProcessRunner
    {
        /// <summary>
        /// Returns the child's exit code and puts its stdout in output. If the timeout elapses, the
        /// child is killed and the method returns -1 with an empty output. Only standard output is
        /// redirected; standard error is not captured.
        /// </summary>
        public static int RunProcess(string fileName, string args, out string output, ILogger logger = null, int timeoutMs = 60000)
        {
            logger?.Log("Running process - " + fileName + " with args - " + args);

            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    Arguments = args,
                    CreateNoWindow = true,
                    UseShellExecute = false,

                    FileName = fileName,
                    RedirectStandardOutput = true
                };
                process.Start();
                logger?.Log("Process started");
                // Output is read in the background while waiting, which avoids a full pipe blocking
                // the child and still lets the timeout apply to a child that keeps its output open.
                var stdOutReading = process.StandardOutput.ReadToEndAsync();
                process.WaitForExit(timeoutMs);

                // The bool from WaitForExit is not used; HasExited decides between the finished
                // path and the timed-out path.
                if (process.HasExited)
                {
                    // This blocks until the background read ends, which happens once the child's
                    // output stream closes.
                    var stdOut = stdOutReading.Result;
                    logger?.Log("Finished running process " + fileName + " with args - " + args);
                    logger?.Log("--------------------------------------------------------");
                    logger?.Log("Process output:");
                    logger?.Log(stdOut);
                    logger?.Log("--------------------------------------------------------");
                    output = stdOut;
                    return process.ExitCode;
                }

                logger?.Log(string.Format("The process is still running after {0}ms. killing it", timeoutMs));
                process.Kill();
            }

            output = string.Empty;
            return -1;
        }

        public static int RunSystemToolInProcess(string toolName, string args, out string output, ILogger logger = null, int timeoutMs = 60000)
        {
            return RunProcess(_PrependWithSystemDirectory(toolName), args, out output, logger, timeoutMs);
        }

        public static int RunPowerShellInProcess(string args, out string output, ILogger logger = null, int timeoutMs = 60000)
        {
            return RunProcess(_PrependWithSystemDirectory(@"WindowsPowerShell\v1.0\powershell.exe"), args, out output, logger, timeoutMs);
        }

        private static string _PrependWithSystemDirectory(string toolName)
        {
            // For example, "cmd.exe" becomes the system directory followed by "\cmd.exe".
            return $@"{System.Environment.SystemDirectory}\{toolName}";
        }
    }
}

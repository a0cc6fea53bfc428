/*
 * Starts an executable with no window and standard output redirected, waits up to a timeout, and
 * returns its exit code with the captured output. A process still running at the timeout is
 * killed, and the caller gets -1 with empty output. The two wrappers only resolve a path under
 * Environment.SystemDirectory before delegating, and each method logs only when a logger is
 * passed.
 */
using System.Diagnostics;

namespace TbtDchInstallerShared
{
    public class ProcessRunner
    {
        #region Public methods

        public static int RunProcess(string fileName, string args, out string output, ILogger logger = null,
            int timeoutMs = 60000)
        {
            logger?.Log($"Running process - {fileName} with args - {args}");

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
                // Start throws if fileName can't be run, for example a missing file, and that
                // exception reaches the caller.
                process.Start();

                logger?.Log("Process started");

                // Output is read in the background while waiting, which avoids a deadlock on a full
                // pipe and still lets the timeout apply to a process that keeps its output open.
                var stdOutReading = process.StandardOutput.ReadToEndAsync();

                process.WaitForExit(timeoutMs);

                if (process.HasExited)
                {
                    // Result waits for the background read to reach the end of the stream.
                    string stdOut = stdOutReading.Result;
                    logger?.Log($"Finished running process {fileName} with args - {args}");
                    logger?.Log("--------------------------------------------------------");
                    logger?.Log("Process output:");
                    logger?.Log(stdOut);
                    logger?.Log("--------------------------------------------------------");

                    output = stdOut;
                    return process.ExitCode;
                }
                else
                {
                    logger?.Log($"The process is still running after {timeoutMs}ms. killing it");
                    // After Kill, control leaves the using block and falls through to the -1
                    // return below.
                    process.Kill();
                }
            }

            output = string.Empty;
            return -1;
        }

        public static int RunSystemToolInProcess(string toolName, string args, out string output,
            ILogger logger = null, int timeoutMs = 60000)
        {
            return RunProcess(_PrependWithSystemDirectory(toolName), args, out output, logger, timeoutMs);
        }

        public static int RunPowerShellInProcess(string args, out string output, ILogger logger = null,
            int timeoutMs = 60000)
        {
            string powerShell = _PrependWithSystemDirectory(@"WindowsPowerShell\v1.0\powershell.exe");
            return RunProcess(powerShell, args, out output, logger, timeoutMs);
        }

        #endregion Public methods

        #region Private Static methods

        /// <summary>
        /// Gives a path such as C:\Windows\system32\msiexec.exe; no check is made that the file
        /// exists.
        /// </summary>
        private static string _PrependWithSystemDirectory(string toolName)
        {
            return System.Environment.SystemDirectory + @"\" + toolName;
        }

        #endregion Private Static methods
    }
}

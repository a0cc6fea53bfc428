/*
 * Writes timestamped log lines to the console and can also keep them in memory, so that Dispose
 * writes them all to a file in the temp folder. Whether lines are kept is fixed at construction.
 * Log is the only way messages come in. A logger made with storeToFile must be disposed, or its
 * kept lines never reach disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TbtDchInstallerShared
{
    public class ConsoleLogger : ILogger, IDisposable
    {
        private readonly string _name;
        /// <summary>
        /// This list is created only when storing to file and stays null otherwise; Log and the
        /// flush both depend on that.
        /// </summary>
        private readonly List<string> _logBuffer;
        private readonly bool _storeToFile;

        public ConsoleLogger(string name, bool storeToFile = false)
        {
            _name = name;
            _storeToFile = storeToFile;

            if (_storeToFile) _logBuffer = new List<string>();
        }

        public void Log(string strMessage,
            [CallerMemberName] string member = "",
            [CallerFilePath] string filepath = "",
            [CallerLineNumber] int line = 0)
        {
            var shortFilePath = _ToShortFileName(filepath);
            // Each line reads "name: HH:mm:ss.fff [member@shortpath:line] message", with the
            // member, path and line number filled in by the compiler at the call site.
            var newMessage = string.Format("{0}: {1:HH:mm:ss.fff} [{2}@{3}:{4}] {5}", _name, DateTime.Now, member, shortFilePath, line, strMessage);
            Console.WriteLine(newMessage);
            _logBuffer?.Add(newMessage);
        }

        public void Dispose()
        {
            _FlushToFile();
        }

        private void _FlushToFile()
        {
            if (!_storeToFile) return;

            using (StreamWriter sw = File.CreateText(_GetLogFileName()))
            {
                foreach (var line in _logBuffer)
                {
                    sw.WriteLine(line);
                }
            }
        }

        private string _GetLogFileName()
        {
            // The file name carries the time to the second, and File.CreateText overwrites, so two
            // flushes in the same second leave a single file.
            return string.Format("{0}\\{1}_log_{2:yyyy_MM_dd_HH_mm_ss}.txt", Path.GetTempPath(), _name, DateTime.Now);
        }

        /// <summary>
        /// Keeps the last nameTokensCnt backslash-separated parts of the caller's path, so
        /// "C:\src\proj\Log.cs" with 2 gives "proj\Log.cs". Shorter paths come back whole.
        /// </summary>
        private static string _ToShortFileName(string filepath, int nameTokensCnt = 2)
        {
            var fileNameTokens = filepath.Split('\\');
            return fileNameTokens.Count() <= nameTokensCnt
                ? string.Join("\\", fileNameTokens)
                : string.Join("\\", fileNameTokens.Skip(fileNameTokens.Count() - nameTokensCnt));
        }
    }
}

/*
 * Writes each message to the console, prefixed with the logger name, time, calling member, a short
 * file path and line, and with storeToFile set also keeps every line in memory. Dispose writes the
 * kept lines to a new timestamped file in the temp folder.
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
        #region Constructor

        /// <summary>
        /// The buffer exists only when storeToFile is true; Log and _FlushToFile both rely on that
        /// to skip buffering and writing otherwise.
        /// </summary>
        public ConsoleLogger(string name, bool storeToFile = false)
        {
            _name = name;
            _storeToFile = storeToFile;
            if (_storeToFile)
            {
                _logBuffer = new List<string>();
            }
        }

        #endregion Constructor

        #region Public methods

        public void Log(string strMessage,
            [CallerMemberName] string member = "",
            [CallerFilePath] string filepath = "",
            [CallerLineNumber] int line = 0)
        {
            string shortFilePath = _ToShortFileName(filepath);
            // Example: "APP: 15:04:05.123 [Main@LegacyUninstaller\Program.cs:366] text".
            string newMessage =
                $"{_name}: {DateTime.Now:HH:mm:ss.fff} [{member}@{shortFilePath}:{line}] {strMessage}";

            Console.WriteLine(newMessage);

            _logBuffer?.Add(newMessage);
        }

        #endregion Public methods

        #region IDisposable

        public void Dispose()
        {
            _FlushToFile();
        }
              
        #endregion IDisposable

        #region Private methods

        private void _FlushToFile()
        {
            if (!_storeToFile)
            {
                return;
            }

            string logFileName = _GetLogFileName();

            // CreateText replaces any existing file of that name.
            using (StreamWriter logFile = File.CreateText(logFileName))
            {
                foreach (string line in _logBuffer)
                {
                    logFile.WriteLine(line);
                }
            }
        }

        private string _GetLogFileName()
        {
            // The temp path already ends in a separator, so the name holds a doubled backslash.
            return $@"{Path.GetTempPath()}\{_name}_log_{DateTime.Now:yyyy_MM_dd_HH_mm_ss}.txt";
        }

        #endregion Private methods

        #region Private Static methods

        /// <summary>
        /// Splits on backslashes only and keeps the last nameTokensCnt parts:
        /// C:\src\LegacyUninstaller\Program.cs has 4 parts, the first 2 are skipped, leaving
        /// LegacyUninstaller\Program.cs. Paths of 2 or fewer parts come back unchanged.
        /// </summary>
        private static string _ToShortFileName(string filepath, int nameTokensCnt = 2)
        {
            string[] tokens = filepath.Split('\\');
            if (tokens.Count() <= nameTokensCnt)
            {
                return string.Join(@"\", tokens);
            }
            return string.Join(@"\", tokens.Skip(tokens.Count() - nameTokensCnt));
        }

        #endregion Private Static methods

        #region Fields

        private readonly string _name;
        private readonly List<string> _logBuffer;
        private readonly bool _storeToFile;

        #endregion Fields
    }
}

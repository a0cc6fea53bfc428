/*
 * Logging contract whose caller attributes let C# fill in the calling member, file and line.
 */
using System.Runtime.CompilerServices;

namespace TbtDchInstallerShared
{
    public interface ILogger
    {
        void Log(string strMessage,
            [CallerMemberName] string member = "",
            [CallerFilePath] string filepath = "",
            [CallerLineNumber] int line = 0);
    }
}

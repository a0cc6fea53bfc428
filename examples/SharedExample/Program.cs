using System;
using TbtDchInstallerShared;

namespace SharedExample
{
    class Program
    {
        #region Public methods

        /// <summary>
        /// Runs from a build folder, as the installer's build steps do: the single argument names
        /// the driver INF, and ..\packages and ..\Scripts lie beside the build folder.
        /// </summary>
        static int Main(string[] args)
        {
            using (var logger = new ConsoleLogger(TbtDchInstallerConfig.LogPrefix + "SHARED-EXAMPLE"))
            {
                try
                {
                    logger.Log($"Driver version - {Utilities.GetDriverVersionFromInf(args[0])}");
                    logger.Log($"Installer languages - {TbtDchInstallerConfig.LanguagesToCodesString()}");
                    logger.Log($"WiX binaries - {Utilities.GetWixBinariesPath()}");

                    Utilities.SignFile(args[0], logger);
                    logger.Log($"Signed {args[0]}");
                }
                catch (Exception e)
                {
                    logger.Log($"{e}");
                    return ExitCodeFail;
                }
            }

            return ExitCodeSuccess;
        }

        #endregion Public methods

        #region Fields

        private const int ExitCodeSuccess = 0;
        private const int ExitCodeFail = -1;

        #endregion Fields
    }
}

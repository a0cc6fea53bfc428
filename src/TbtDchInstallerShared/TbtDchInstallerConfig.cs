/*
 * Holds constants shared across the installer projects: installer identity GUIDs, relative build
 * paths, file and display names, a log prefix and the table of supported languages. Relative paths
 * such as ..\results resolve against the current directory of whichever process uses them.
 */
using System.Collections.Generic;
using System.Linq;

namespace TbtDchInstallerShared
{
    public static class TbtDchInstallerConfig
    {
        #region Constants

        public const string TbtDchInstallerUpgradeCode = "EB9A731F-0E3B-4E7C-8F50-ECFB51B15499";
        public const string TbtDchInstallerProductId = "b5fa4424-ef3e-44e5-bab7-3cccf8fcb4f4";
        public const string TbtDchInstallerBootstrapperUpgradeCode = "269B9F35-CC32-4598-AAC4-A4887FC86CFE";
        public const string ResultsFolder = @"..\results";
        public const string DchMsiName = @"dch_setup";
        public const string InstallDir = @"%WindowsFolder%\Intel\Thunderbolt";
        public const string DchDriverFolderName = @"drivers_folder";
        public const string TccFolderName = @"tcc_folder";
        public const string DchBaseInfName = @"TbtHostController.inf";
        public const string DchExtInfName = @"TbtHostControllerExtension.inf";
        public const string LegacyUninstallerName = @"LegacyUninstaller.exe";
        public const string PreconditionsCheckerName = @"InstallPreconditionsChecker.exe";
        public const string PostInstallationCleanerName = @"PostInstallationCleaner.exe";
        public const string SignFileScriptPath = @"..\Scripts\SignFile.bat";
        /// <summary>
        /// Utilities.SignFile reads this file, splits it on spaces and appends the first two parts
        /// to the signing command.
        /// </summary>
        public const string SignCredentialsFilePath = @"..\Scripts\Credentials.txt";
        public const string SwName = "Thunderbolt™ Software";
        public const string FinalInstallerName = "Thunderbolt(TM) Software Installer";
        /// <summary>
        /// Sits inside ResultsFolder; changing one without the other moves the token out of the
        /// results folder.
        /// </summary>
        public const string DchInstallerSignedTokenPath = @"..\results\DchInstallerSigned.token";
        public const string LogPrefix = "TBT-DCH-";
        public const string LegacyPlugMsiName = @"TbtLegacyPlug";

        #endregion Constants

        #region Public static methods

        /// <summary>
        /// Joins the dictionary keys, the culture names, not the numeric values:
        /// en-US,de-DE,...,uk-UA in enumeration order. Aggregate without a seed would throw
        /// InvalidOperationException if the table were empty.
        /// </summary>
        public static string LanguagesToCodesString()
        {
            return Languages.Keys.Aggregate((res, code) => $@"{res},{code}");
        }

        #endregion Public static methods

        #region Fields

        /// <summary>
        /// Maps twelve culture names to Windows locale IDs written as decimal strings.
        /// </summary>
        public static readonly Dictionary<string, string> Languages =
            new Dictionary<string, string>
            {
                { "en-US", "1033" },
                { "de-DE", "1031" },
                { "es-ES", "1034" },
                { "fr-FR", "1036" },
                { "it-IT", "1040" },
                { "ja-JP", "1041" },
                { "ko-KR", "1042" },
                { "pt-BR", "1046" },
                { "zh-CN", "2052" },
                { "zh-TW", "1028" },
                { "zh-HK", "3076" },
                { "uk-UA", "1058" }
            };

        #endregion Fields
    }
}

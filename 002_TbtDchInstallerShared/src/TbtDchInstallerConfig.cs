/*
 * Holds fixed settings shared by the installer projects. These are a table of supported culture
 * names, product and upgrade identifiers, file and folder names, and paths relative to the working
 * directory.
 */
using System.Collections.Generic;
using System.Linq;

namespace TbtDchInstallerShared
{
    public static class TbtDchInstallerConfig
    {
        /// <summary>
        /// Maps each supported culture name to a numeric code kept as a string.
        /// LanguagesToCodesString reads only the keys of this table.
        /// </summary>
        public static readonly Dictionary<string, string> Languages = new Dictionary<string, string>
        {
            {"en-US", "1033"},
            {"de-DE", "1031"},
            {"es-ES", "1034"},
            {"fr-FR", "1036"},
            {"it-IT", "1040"},
            {"ja-JP", "1041"},
            {"ko-KR", "1042"},
            {"pt-BR", "1046"},
            {"zh-CN", "2052"},
            {"zh-TW", "1028"},
            {"zh-HK", "3076"},
            {"uk-UA", "1058"}
        };

        /// <summary>
        /// Joins the culture names, not the codes, with commas in the dictionary's enumeration
        /// order, for example "en-US,de-DE,...". Aggregate without a seed would throw if the table
        /// were empty.
        /// </summary>
        public static string LanguagesToCodesString()
        {
            return Languages.Keys.Aggregate((res, code) => res + "," + code);
        }
        public const string TbtDchInstallerUpgradeCode = "EB9A731F-0E3B-4E7C-8F50-ECFB51B15499";
        public const string TbtDchInstallerProductId = "b5fa4424-ef3e-44e5-bab7-3cccf8fcb4f4";
        public const string TbtDchInstallerBootstrapperUpgradeCode = "269B9F35-CC32-4598-AAC4-A4887FC86CFE";
        /// <summary>
        /// Paths starting with ".." resolve against the process's current directory, not the
        /// executable's folder.
        /// </summary>
        public const string ResultsFolder = @"..\results";
        public const string DchMsiName = @"dch_setup";
        /// <summary>
        /// The percent-delimited name is stored literally; nothing in this class expands it.
        /// </summary>
        public const string InstallDir = @"%WindowsFolder%\Intel\Thunderbolt";
        public const string DchDriverFolderName = @"drivers_folder";
        public const string TccFolderName = @"tcc_folder";
        public const string DchBaseInfName = @"TbtHostController.inf";
        public const string DchExtInfName = @"TbtHostControllerExtension.inf";
        public const string LegacyUninstallerName = @"LegacyUninstaller.exe";
        public const string PreconditionsCheckerName = @"InstallPreconditionsChecker.exe";
        public const string PostInstallationCleanerName = @"PostInstallationCleaner.exe";
        public const string SignFileScriptPath = @"..\Scripts\SignFile.bat";
        public const string SignCredentialsFilePath = @"..\Scripts\Credentials.txt";
        public const string SwName = @"Thunderbolt™ Software";
        /// <summary>
        /// The product has two names: one with the trademark sign and one spelled "(TM)".
        /// </summary>
        public const string FinalInstallerName = @"Thunderbolt(TM) Software Installer";
        public const string DchInstallerSignedTokenPath = @"..\results\DchInstallerSigned.token";
		public const string LogPrefix = @"TBT-DCH-";
		public const string LegacyPlugMsiName = @"TbtLegacyPlug";
    }
}

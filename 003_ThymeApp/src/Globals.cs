/*
 * Holds application-wide constants and a few computed paths: registry key and value names, the
 * start-minimized command-line switch, timing and list-size limits, data folder and file-extension
 * names, bracketed placeholder tokens, and a public key in PEM form. The path properties are
 * recomputed on every read, from the roaming application-data folder or from the folder of the
 * running executable.
 */
using System;
using System.Windows;
using System.IO;


namespace ThymeApp
{
    /// <summary>
    /// Generic static class for containing all application defined global variables.
    /// Should have no instance being used at any time.
    /// </summary>
    public static class Globals
    {
        public const    int     MinimumScreenBottomMargin = 150;
        public const    float   UITopAnchorPercentage = 0.333333333f;

        /// <summary>
        /// These key paths carry no hive; the registry helpers in Utils open such paths under
        /// HKEY_CURRENT_USER. Values under the Windows Run key start programs at user logon, and
        /// RegisterKeyThymeRun names the value used there.
        /// </summary>
        public const    string  RegisterKeySubsetDefaultRun = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        public const    string  RegisterKeyThymeRun = @"Thyme";
        public const    string  RegisterKeySubsetThyme = @"SOFTWARE\pelvaLor\Thyme";
        public const    string  RegisterKeyThymeSettingsPath = @"ThymeSettingsPath";

        public const    string  StartMinimizedArgument = @"-startminimized";
        public const    string  PremiumFeatureAddendumtext = " -- REQUIRES THYME PREMIUM.";

        public const    int     UpdateWaitTime = 5;
        public const    int     ConsumingReactionUpdateWaitTime = 50;
        public const    int     RemainOnScreenBeforeAutoSelect = 1500;

        public const    int     MinDisplayedItems = 3;
        public const    int     MaxDisplayedItems = 50;

        // FOLDERS
        public const    string  ThymeDataFolder = @"thymedata";
        public const    string  GlobalFolder = @"global";
        public const    string  LocalFolder = @"local";

        // Extensions
        public const    string  PrefsPath = @"prefs\";
        public const    string  PrefsExtension = @".thmpref";

        /// <summary>
        /// Folder names end in a backslash, so appending a file name by plain concatenation still
        /// gives a valid relative path.
        /// </summary>
        public const    string  ThemesPath = @"themes\";
        public const    string  ImagesPath = @"images\";
        public const    string  OtherPath = @"other\";

        public const    string  ThemesExtension = @".thmtheme";
        public const    string  DefaultThemeName = @"Thyme";

        // variables
        public const string SP_Parameter = "[PAR]";
        public const string SP_SelectedText = "[SELTEXT]";
        public const string SP_ClipboardText = "[CLIPTEXT]";

        // METHODS
        public static  string   DefaultDataPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "pelvaLor");
            }
        }

        public static string InstallationDataLocation
        {
            get
            {
                // Goes through Utils.GetExecutableFolder, which uses Environment.ProcessPath, so
                // the folder sits next to the running .exe, not under the current directory.
                return Path.Combine(Utils.GetExecutableFolder(), ThymeDataFolder);
            }
        }

        public static string DefaultLogFilePath
        {
            get
            {
                return Path.Combine(DefaultDataPath, "logfile.txt");
            }
        }

        /// <summary>
        /// PEM text whose BEGIN and END markers match those Utils.CleanLicense removes when
        /// isPublicKey is true. Being static but not readonly, the field can be reassigned at run
        /// time.
        /// </summary>
        public static string PublicRSAKey = @"-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAxkTRx5JbwYOdv5mvPhJu
aWVQwYzWKLd7LxlIbab4bRIfCYICEAXHEJtwTo8dIHYzIK3Cz0YLTXLB3ertcHsC
Vbr+z2ZLsH2JOuiAKPrbX9PWqKjCt11Lqn5ipNbMSFsSHEVf7DwlGqIKz2i0Bfc/
ML4c8CEt7VVUQPGuuTYf4esRbyesyqoN1M2YiOTUdu6rgIt1qpuvDFTQIWjDacGU
4gSQ7S6e1aMJKBUVPioC/LfeuTst1XlzFxSPD2WwdKNCtdwGGZzZrVuleCcaaGHC
bhf/bB0sae9ChEyLqSufwmB12RIxWoNoNAdaO0bzEYPOt0IFqAXEzKrXfL4W0psP
vwIDAQAB
-----END PUBLIC KEY-----";
    }
}

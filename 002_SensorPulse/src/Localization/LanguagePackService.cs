using System;
using System.IO;
using SensorPulse.Helpers;

namespace SensorPulse.Localization
{
    /// <summary>
    /// Language packs are the F1 help manuals per language. German and English ship in the
    /// program's Help folder; other languages are installed as packs into the Help folder of the
    /// data folder. The UI strings of all six languages are compiled in, so every UI language is
    /// available with or without its pack.
    /// </summary>
    public static class LanguagePackService
    {
        private const string HelpFolderName = "Help";

        /// <summary>Raised when a pack was installed or removed (by the language-pack manager).</summary>
        public static event EventHandler? PacksChanged;

        public static bool IsUiLanguageAvailable(AppLanguage language) =>
            Enum.IsDefined(typeof(AppLanguage), language);

        /// <summary>True when the help manual of the current UI language is not installed.</summary>
        public static bool CurrentLanguageNeedsLanguagePack() =>
            !IsHelpInstalled(LocalizationService.GetLanguageFolder());

        private static bool IsHelpInstalled(string languageFolder)
        {
            if (string.IsNullOrWhiteSpace(languageFolder))
                return false;

            return Directory.Exists(Path.Combine(AppPaths.PortableBaseDirectory, HelpFolderName, languageFolder))
                   || Directory.Exists(Path.Combine(AppPaths.DataFolder, HelpFolderName, languageFolder));
        }
    }

    /// <summary>Display names of the languages, each in its own language.</summary>
    public static class LanguagePackConfig
    {
        public static string GetDisplayName(string languageFolder)
        {
            switch ((languageFolder ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "de":
                    return "Deutsch";
                case "fr":
                    return "Français";
                case "es":
                    return "Español";
                case "it":
                    return "Italiano";
                case "pl":
                    return "Polski";
                default:
                    return "English";
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Threading;
using SensorPulse.Helpers;
using SensorPulse.Services;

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

        /// <summary>The status text of a language's help, as the language-pack manager lists it.</summary>
        public static string GetStatusText(string languageFolder)
        {
            if (IsBundled(languageFolder))
                return Loc.Get(Directory.Exists(Path.Combine(AppPaths.PortableBaseDirectory, HelpFolderName, languageFolder))
                    ? "Main.LanguagePack.Status.BundledInstalled"
                    : "Main.LanguagePack.Status.BundledMissing");

            return Loc.Get(Directory.Exists(Path.Combine(AppPaths.DataFolder, HelpFolderName, languageFolder))
                ? "Main.LanguagePack.Status.Installed"
                : "Main.LanguagePack.Status.NotInstalled");
        }

        /// <summary>
        /// Installs the packs of a ZIP whose Help folder holds Help\&lt;language folder&gt;\index.html
        /// into the data folder's Help folder, replacing earlier ones; returns the message to show.
        /// </summary>
        public static string InstallFromZip(string zipPath)
        {
            if (!File.Exists(zipPath))
                return Loc.Get("Main.LanguagePack.FileMissing");

            var staging = Path.Combine(AppPaths.DataFolder, HelpFolderName + ".install");
            try
            {
                new ArchiveCompressionService().ExtractZipArchive(zipPath, staging, null, CancellationToken.None);
                var help = Path.Combine(staging, HelpFolderName);
                if (!Directory.Exists(help))
                    return Loc.Get("Main.LanguagePack.InvalidArchive");

                var packs = Directory.GetDirectories(help).Where(p => File.Exists(Path.Combine(p, HelpService.ManualFileName))).ToList();
                if (packs.Count == 0)
                    return Loc.Get("Main.LanguagePack.ExtractFailed");

                foreach (var pack in packs)
                {
                    var target = Path.Combine(AppPaths.DataFolder, HelpFolderName, Path.GetFileName(pack));
                    if (Directory.Exists(target))
                        Directory.Delete(target, true);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    Directory.Move(pack, target);
                }
            }
            catch (InvalidDataException)
            {
                return Loc.Get("Main.LanguagePack.InvalidArchive");
            }
            catch (Exception ex)
            {
                return Loc.Format("Main.LanguagePack.Failed", ex.Message);
            }
            finally
            {
                try
                {
                    Directory.Delete(staging, true);
                }
                catch
                {
                }
            }

            PacksChanged?.Invoke(null, EventArgs.Empty);
            return Loc.Get("Main.LanguagePack.Success");
        }

        /// <summary>Removes an installed pack; German and English ship with the program and stay.</summary>
        public static string Uninstall(string languageFolder)
        {
            if (IsBundled(languageFolder))
                return Loc.Get("Main.LanguagePack.CannotUninstallBundled");

            var pack = Path.Combine(AppPaths.DataFolder, HelpFolderName, languageFolder);
            if (!Directory.Exists(pack))
                return Loc.Get("Main.LanguagePack.NotInstalled");

            try
            {
                Directory.Delete(pack, true);
            }
            catch (Exception ex)
            {
                return Loc.Format("Main.LanguagePack.UninstallFailed", ex.Message);
            }

            PacksChanged?.Invoke(null, EventArgs.Empty);
            return Loc.Get("Main.LanguagePack.UninstallSuccess");
        }

        private static bool IsBundled(string languageFolder) => languageFolder == "de" || languageFolder == "en";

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

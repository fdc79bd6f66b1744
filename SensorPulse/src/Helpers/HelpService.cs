using System;
using System.IO;
using System.Linq;
using System.Windows;
using SensorPulse.Localization;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Finds the F1 help manual and opens the help window on a topic. Each language's manual is
    /// Help\&lt;language folder&gt;\index.html: German and English lie beside the program, other
    /// languages are installed as language packs into the data folder.
    /// </summary>
    public static class HelpService
    {
        public const string ManualFileName = "index.html";

        /// <summary>
        /// The manual of the active language, bundled or from a pack; the bundled path is returned
        /// when neither exists, so the help window can name the expected file.
        /// </summary>
        public static string GetManualFilePath()
        {
            var language = LocalizationService.GetLanguageFolder();
            var bundled = Path.Combine(AppPaths.PortableBaseDirectory, "Help", language, ManualFileName);
            var pack = Path.Combine(AppPaths.DataFolder, "Help", language, ManualFileName);
            return !File.Exists(bundled) && File.Exists(pack) ? pack : bundled;
        }

        /// <summary>Brings the open help window to the topic, or opens one.</summary>
        public static void ShowHelp(string topicId, Window owner)
        {
            var window = Application.Current?.Windows.OfType<HelpWindow>().FirstOrDefault();
            if (window == null)
            {
                window = new HelpWindow();
                EventHandler refreshChrome = (_, _) => window.RefreshLocalizedChrome();
                LocalizationService.LanguageChanged += refreshChrome;
                window.Closed += (_, _) => LocalizationService.LanguageChanged -= refreshChrome;
                if (owner != null && owner.IsVisible)
                    window.Owner = owner;
            }

            window.NavigateToTopic(topicId);
            if (!window.IsVisible)
                window.Show();
            window.Activate();
        }
    }
}

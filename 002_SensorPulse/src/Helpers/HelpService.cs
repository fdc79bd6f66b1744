using System;
using System.IO;
using System.Linq;
using System.Windows;
using SensorPulse.Localization;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Finds the F1 help manual and opens the help window on a topic. The manual of each language
    /// lies in Help\&lt;language folder&gt;\ beside the program: German and English come with the
    /// installer, the others from a language pack.
    /// </summary>
    public static class HelpService
    {
        public const string ManualFileName = "SensorPulse-Help.html";

        public static string GetManualFolder(string languageFolder) =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help", languageFolder);

        /// <summary>The manual of the active language; the path is returned even when the file is absent.</summary>
        public static string GetManualFilePath() =>
            Path.Combine(GetManualFolder(LocalizationService.GetLanguageFolder()), ManualFileName);

        /// <summary>Brings the open help window to the topic, or opens one.</summary>
        public static void ShowHelp(string topicId, Window owner)
        {
            var window = Application.Current?.Windows.OfType<HelpWindow>().FirstOrDefault();
            if (window == null)
            {
                window = new HelpWindow();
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

using System.IO;
using System.Windows.Forms;

namespace SensorPulse.Helpers
{
    /// <summary>Folder picker (the WinForms dialog, as WPF has none).</summary>
    internal static class FolderBrowserHelper
    {
        /// <summary>Returns the chosen folder, or null when the user cancels.</summary>
        public static string PickFolder(string initialFolder)
        {
            using (var dialog = new FolderBrowserDialog { ShowNewFolderButton = true })
            {
                if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder))
                    dialog.SelectedPath = initialFolder;

                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
    }
}

using SensorPulse.Setup.Localization;
using WinForms = System.Windows.Forms;

namespace SensorPulse.Setup.Helpers
{
    internal static class FolderPicker
    {
        /// <summary>
        /// Opens the folder dialog at the nearest existing folder of the current choice. Cancel
        /// returns null, which the view model treats as "keep the current folder".
        /// </summary>
        public static string PickInstallFolder(string currentFolder)
        {
            using (var dialog = new WinForms.FolderBrowserDialog
            {
                Description = SetupLoc.Get("Setup.FolderPicker.Description"),
                ShowNewFolderButton = true,
                SelectedPath = InstallPaths.FindExistingFolder(currentFolder) ?? string.Empty,
            })
            {
                return dialog.ShowDialog() == WinForms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
    }
}

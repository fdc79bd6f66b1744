/*
 * Shows a ConfirmationDialog modally with the given title, message and mode, parents it to a
 * suitable window, and hands back the dialog's Confirmed value, which ShowYesNo returns and ShowOk
 * discards.
 */
using System.Windows;

namespace SensorPulse.Helpers
{
    public enum ThemedDialogMode
    {
        Ok,
        YesNo,
        Information,
    }

    /// <summary>Message boxes in the program's theme, shown through ConfirmationDialog.</summary>
    public static class ThemedDialogHelper
    {
        /// <summary>Asks a yes/no question; true when the user chose Yes.</summary>
        public static bool ShowYesNo(Window owner, string title, string message)
        {
            return Show(owner, title, message, ThemedDialogMode.YesNo);
        }

        public static void ShowOk(Window owner, string title, string message, ThemedDialogMode mode)
        {
            Show(owner, title, message, mode);
        }

        private static bool Show(Window owner, string title, string message, ThemedDialogMode mode)
        {
            var dialog = new ConfirmationDialog(title, message, mode);
            // With no owner given, the application's main window is tried; a hidden window, no
            // window at all or the dialog itself is never set as owner, so the dialog then opens
            // unparented.
            var resolvedOwner = owner ?? Application.Current?.MainWindow;
            if (resolvedOwner != null && resolvedOwner != dialog && resolvedOwner.IsVisible)
                dialog.Owner = resolvedOwner;
            // Blocks until the dialog closes, so Confirmed is read only after the user has
            // answered.
            dialog.ShowDialog();
            return dialog.Confirmed;
        }
    }
}

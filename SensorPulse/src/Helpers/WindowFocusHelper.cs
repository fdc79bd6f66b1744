/*
 * Sets an owner on a child window only when that owner is loaded and is not the child itself, and
 * centres the child on it. The child is then either shown modelessly and activated, or shown
 * modally with its result returned.
 */
using System.Windows;

namespace SensorPulse.Helpers
{
    /// <summary>Opens child windows over their owner and brings them to the front.</summary>
    public static class WindowFocusHelper
    {
        public static void ShowOwnedWindow(Window owner, Window child)
        {
            if (child == null)
                return;

            AttachOwner(owner, child);
            child.Show();
            child.Activate();
        }

        public static bool? ShowOwnedDialog(Window owner, Window dialog)
        {
            if (dialog == null)
                return null;

            AttachOwner(owner, dialog);
            return dialog.ShowDialog();
        }

        private static void AttachOwner(Window owner, Window child)
        {
            // When the owner is unloaded or missing, no owner is set and the child keeps its own
            // startup location.
            if (owner != null && !ReferenceEquals(owner, child) && owner.IsLoaded)
            {
                child.Owner = owner;
                child.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }
    }
}

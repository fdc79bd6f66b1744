/*
 * Keeps at most one setup guide window and points it at a requested topic. ShowGuide reuses the
 * cached window until it closes, picks an owner so the guide centres on the calling window, loads
 * the topic, then shows the window or brings it forward.
 */
using System.Windows;

namespace SensorPulse.Helpers
{
    /// <summary>Shows the in-app setup guide from non-XAML entry points.</summary>
    internal static class SetupGuideService
    {
        /// <summary>
        /// The Closed handler clears this field, so a closed window is never reused and the next
        /// call builds a new one.
        /// </summary>
        private static SetupGuideWindow? _window;

        public static void ShowGuide(string topicId, Window? owner = null)
        {
            if (string.IsNullOrWhiteSpace(topicId))
                topicId = "localhost-api";

            owner ??= ResolveActiveWindow();

            if (_window == null)
            {
                _window = new SetupGuideWindow();
                _window.Closed += (_, _) => _window = null;
            }

            // A window cannot be its own owner, so when the resolved owner is the guide itself or
            // none exists, the guide is centred on screen with no owner.
            if (owner != null && owner != _window)
            {
                _window.Owner = owner;
                _window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                _window.Owner = null;
                _window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // The topic is loaded before the window is shown or activated.
            _window.ShowTopic(topicId);

            if (!_window.IsVisible)
                _window.Show();
            else
            {
                _window.Activate();
                _window.Focus();
            }
        }

        /// <summary>
        /// Prefers an active window other than the guide and otherwise falls back to MainWindow,
        /// which ShowGuide still checks against the guide.
        /// </summary>
        private static Window? ResolveActiveWindow()
        {
            if (Application.Current == null)
                return null;

            foreach (Window window in Application.Current.Windows)
            {
                if (window?.IsActive != true)
                    continue;
                if (window is SetupGuideWindow)
                    continue;
                return window;
            }

            return Application.Current.MainWindow;
        }
    }
}

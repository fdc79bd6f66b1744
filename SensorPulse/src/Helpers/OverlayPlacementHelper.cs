using System.Windows;
using System.Windows.Media;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Pins transient overlays to the top-right of the primary display's working area.
    /// </summary>
    internal static class OverlayPlacementHelper
    {
        private const double MarginRight = 16;
        private const double BelowCaptionButtons = 44;

        public static void PlaceTopRight(Window window)
        {
            if (window == null)
            {
                return;
            }

            // Falls back to a 1920x1080 area when there is no primary screen. WorkingArea is in
            // device pixels, so it is divided by the DPI scale below to get WPF units.
            var workArea = System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea
                ?? new System.Drawing.Rectangle(0, 0, 1920, 1080);

            // Forces a measure pass so ActualWidth is valid before the first show; otherwise it
            // falls back to Width, and to 440 when that is not positive (NaN counts as positive
            // here).
            window.UpdateLayout();
            var width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
            if (width <= 0)
            {
                width = 440;
            }

            window.WindowStartupLocation = WindowStartupLocation.Manual;
            var dpi = VisualTreeHelper.GetDpi(window);
            window.Left = workArea.Right / dpi.DpiScaleX - width - MarginRight;
            // 44 keeps the overlay below the caption buttons of a maximized window in the
            // top-right corner.
            window.Top = workArea.Top / dpi.DpiScaleY + BelowCaptionButtons;
        }
    }
}

/*
 * Stores and restores each window's position, size and maximized state through string-setting
 * delegates given to Configure. Until Configure is called, both saving and restoring do nothing.
 * AttachSaveOnClose saves on Closing as "left|top|width|height|state" in invariant culture, under
 * a key of the prefix plus the window id. TryRestore parses that record, raises the size to the
 * window's minimums, checks that the result touches some screen's working area, and only then
 * applies it.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Windows.Forms;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Saves and restores window bounds using the application settings store.
    /// </summary>
    public static class WindowPlacementHelper
    {
        /// <summary>
        /// Prefixed to the window id so each window has its own settings key.
        /// </summary>
        private const string KeyPrefix = "WindowBounds:";

        // Fallbacks when a window sets no positive MinWidth/MinHeight.
        private const double FallbackMinWidth = 480;
        private const double FallbackMinHeight = 360;

        private static double GetMinWidth(Window window) =>
            window != null && window.MinWidth > 0 ? window.MinWidth : FallbackMinWidth;

        private static double GetMinHeight(Window window) =>
            window != null && window.MinHeight > 0 ? window.MinHeight : FallbackMinHeight;

        /// <summary>
        /// Initializes persistence with string setting accessors.
        /// </summary>
        public static void Configure(Func<string, string, string> getSetting, Action<string, string> setSetting)
        {
            // Replaces any earlier delegates; they are read on every save and restore, so the last
            // Configure call wins.
            _getSetting = getSetting;
            _setSetting = setSetting;
        }

        private static Func<string, string, string> _getSetting;
        private static Action<string, string> _setSetting;

        /// <summary>
        /// Wires close-time persistence for a window.
        /// </summary>
        public static void AttachSaveOnClose(Window window, string windowId)
        {
            // The handler captures both the window and the id. Attaching twice to one window adds
            // two handlers, so the bounds are saved twice.
            window.Closing += (_, _) => Save(window, windowId);
        }

        /// <summary>
        /// Restores bounds for a window when valid data exists.
        /// </summary>
        public static bool TryRestore(Window window, string windowId)
        {
            if (_getSetting == null || window == null)
            {
                return false;
            }

            // A null default is passed, so a missing key leads to the empty check below.
            var raw = _getSetting(KeyPrefix + windowId, null);
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }

            // Exactly five fields are required; an extra or missing separator rejects the whole
            // record.
            var parts = raw.Split('|');
            if (parts.Length != 5)
            {
                return false;
            }

            // If any field fails to parse, nothing is applied.
            if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var left) ||
                !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var top) ||
                !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var width) ||
                !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var height) ||
                !int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var stateInt))
            {
                return false;
            }

            // Example: a saved width of 300 on a window with no positive MinWidth becomes 480.
            width = Math.Max(width, GetMinWidth(window));
            height = Math.Max(height, GetMinHeight(window));

            // Checked after the size clamp, so the enlarged rectangle is what must touch a screen;
            // this avoids restoring onto a monitor that is no longer attached. Screen working areas
            // are in device pixels, so the WPF units are scaled by the window's DPI first.
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(window);
            if (!IsVisibleOnAnyScreen(
                    left * dpi.DpiScaleX, top * dpi.DpiScaleY, width * dpi.DpiScaleX, height * dpi.DpiScaleY))
            {
                return false;
            }

            // Manual startup placement is needed so that WPF uses the Left and Top set below.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = left;
            window.Top = top;
            window.Width = width;
            window.Height = height;

            // Only Maximized is restored; any other stored state leaves the window in its normal
            // state.
            if (stateInt == (int)WindowState.Maximized)
            {
                window.WindowState = WindowState.Maximized;
            }

            return true;
        }

        private static void Save(Window window, string windowId)
        {
            if (_setSetting == null || window == null)
            {
                return;
            }

            var isMaximized = window.WindowState == WindowState.Maximized;
            // When maximized or minimized, RestoreBounds gives the normal-state rectangle, so that
            // is what is saved.
            var bounds = window.WindowState == WindowState.Normal ?
                new Rect(window.Left, window.Top, window.Width, window.Height) : window.RestoreBounds;

            // Bounds below the minimums are not saved, and the earlier stored record stays.
            if (bounds.Width < GetMinWidth(window) || bounds.Height < GetMinHeight(window))
            {
                return;
            }

            var state = isMaximized ? WindowState.Maximized : WindowState.Normal;
            // The "R" round-trip format lets TryRestore parse back exactly the same doubles.
            var serialized = string.Format(
                CultureInfo.InvariantCulture,
                "{0:R}|{1:R}|{2:R}|{3:R}|{4}",
                bounds.Left,
                bounds.Top,
                bounds.Width,
                bounds.Height,
                (int)state);

            _setSetting(KeyPrefix + windowId, serialized);
        }

        private static bool IsVisibleOnAnyScreen(double left, double top, double width, double height)
        {
            // Sizes are rounded and kept at least 1, so a zero-sized rectangle can still intersect
            // a screen.
            var rect = new Rectangle(
                (int)Math.Round(left),
                (int)Math.Round(top),
                (int)Math.Max(1, Math.Round(width)),
                (int)Math.Max(1, Math.Round(height)));

            // The bounds count as visible if they overlap the working area of any attached screen.
            foreach (var screen in Screen.AllScreens)
            {
                if (screen.WorkingArea.IntersectsWith(rect))
                {
                    return true;
                }
            }

            return false;
        }
    }
}

/*
 * Adds Ctrl-based zoom to an element by reading and writing its font size through the two
 * callbacks. Ctrl+wheel and Ctrl+plus/minus move the size by the step
 * SqlAdminFontSizeLimits.GetStep gives for the current size, and Ctrl+0 sets 13; any clamping is
 * left to the setter.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SensorPulse.Helpers;

namespace SensorPulse.Controls
{
    internal static class SqlAdminZoomInput
    {
        public static void Attach(UIElement element, Func<double> getFontSize, Action<double> setFontSize)
        {
            // A null element or callback attaches nothing.
            if (element == null || getFontSize == null || setFontSize == null)
                return;

            // Registered with handledEventsToo, so zoom still works when a child has already
            // marked the event handled.
            element.AddHandler(UIElement.PreviewMouseWheelEvent,
                new MouseWheelEventHandler((_, e) =>
                {
                    // Modifiers must be exactly Control, so Ctrl+Shift or Ctrl+Alt combinations do
                    // nothing.
                    if (Keyboard.Modifiers != ModifierKeys.Control)
                        return;

                    var current = getFontSize();
                    double step = SqlAdminFontSizeLimits.GetStep(current);
                    // A positive delta zooms in and a negative one zooms out.
                    setFontSize(current + (e.Delta > 0 ? step : -step));
                    e.Handled = true;
                }), true);

            element.AddHandler(UIElement.PreviewKeyDownEvent,
                new KeyEventHandler((_, e) =>
                {
                    if (Keyboard.Modifiers != ModifierKeys.Control)
                        return;

                    var current = getFontSize();
                    if (e.Key == Key.OemPlus || e.Key == Key.Add)
                    {
                        setFontSize(current + SqlAdminFontSizeLimits.GetStep(current));
                        e.Handled = true;
                    }
                    else if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
                    {
                        setFontSize(current - SqlAdminFontSizeLimits.GetStep(current));
                        e.Handled = true;
                    }
                    else if (e.Key == Key.D0 || e.Key == Key.NumPad0)
                    {
                        // 13 matches SqlAdminDataGrid's DefaultFontSize.
                        setFontSize(13);
                        e.Handled = true;
                    }
                }), true);
        }
    }
}

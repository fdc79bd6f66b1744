using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Media;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// WPF scrollbars follow the theme's styles; native scrollbars of hosted WinForms controls do
    /// not, so on a dark theme they get the system's dark scrollbar theme.
    /// </summary>
    public static class ScrollBarThemeHelper
    {
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string appName, string idList);

        public static void PrepareWindow(Window window)
        {
            if (window == null)
                return;

            var dark = window.TryFindResource("BackgroundBrush") is SolidColorBrush background
                       && 0.299 * background.Color.R + 0.587 * background.Color.G + 0.114 * background.Color.B < 128;
            ApplyToHosts(window, dark ? "DarkMode_Explorer" : "Explorer");
        }

        private static void ApplyToHosts(DependencyObject element, string theme)
        {
            if (element is WindowsFormsHost host && host.Child != null && host.Child.IsHandleCreated)
            {
                try
                {
                    SetWindowTheme(host.Child.Handle, theme, null);
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
                {
                    // No visual styles here: the control keeps its default scrollbars.
                }
            }

            var count = VisualTreeHelper.GetChildrenCount(element);
            for (var i = 0; i < count; i++)
                ApplyToHosts(VisualTreeHelper.GetChild(element, i), theme);
        }
    }
}

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Gives a window the theme's background and, on a dark background, a dark title bar.
    /// </summary>
    public static class WindowThemeHelper
    {
        private const int DwmUseImmersiveDarkMode = 20;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>Applies the current theme now.</summary>
        public static void Apply(Window window)
        {
            if (window == null)
                return;

            if (window.TryFindResource("BackgroundBrush") is SolidColorBrush background)
            {
                window.Background = background;
                SetDarkTitleBar(window, IsDark(background.Color));
            }
        }

        /// <summary>Applies the theme once the window has a handle, and again whenever it changes.</summary>
        public static void Attach(Window window)
        {
            if (window == null)
                return;

            EventHandler onThemeChanged = (_, __) => window.Dispatcher.BeginInvoke(new Action(() => Apply(window)));
            if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
                Apply(window);
            else
                window.SourceInitialized += (_, __) => Apply(window);

            ThemeChangeNotifier.Changed += onThemeChanged;
            window.Closed += (_, __) => ThemeChangeNotifier.Changed -= onThemeChanged;
        }

        private static bool IsDark(Color color)
        {
            return (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) < 128;
        }

        private static void SetDarkTitleBar(Window window, bool dark)
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
                return;

            try
            {
                int value = dark ? 1 : 0;
                DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref value, sizeof(int));
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // Before Windows 10 the title bar keeps the system colours.
            }
        }
    }
}

using System;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace SensorPulse.Helpers
{
    /// <summary>Gives a window without its own icon the program's icon (taken from the exe).</summary>
    public static class ApplicationIconHelper
    {
        private static BitmapSource _icon;

        public static void ApplyToWindowWhenReady(Window window)
        {
            if (window == null)
                return;

            if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
                Apply(window);
            else
                window.SourceInitialized += (_, __) => Apply(window);
        }

        private static void Apply(Window window)
        {
            if (window.Icon != null)
                return;

            try
            {
                if (_icon == null)
                {
                    using var icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly()?.Location ?? string.Empty);
                    if (icon == null)
                        return;
                    _icon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    _icon.Freeze();
                }

                window.Icon = _icon;
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Window icon unavailable: " + ex.Message, nameof(ApplicationIconHelper));
            }
        }
    }
}

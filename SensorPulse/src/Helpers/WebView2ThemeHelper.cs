using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SensorPulse.Helpers
{
    /// <summary>Gives an embedded browser the theme's background and colour scheme.</summary>
    public static class WebView2ThemeHelper
    {
        /// <summary>Before the browser core exists: the colour shown while a page loads.</summary>
        public static void ApplyBackground(WebView2 webView)
        {
            if (webView == null)
                return;

            var color = ThemeColors.GetColor("BackgroundBrush", Color.FromRgb(0x0F, 0x11, 0x17));
            webView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>After the core exists: pages see a dark or light preferred colour scheme.</summary>
        public static void ApplyCoreTheme(WebView2 webView)
        {
            ApplyBackground(webView);
            if (webView?.CoreWebView2 == null)
                return;

            var color = ThemeColors.GetColor("BackgroundBrush", Color.FromRgb(0x0F, 0x11, 0x17));
            var dark = 0.299 * color.R + 0.587 * color.G + 0.114 * color.B < 128;
            webView.CoreWebView2.Profile.PreferredColorScheme = dark
                ? CoreWebView2PreferredColorScheme.Dark
                : CoreWebView2PreferredColorScheme.Light;
        }
    }
}

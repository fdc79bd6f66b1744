using System.Windows.Media;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Provides theme-aware colors that can be used in code-behind
    /// </summary>
    public static class ThemeColors
    {
        /// <summary>
        /// Gets a color from theme resources by key
        /// </summary>
        public static Color GetColor(string resourceKey, Color fallback)
        {
            // Only a SolidColorBrush yields a colour; a missing key, another brush type or no
            // running application returns the fallback.
            return System.Windows.Application.Current?.TryFindResource(resourceKey) is SolidColorBrush brush
                ? brush.Color
                : fallback;
        }
    }
}

/*
 * Turns a chart line's brush or color into a frozen fill brush with the same RGB and fixed
 * translucency. ExtractColor chooses the base color, and ConfigureAreaGeometry sets the fill rule
 * used for area geometry.
 */
using System.Windows.Media;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Derives translucent area fill brushes from chart line colors.
    /// </summary>
    internal static class ChartAreaFillHelper
    {
        /// <summary>
        /// 51 out of 255 gives about 20 percent opacity.
        /// </summary>
        private const byte FillAlpha = 51;

        public static Brush CreateFromLineBrush(Brush lineBrush)
        {
            var lineColor = ExtractColor(lineBrush);
            return CreateFromColor(lineColor);
        }

        public static Brush CreateFromColor(Color lineColor)
        {
            var brush = new SolidColorBrush(Color.FromArgb(FillAlpha, lineColor.R, lineColor.G, lineColor.B));
            // Freezing makes the brush read-only, so it can be shared and used across threads.
            brush.Freeze();
            return brush;
        }

        public static Color ExtractColor(Brush brush)
        {
            if (brush is System.Windows.Media.SolidColorBrush solidBrush)
            {
                return solidBrush.Color;
            }

            if (brush is System.Windows.Media.LinearGradientBrush gradientBrush && gradientBrush.GradientStops.Count > 0)
            {
                // Gradients contribute their last stop's color, for example the end color of a
                // two-stop gradient.
                return gradientBrush.GradientStops[gradientBrush.GradientStops.Count - 1].Color;
            }

            // Any other brush, or a gradient with no stops, falls back to the theme's
            // ChartAreaFillBrush color or this default.
            return ThemeColors.GetColor("ChartAreaFillBrush", Color.FromRgb(0x5B, 0x9A, 0xFF));
        }

        public static void ConfigureAreaGeometry(StreamGeometry geometry)
        {
            geometry.FillRule = System.Windows.Media.FillRule.Nonzero;
        }
    }
}

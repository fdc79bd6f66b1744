/*
 * Turns a SensorSeverity into a frozen SolidColorBrush. GetSeverityColor looks up a theme resource
 * key per severity together with a built-in fallback color; the log level and monitoring
 * converters also use it. Convert wraps that color in a brush, optionally made translucent.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Converters
{
    public class SeverityToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null and any non-severity value are treated as Unknown.
            var severity = value is SensorSeverity s ? s : SensorSeverity.Unknown;
            // The ConverterParameter string "light" selects a translucent variant. Any other
            // parameter, including null, gives the full color.
            bool light = parameter as string == "light";

            Color baseColor = GetSeverityColor(severity);

            if (light)
            {
                // Keeps the RGB of the base color and sets alpha to 0x38, which is 56 of 255,
                // about 22% opacity. Example: the warning fallback FB BF 24 becomes 38 FB BF 24.
                var lightColor = Color.FromArgb(0x38, baseColor.R, baseColor.G, baseColor.B);
                return Freeze(lightColor);
            }

            return Freeze(baseColor);
        }

        /// <summary>
        /// Each severity maps to one theme resource key plus a fallback color, and both are passed
        /// to ThemeColors.GetColor.
        /// </summary>
        internal static Color GetSeverityColor(SensorSeverity severity)
        {
            string resourceKey;
            Color fallback;

            switch (severity)
            {
                case SensorSeverity.Normal:
                    resourceKey = "NormalBrush";
                    fallback = Color.FromRgb(0x34, 0xD3, 0x99);
                    break;
                case SensorSeverity.Warning:
                    resourceKey = "WarningBrush";
                    fallback = Color.FromRgb(0xFB, 0xBF, 0x24);
                    break;
                case SensorSeverity.Critical:
                    resourceKey = "CriticalBrush";
                    fallback = Color.FromRgb(0xF8, 0x71, 0x71);
                    break;
                case SensorSeverity.Careful:
                    resourceKey = "CarefulBrush";
                    fallback = Color.FromRgb(0x38, 0xBD, 0xF8);
                    break;
                // Unknown and any unlisted value share the UnknownBrush key.
                default:
                    resourceKey = "UnknownBrush";
                    fallback = Color.FromRgb(0x94, 0xA3, 0xB8);
                    break;
            }

            return ThemeColors.GetColor(resourceKey, fallback);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static SolidColorBrush Freeze(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}

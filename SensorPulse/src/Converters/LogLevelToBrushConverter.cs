/*
 * Maps a log level string to a frozen brush. The level becomes a SensorSeverity through
 * LogLevelSeverityHelper. Critical and warning reuse the severity colors of
 * SeverityToBrushConverter, normal uses the theme accent, and anything else gets the theme text
 * color.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Converters
{
    public class LogLevelToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, non-string or blank values get the text color without consulting the level
            // mapping.
            if (value is not string level || string.IsNullOrWhiteSpace(level))
                return TextBrush();

            var severity = LogLevelSeverityHelper.Map(level);
            switch (severity)
            {
                case SensorSeverity.Critical:
                    return Freeze(SeverityToBrushConverter.GetSeverityColor(SensorSeverity.Critical));
                case SensorSeverity.Warning:
                    return Freeze(SeverityToBrushConverter.GetSeverityColor(SensorSeverity.Warning));
                case SensorSeverity.Normal:
                    return Freeze(ThemeColors.GetColor(
                        "AccentBrush",
                        Color.FromRgb(0x60, 0xA5, 0xFA)));
                // Severities such as Careful or Unknown are not highlighted and show in the text
                // color.
                default:
                    return TextBrush();
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way binding only.
            throw new NotSupportedException();
        }

        private static SolidColorBrush TextBrush()
        {
            return Freeze(ThemeColors.GetColor(
                "TextBrush",
                Color.FromRgb(0xE2, 0xE8, 0xF0)));
        }

        private static SolidColorBrush Freeze(Color color)
        {
            // Every call creates a new brush and freezes it, so it cannot be modified afterwards.
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}

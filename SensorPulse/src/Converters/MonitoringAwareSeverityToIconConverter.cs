/*
 * Picks an icon glyph from the same two bound values as the brush variant. A false monitoring flag
 * gives a fixed glyph; anything else goes through SeverityToIconConverter with values[1], or with
 * Unknown when that value is missing.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SensorPulse.Models;

namespace SensorPulse.Converters
{
    /// <summary>
    /// Icon je Schwellwert: Pause wenn Überwachung aus, sonst wie Sensoren.
    /// </summary>
    public class MonitoringAwareSeverityToIconConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // As in the brush variant, only an explicit false in values[0] replaces the severity
            // glyph with this fixed one.
            if (values.Length >= 1 && values[0] is bool monitoring && !monitoring)
                return "\uE769";

            var severity = values.Length >= 2 && values[1] is SensorSeverity ts
                ? ts
                : SensorSeverity.Unknown;

            return new SeverityToIconConverter().Convert(severity, targetType, parameter, culture);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

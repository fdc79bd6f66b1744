/*
 * Chooses an icon brush from two bound values. A false monitoring flag in values[0] gives the
 * muted theme color. Otherwise the severity in values[1] goes to SeverityToBrushConverter, so the
 * same "light" parameter is honored there.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Converters
{
    /// <summary>
    /// Icon-Farbe je Schwellwert: grau wenn Überwachung aus, sonst normale Ampel (inkl. Warning).
    /// </summary>
    public class MonitoringAwareSeverityToBrushConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Only an explicit false mutes the icon. A missing, unset or non-bool first value
            // falls through to the severity color.
            if (values.Length >= 1 && values[0] is bool monitoring && !monitoring)
            {
                var muted = new SolidColorBrush(
                    ThemeColors.GetColor(
                        "TextMutedBrush",
                        Color.FromRgb(0x94, 0xA3, 0xB8)));
                muted.Freeze();
                return muted;
            }

            // A missing or wrongly typed second value counts as Unknown.
            var severity = values.Length >= 2 && values[1] is SensorSeverity ts
                ? ts
                : SensorSeverity.Unknown;

            return new SeverityToBrushConverter().Convert(severity, targetType, parameter, culture);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

/*
 * Maps a SensorSeverity to a one-character glyph string, one glyph per severity as named by the
 * inline comments.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SensorPulse.Models;

namespace SensorPulse.Converters
{
    public class SeverityToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null and any non-severity value count as Unknown.
            var severity = value is SensorSeverity s ? s : SensorSeverity.Unknown;

            switch (severity)
            {
                case SensorSeverity.Normal:
                    return "\uE73E"; // CheckMark

                case SensorSeverity.Warning:
                    return "\uE814"; // Warning

                case SensorSeverity.Critical:
                    return "\uE783"; // ErrorBadge

                // Careful and every unlisted severity share the same glyph, so they can be told
                // apart only by their brush color.
                case SensorSeverity.Careful:
                    return "\uE946"; // Info

                default:
                    return "\uE946"; // Info
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

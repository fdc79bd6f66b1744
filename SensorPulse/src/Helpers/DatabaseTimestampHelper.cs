using System;
using System.Globalization;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Stored timestamps are local time as fixed-width text, most significant part first, so
    /// comparing the text (range filters, purge, merge sort) orders them as times.
    /// </summary>
    internal static class DatabaseTimestampHelper
    {
        private const string StorageFormat = "yyyy-MM-dd HH:mm:ss.fff";

        private static readonly string[] ParseFormats =
        {
            StorageFormat,
            "yyyy-MM-dd HH:mm:ss",
            "o"
        };

        /// <summary>UTC values are converted to local time first, so both kinds compare alike.</summary>
        public static string Format(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc)
                value = value.ToLocalTime();

            return value.ToString(StorageFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>Reads a stored timestamp as local time; text that is no date gives DateTime.MinValue.</summary>
        public static DateTime Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return DateTime.MinValue;

            var trimmed = text.Trim();
            if (DateTime.TryParseExact(trimmed, ParseFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                return ToLocal(exact);

            return DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out var loose)
                ? ToLocal(loose)
                : DateTime.MinValue;
        }

        public static DateTime FromUnixMilliseconds(long milliseconds)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).LocalDateTime;
        }

        /// <summary>
        /// A v1 text timestamp (local time) as Unix milliseconds. Throws FormatException on text that
        /// is no date, so the migration that calls it rolls back.
        /// </summary>
        public static long ParseLegacyTimestamp(string text)
        {
            var parsed = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
            return new DateTimeOffset(parsed.ToUniversalTime()).ToUnixTimeMilliseconds();
        }

        private static DateTime ToLocal(DateTime value)
        {
            switch (value.Kind)
            {
                case DateTimeKind.Utc:
                    return value.ToLocalTime();
                case DateTimeKind.Unspecified:
                    return DateTime.SpecifyKind(value, DateTimeKind.Local);
                default:
                    return value;
            }
        }
    }
}

using SensorPulse.Localization;
using SensorPulse.Models;

namespace SensorPulse.Helpers
{
    /// <summary>Text lookup for code: the active language's table through LocalizationService.</summary>
    public static class Loc
    {
        /// <summary>
        /// The tables write line breaks as the two characters \n; they become real line breaks here.
        /// A key no table holds comes back as the key.
        /// </summary>
        public static string Get(string key)
        {
            return LocalizationService.GetString(key).Replace("\\n", "\n");
        }

        public static string Format(string key, params object[] args)
        {
            var format = Get(key);
            return args is { Length: > 0 } ? string.Format(format, args) : format;
        }

        /// <summary>
        /// Text of a severity (key Severity.&lt;Name&gt;). With capitalize, the .Upper variant is used
        /// where the table has one. Careful has no text of its own and reads as Normal.
        /// </summary>
        public static string GetSeverity(SensorSeverity severity, bool capitalize = false)
        {
            var key = "Severity." + (severity == SensorSeverity.Careful ? SensorSeverity.Normal : severity);
            if (capitalize)
            {
                var upper = Get(key + ".Upper");
                if (upper != key + ".Upper")
                {
                    return upper;
                }
            }

            return Get(key);
        }
    }
}

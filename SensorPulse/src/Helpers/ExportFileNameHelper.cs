/*
 * Builds export file names of the form base_dd-MM-yyyy.ext. BuildDatedFileName cleans the base
 * with SanitizeFileNamePart and formats the date with FormatExportDate.
 */
using System;
using System.Globalization;
using System.Text;

namespace SensorPulse.Helpers
{
    public static class ExportFileNameHelper
    {
        public static string FormatExportDate(DateTime? date = null)
        {
            // Without a date, the local current date is used.
            return (date ?? DateTime.Now).ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        }

        public static string SanitizeFileNamePart(string? value, string fallback = "export")
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            var invalid = System.IO.Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(value.Length);
            foreach (var ch in value.Trim())
            {
                // Characters the OS forbids in file names and control characters below 32 become
                // '_', so "CPU: Core/Temp" becomes "CPU_ Core_Temp".
                if (Array.IndexOf(invalid, ch) >= 0 || ch < 32)
                {
                    builder.Append('_');
                }
                else
                {
                    builder.Append(ch);
                }
            }

            // Stripping edge underscores, dots and spaces can leave nothing, such as for "...";
            // the fallback is then used.
            var sanitized = builder.ToString().Trim('_', '.', ' ');
            return string.IsNullOrWhiteSpace(sanitized) ? fallback : sanitized;
        }

        public static string BuildDatedFileName(string baseName, string extension, DateTime? date = null)
        {
            var safeBase = SanitizeFileNamePart(baseName);
            // "csv" and ".csv" both give ".csv", and a blank extension gives a name without one;
            // the extension is not sanitized.
            var safeExt = string.IsNullOrWhiteSpace(extension)
                ? string.Empty
                : extension.StartsWith(".", StringComparison.Ordinal) ? extension : "." + extension;
            return $"{safeBase}_{FormatExportDate(date)}{safeExt}";
        }
    }
}

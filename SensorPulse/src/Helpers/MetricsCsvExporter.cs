/*
 * Writes periodic metric rows to a CSV file for the export settings. The caller calls TryExport
 * repeatedly; the call returns early when export is off or the interval has not yet passed.
 * Otherwise it builds the header and a row, then appends them to the file. The instance holds the
 * time and header of its last successful write. That time decides the next export, and a change of
 * header writes a new header line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SensorPulse.ViewModels;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Appends one row to the metrics CSV file once per configured interval: the quicklook
    /// aggregates, or with the logging set the values of the favourite sensors. A header line is
    /// written to a new file and again whenever the columns change.
    /// </summary>
    internal sealed class MetricsCsvExporter
    {
        /// <summary>
        /// The column order matches the value order in BuildRow's quicklook branch.
        /// </summary>
        private static readonly string[] QuicklookColumns =
        {
            "CpuLoadPercent", "GpuLoadPercent", "MemoryLoadPercent", "CpuTempC", "GpuTempC", "ActiveAlertCount",
        };

        /// <summary>
        /// DateTime.MinValue means nothing has been written yet, so the first enabled call exports
        /// at once.
        /// </summary>
        private DateTime _lastExportUtc = DateTime.MinValue;
        private string _lastHeader;

        /// <summary>True when a row was written. Write failures are logged, never thrown.</summary>
        public bool TryExport(MetricsCsvExportStore.Settings settings, QuicklookMetrics metrics, IEnumerable<SensorViewModel> loggingSet)
        {
            if (settings == null || !settings.Enabled)
                return false;

            var now = DateTime.UtcNow;
            var interval = TimeSpan.FromMinutes(MetricsCsvExportStore.ClampInterval(settings.IntervalMinutes));
            // The interval is measured in UTC from the last successful write. For example, with 5
            // minutes and a write at 10:00, a call at 10:03 is skipped and one at 10:05 writes.
            if (_lastExportUtc != DateTime.MinValue && now - _lastExportUtc < interval)
                return false;

            var path = string.IsNullOrWhiteSpace(settings.Path) ? MetricsCsvExportStore.DefaultPath : settings.Path.Trim();
            // A null list selects the quicklook columns. An empty logging set gives the header
            // "Timestamp," and rows with only a timestamp.
            var sensors = settings.UseLoggingSet
                ? (loggingSet ?? Enumerable.Empty<SensorViewModel>()).Where(s => s != null).ToList()
                : null;
            var header = BuildHeader(sensors);
            // The row shows local time, while the interval check stays in UTC.
            var row = BuildRow(now.ToLocalTime(), metrics, sensors);

            try
            {
                // GetFullPath resolves a relative path against the process's current directory
                // before the folder is created.
                var directory = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                // An existing but empty file counts as new, so it gets the header and the
                // byte-order mark.
                var isNew = !File.Exists(path) || new FileInfo(path).Length == 0;
                var text = new StringBuilder();
                // A header is written again only when it differs from the last one this instance
                // wrote. The first write to an existing, non-empty file adds no header even if the
                // file's columns differ.
                if (isNew || (_lastHeader != null && !string.Equals(_lastHeader, header, StringComparison.Ordinal)))
                    text.AppendLine(header);
                text.AppendLine(row);
                // A new file gets the UTF-8 byte-order mark so spreadsheet programs read sensor names correctly.
                File.AppendAllText(path, text.ToString(), new UTF8Encoding(isNew));
            }
            catch (Exception ex)
            {
                // On failure the last-export time and header are not updated, so the next call
                // tries again at once.
                ApplicationLogger.LogWarning("Metrics CSV export failed: " + ex.Message, nameof(MetricsCsvExporter));
                return false;
            }

            // The state is updated only after the append has succeeded.
            _lastHeader = header;
            _lastExportUtc = now;
            return true;
        }

        internal static string BuildHeader(IReadOnlyList<SensorViewModel> loggingSet)
        {
            // Sensor columns read "hardware - name (unit)" and are escaped, since names may
            // contain commas. The fixed quicklook names need no escaping.
            var columns = loggingSet == null
                ? QuicklookColumns
                : loggingSet.Select(s => Escape(s.HardwareName + " - " + s.Name + (string.IsNullOrEmpty(s.Info?.Unit) ? string.Empty : " (" + s.Info.Unit + ")")));
            return "Timestamp," + string.Join(",", columns);
        }

        internal static string BuildRow(DateTime timestamp, QuicklookMetrics metrics, IReadOnlyList<SensorViewModel> loggingSet)
        {
            IEnumerable<string> values;
            if (loggingSet != null)
            {
                // A sensor without a reading gives an empty cell, so the row keeps one cell per
                // header column.
                values = loggingSet.Select(s => s.HasReading ? FormatNumber(s.Value) : string.Empty);
            }
            else
            {
                metrics ??= new QuicklookMetrics();
                values = new[]
                {
                    FormatNumber(metrics.CpuLoadPercent),
                    FormatNumber(metrics.GpuLoadPercent),
                    FormatNumber(metrics.MemoryLoadPercent),
                    FormatNumber(metrics.CpuTempC),
                    FormatNumber(metrics.GpuTempC),
                    metrics.ActiveAlertCount.ToString(CultureInfo.InvariantCulture),
                };
            }

            // The timestamp format contains no comma or quote, so it is written unescaped.
            return timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "," + string.Join(",", values);
        }

        /// <summary>
        /// "0.##" keeps at most two decimals and uses a dot in every culture: 42.456 becomes
        /// "42.46" and 3.0 becomes "3". Null or NaN gives an empty cell.
        /// </summary>
        private static string FormatNumber(double? value) =>
            value.HasValue && !double.IsNaN(value.Value)
                ? value.Value.ToString("0.##", CultureInfo.InvariantCulture)
                : string.Empty;

        private static string Escape(string value)
        {
            value ??= string.Empty;
            // A value containing a comma, quote or line break is quoted, and its quotes are
            // doubled: a"b becomes "a""b".
            return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0
                ? "\"" + value.Replace("\"", "\"\"") + "\""
                : value;
        }
    }
}

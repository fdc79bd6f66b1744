/*
 * Writes process rows, sensor readings, alert entries and log entries to CSV files. Each export
 * checks the path, creates or overwrites the file as UTF-8 with a byte-order mark and writes a
 * fixed header even when the input is null. It then writes one line per item. Text cells pass
 * through Escape and floating-point cells through FormatNumber. Dates, counts and numbers use the
 * invariant culture, so the output does not change with the user's regional settings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SensorPulse.Models;

namespace SensorPulse.Helpers
{
    public static class CsvExportHelper
    {
        public static void ExportProcesses(string filePath, IEnumerable<TaskManagerProcessRow> processes)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                // The check runs before the file is opened, so a blank path creates no file.
                throw new ArgumentException("File path is required.", nameof(filePath));
            }

            // Passing false to StreamWriter overwrites any existing file; UTF8Encoding(true)
            // writes the byte-order mark.
            using (var writer = new System.IO.StreamWriter(filePath, false, new UTF8Encoding(true)))
            {
                // The header's column order must match the cell array below; adding a column means
                // changing both.
                writer.WriteLine("Name,PID,ParentPID,CPU%,WorkingSetMB,PrivateMB,VirtualMB,Threads,Handles,Status,Priority,Responding,User,Session,StartTime,Path,CommandLine,Company,Description,Version,Architecture,TotalCpuTime");
                if (processes == null)
                {
                    return;
                }

                foreach (var item in processes)
                {
                    // Integer cells are not escaped because their invariant formatting produces
                    // only digits and a minus sign, which never need quoting.
                    writer.WriteLine(string.Join(",", new[]
                    {
                        Escape(item.Name),
                        item.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        item.ParentProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        FormatNumber(item.CpuPercent),
                        FormatNumber(item.WorkingSetMb),
                        FormatNumber(item.PrivateMb),
                        FormatNumber(item.VirtualMb),
                        item.ThreadCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        item.HandleCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Escape(item.DisplayStatus),
                        Escape(item.PriorityClass.ToString()),
                        Escape(item.DisplayResponding),
                        Escape(item.UserName),
                        item.SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Escape(item.StartTime.HasValue ? item.StartTime.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) : null),
                        Escape(item.ExecutablePath),
                        Escape(item.CommandLine),
                        Escape(item.Company),
                        Escape(item.Description),
                        Escape(item.ProductVersion),
                        Escape(item.DisplayArchitecture),
                        Escape(item.TotalProcessorTime.ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture))
                    }));
                }
            }
        }

        /// <summary>
        /// Exports sensor history readings to CSV for offline analysis.
        /// </summary>
        public static void ExportHistory(string filePath, string sensorLabel, IEnumerable<SensorReading> readings)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("File path is required.", nameof(filePath));
            }

            using (var writer = new System.IO.StreamWriter(filePath, false, new UTF8Encoding(true)))
            {
                // A comment-style first row names the sensor before the real header, so readers of
                // this file must skip one line before the column names.
                writer.WriteLine("# Sensor," + Escape(sensorLabel ?? string.Empty));
                writer.WriteLine("Timestamp,Value,Severity,DisplayValue");
                if (readings == null)
                {
                    return;
                }

                foreach (var reading in readings)
                {
                    writer.WriteLine(string.Join(",", new[]
                    {
                        Escape(reading.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)),
                        FormatNumber(reading.Value),
                        Escape(reading.Severity.ToString()),
                        Escape(reading.DisplayValue)
                    }));
                }
            }
        }

        /// <summary>
        /// Exports alert history entries to CSV.
        /// </summary>
        public static void ExportAlerts(string filePath, IEnumerable<AlertEntry> alerts)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("File path is required.", nameof(filePath));
            }

            using (var writer = new System.IO.StreamWriter(filePath, false, new UTF8Encoding(true)))
            {
                // SeverityText is written rather than the raw Severity enum, unlike the history
                // export.
                writer.WriteLine("Timestamp,Severity,Sensor,Hardware,Value,Unit,Message");
                if (alerts == null)
                {
                    return;
                }

                foreach (var entry in alerts)
                {
                    writer.WriteLine(string.Join(",", new[]
                    {
                        Escape(entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)),
                        Escape(entry.SeverityText),
                        Escape(entry.SensorName),
                        Escape(entry.HardwareName),
                        FormatNumber(entry.Value),
                        Escape(entry.Unit),
                        Escape(entry.Message)
                    }));
                }
            }
        }

        /// <summary>Log viewer rows (SensorPulse log or Windows events), times in UTC.</summary>
        public static void ExportLogEntries(string filePath, IEnumerable<SensorPulse.Services.LogViewerService.LogEntry> entries)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("File path is required.", nameof(filePath));
            }

            using (var writer = new System.IO.StreamWriter(filePath, false, new UTF8Encoding(true)))
            {
                writer.WriteLine("TimestampUtc,Level,Source,EventId,Log,Message");
                // A null sequence is replaced by an empty one, giving the same header-only file as
                // the early returns in the other exports.
                foreach (var entry in entries ?? Array.Empty<SensorPulse.Services.LogViewerService.LogEntry>())
                {
                    writer.WriteLine(string.Join(",", new[]
                    {
                        Escape(entry.TimestampUtc.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)),
                        Escape(entry.Level),
                        Escape(entry.Source),
                        entry.EventId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                        Escape(entry.FileName),
                        Escape(entry.Message)
                    }));
                }
            }
        }

        /// <summary>
        /// "0.##" gives at most two decimals with no group separator, so 3.14159 becomes "3.14" and
        /// 5.0 becomes "5"; NaN and infinities become empty cells because they have no numeric CSV
        /// form.
        /// </summary>
        private static string FormatNumber(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value)
                ? string.Empty
                : value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Standard CSV quoting (RFC 4180): a value is quoted only when it contains a comma, quote
        /// or line break, and inner quotes are doubled, so say "hi", ok becomes "say ""hi"", ok".
        /// </summary>
        private static string Escape(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return value;
            }

            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}

/*
 * Checks the CSV export helpers on one alert and one log entry. Files start with a UTF-8 byte
 * order mark, fields holding a comma, quote or line break are wrapped in quotes with inner quotes
 * doubled, numbers use invariant formatting, and timestamps use a fixed pattern. The file name
 * helper is checked for turning a sensor name into a usable file name with a day-first date.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.Tools
{
    public class CsvExportTests
    {
        [Fact]
        public void Exports_QuoteFieldsWithCommasQuotesAndBreaks_UseInvariantNumbers_AndStartWithABom()
        {
            var folder = Path.Combine(Path.GetTempPath(), "SensorPulse.Tests", "csv-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var alerts = Path.Combine(folder, "alerts.csv");
            CsvExportHelper.ExportAlerts(alerts, new[]
            {
                new AlertEntry
                {
                    SensorName = "CPU, Package",
                    HardwareName = "Ryzen \"X\"",
                    Value = 91.456,
                    Unit = "°C",
                    Severity = SensorSeverity.Critical,
                    Message = "line one\nline two",
                    Timestamp = new DateTime(2026, 5, 1, 12, 30, 0)
                }
            });

            var bytes = File.ReadAllBytes(alerts);
            // EF BB BF is the UTF-8 byte order mark, so the text after it is decoded on its own.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            var text = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
            Assert.StartsWith("Timestamp,Severity,Sensor,Hardware,Value,Unit,Message" + Environment.NewLine, text);
            // 91.456 is expected as 91.46, rounded to two places with a dot; the severity column
            // holds the localized label, so the expected text is taken from Loc.
            Assert.Contains("2026-05-01 12:30:00," + Loc.GetSeverity(SensorSeverity.Critical, false)
                            + ",\"CPU, Package\",\"Ryzen \"\"X\"\"\",91.46,°C,\"line one\nline two\"", text);

            var logs = Path.Combine(folder, "logs.csv");
            CsvExportHelper.ExportLogEntries(logs, new[]
            {
                new LogViewerService.LogEntry { TimestampUtc = new DateTime(2026, 5, 1, 10, 0, 0), Level = "ERROR", Source = "Db", Message = "a,b", EventId = 7 }
            });
            // The empty field after EventId 7 is a column this entry leaves blank.
            Assert.Contains("2026-05-01 10:00:00.000,ERROR,Db,7,,\"a,b\"", File.ReadAllText(logs));
        }

        [Fact]
        public void ExportFileName_MakesASensorNameSafeAndAddsTheDayFirstDate()
        {
            var day = new DateTime(2024, 3, 5);
            // The slash becomes an underscore, outer spaces are trimmed and the date is
            // day-month-year; a name like "/.." falls back to "export", and a missing dot is added
            // to the extension.
            Assert.Equal("CPU_GPU load_05-03-2024.csv", ExportFileNameHelper.BuildDatedFileName(" CPU/GPU load ", ".csv", day));
            Assert.Equal("export_05-03-2024.json", ExportFileNameHelper.BuildDatedFileName("/..", "json", day));
        }
    }
}

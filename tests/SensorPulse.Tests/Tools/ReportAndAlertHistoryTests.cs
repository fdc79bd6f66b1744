/*
 * Checks how the alert history list is built and how the HTML system report is rendered. BuildList
 * merges stored alerts with live ones, keeps one alert when the same sensor and severity repeat
 * within the given window, leaves out live alerts of Normal severity, can filter to one severity
 * and caps the count. It leaves the stored list unchanged. The report builder picks plain and
 * technical sections by scope, escapes HTML in values, and writes a file that starts with a byte
 * order mark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.Tools
{
    public class ReportAndAlertHistoryTests
    {
        /// <summary>
        /// A fixed reference time keeps the minute offsets, and so the order, stable.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 5, 1, 12, 0, 0);

        /// <summary>
        /// Builds a stored alert whose id and name are the same, placed minutesAgo before Now.
        /// </summary>
        private static AlertEntry Stored(string id, SensorSeverity severity, int minutesAgo) =>
            new AlertEntry { SensorIdentifier = id, SensorName = id, Severity = severity, Timestamp = Now.AddMinutes(-minutesAgo), Message = id + " hot" };

        [Fact]
        public void AlertHistory_MergesLiveAlerts_DropsNearDuplicates_FiltersAndCaps()
        {
            var stored = new List<AlertEntry>
            {
                Stored("/cpu/temp", SensorSeverity.Warning, 1),
                Stored("/cpu/temp", SensorSeverity.Warning, 3),
                Stored("/gpu/temp", SensorSeverity.Critical, 30),
                Stored("/disk/temp", SensorSeverity.Warning, 60)
            };
            var live = new[]
            {
                new ActiveAlertViewModel { SensorIdentifier = "/cpu/temp", Severity = SensorSeverity.Warning, Timestamp = Now },
                new ActiveAlertViewModel { SensorIdentifier = "/fan/rpm", Severity = SensorSeverity.Critical, Timestamp = Now.AddMinutes(-2) },
                new ActiveAlertViewModel { SensorIdentifier = "/ok", Severity = SensorSeverity.Normal, Timestamp = Now }
            };

            // Trace: the /cpu/temp alerts at 0, 1 and 3 minutes ago lie within 5 minutes of each
            // other and collapse to one, and /ok is Normal and left out. Newest first gives cpu
            // (0), fan (2), gpu (30), disk (60), and the cap of 3 drops disk.
            var list = AlertHistoryDisplayHelper.BuildList(stored, live, TimeSpan.FromMinutes(5), 3);
            Assert.Equal(new[] { "/cpu/temp", "/fan/rpm", "/gpu/temp" }, list.Select(e => e.SensorIdentifier));
            // The stored input list is not changed by the merge.
            Assert.Equal(4, stored.Count);

            // A cap of 0 does not limit the list here; the Critical filter keeps only fan and gpu.
            var critical = AlertHistoryDisplayHelper.BuildList(stored, live, TimeSpan.FromMinutes(5), 0, AlertHistorySeverityFilter.Critical);
            Assert.Equal(new[] { "/fan/rpm", "/gpu/temp" }, critical.Select(e => e.SensorIdentifier));
        }

        [Fact]
        public void AlertHistory_SkipsNullStoredEntries()
        {
            var stored = new List<AlertEntry> { Stored("/cpu/temp", SensorSeverity.Warning, 1), null, Stored("/gpu/temp", SensorSeverity.Critical, 30) };
            // A null stored entry is skipped, and a null live list is accepted.
            var list = AlertHistoryDisplayHelper.BuildList(stored, null, TimeSpan.FromMinutes(5), 0);
            Assert.Equal(new[] { "/cpu/temp", "/gpu/temp" }, list.Select(e => e.SensorIdentifier));
        }

        [Fact]
        public void SystemReport_EachScopeHoldsItsParts_AndIsWrittenWithBom()
        {
            var source = new SystemReportSourceData
            {
                SystemInfo = new[] { new ToolsKeyValueRow("CPU", "Test <CPU> 9000") },
                RecentAlerts = new[] { Stored("/cpu/temp", SensorSeverity.Critical, 5) },
                HealthItems = new[] { new HardwareHealthItem { DeviceName = "Disk 0", Severity = SensorSeverity.Warning, Headline = "Worn", Detail = "90%" } }
            };
            // Section titles come from Loc, so the test follows whatever language is loaded.
            string plainTitle = Loc.Get("SystemReport.Section.PlainSummary"), technicalTitle = Loc.Get("SystemReport.Section.Technical");

            var both = SystemReportBuilder.BuildReportHtml(source, SystemReportExportScope.Both);
            var plain = SystemReportBuilder.BuildReportHtml(source, SystemReportExportScope.PlainSummary);
            var technical = SystemReportBuilder.BuildReportHtml(source, SystemReportExportScope.Technical);

            Assert.Contains(plainTitle, both);
            Assert.Contains(technicalTitle, both);
            // Angle brackets in a value are HTML-escaped.
            Assert.Contains("Test &lt;CPU&gt; 9000", both);
            Assert.Contains("Worn", plain);
            Assert.DoesNotContain(technicalTitle, plain);
            Assert.DoesNotContain("Test &lt;CPU&gt;", plain);
            Assert.DoesNotContain(plainTitle, technical);
            Assert.Contains("Test &lt;CPU&gt; 9000", technical);
            // The technical scope is a whole page with its own inline style, closed after the
            // body.
            Assert.Contains("background:#0F1117", technical);
            Assert.EndsWith("</body></html>" + Environment.NewLine, technical);

            // The default name for the plain scope starts with a fixed prefix.
            var path = Path.Combine(Path.GetTempPath(), SystemReportBuilder.GetDefaultFileName(SystemReportExportScope.PlainSummary));
            Assert.StartsWith("system-report-short_", Path.GetFileName(path));
            SystemReportBuilder.WriteReport(path, source, SystemReportExportScope.PlainSummary);
            var bytes = File.ReadAllBytes(path);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            Assert.Contains("Worn", Encoding.UTF8.GetString(bytes));
        }
    }
}

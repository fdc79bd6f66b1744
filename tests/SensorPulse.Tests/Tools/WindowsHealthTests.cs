/*
 * Feeds hand-built sensor readings to WindowsHealthMonitorService.Analyze and checks the report it
 * returns. The report has an overall severity, label and detail, one finding per category with
 * text taken from Loc, and findings ordered by urgency. The Sensor helper wraps a SensorInfo in a
 * view model with a current value, so Analyze sees the same type the app shows. A worn SSD, nearly
 * full memory and a low battery give a critical verdict. Healthy input puts a summary first, and
 * no input still yields findings with Unknown severity or fallback text.
 */
using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.Tools
{
    public class WindowsHealthTests
    {
        /// <summary>
        /// The unit is "GB" for Data sensors and "%" for all others; the severity starts as
        /// Unknown, so Analyze makes its own judgement.
        /// </summary>
        private static SensorViewModel Sensor(string hardwareType, string hardware, string sensorType, string name, double value)
        {
            var vm = new SensorViewModel(new SensorInfo
            {
                Identifier = "/" + hardwareType + "/" + name,
                Name = name,
                HardwareName = hardware,
                HardwareType = hardwareType,
                SensorType = sensorType,
                Unit = sensorType == "Data" ? "GB" : "%"
            });
            vm.Update(value, SensorSeverity.Unknown);
            return vm;
        }

        /// <summary>
        /// Single also checks that the category appears exactly once.
        /// </summary>
        private static WindowsHealthFinding Of(WindowsHealthReport report, WindowsHealthCategory category) =>
            report.Findings.Single(f => f.Category == category);

        [Fact]
        public void WornSsdAndFullMemory_GiveACriticalVerdict_AnUrgentBackup_AndActionFirst()
        {
            var report = WindowsHealthMonitorService.Analyze(new[]
            {
                Sensor("Storage", "Samsung SSD", "Level", "Percentage Used", 96),
                Sensor("Storage", "Old HDD", "Level", "Percentage Used", 20),
                Sensor("Memory", "Memory", "Load", "Memory", 93),
                Sensor("Memory", "Memory", "Data", "Memory Used", 29.8),
                Sensor("Memory", "Memory", "Data", "Memory Available", 2.2),
                Sensor("Battery", "Battery", "Level", "Charge Level", 8)
            });

            Assert.Equal(SensorSeverity.Critical, report.OverallSeverity);
            Assert.Equal(Loc.Get("Health.Status.Action"), report.OverallStatusLabel);
            var storage = Of(report, WindowsHealthCategory.Storage);
            // The headline names the drive at 96 percent used, not the one at 20.
            Assert.Equal(Loc.Format("WindowsHealth.Storage.DyingWeeks", "Samsung SSD"), storage.Headline);
            Assert.Equal(96, storage.MetricPercent);
            Assert.Equal(Loc.Get("WindowsHealth.Memory.Full"), Of(report, WindowsHealthCategory.Memory).Headline);
            // The memory load of 93 appears in the text with no decimals.
            Assert.Equal(Loc.Format("WindowsHealth.Performance.MemoryPressure.Detail", "93"), Of(report, WindowsHealthCategory.Performance).Detail);
            Assert.Equal(Loc.Get("WindowsHealth.Action.ChargeNow"), Of(report, WindowsHealthCategory.Battery).ActionHint);
            Assert.Equal(SensorSeverity.Warning, Of(report, WindowsHealthCategory.Backup).Severity);
            // Critical findings are sorted ahead of the others.
            Assert.Equal(SensorSeverity.Critical, report.Findings[0].Severity);
            Assert.Equal(Loc.Format("WindowsHealth.Overall.Critical.Detail", 3, report.Findings.Count), report.OverallDetail);
        }

        [Fact]
        public void HealthyInput_GivesTheOkVerdict_WithASummaryFirst_AndNoSensorsLeaveStorageUnknown()
        {
            var report = WindowsHealthMonitorService.Analyze(new[]
            {
                Sensor("Storage", "NVMe", "Level", "Remaining Life", 90),
                Sensor("Memory", "Memory", "Data", "Memory Used", 8),
                Sensor("Memory", "Memory", "Data", "Memory Available", 24)
            });
            Assert.Equal(SensorSeverity.Normal, report.OverallSeverity);
            Assert.Equal(WindowsHealthCategory.Summary, report.Findings[0].Category);
            Assert.Equal(Loc.Format("WindowsHealth.Overall.Ok.Detail", 5, 1, 0), report.OverallDetail);
            // Memory load is derived from the data sensors: 8 used / (8 + 24) total = 25 percent.
            Assert.Equal(Loc.Format("WindowsHealth.Metric.MemoryLoad", "25"), Of(report, WindowsHealthCategory.Memory).MetricText);

            // A null sensor list is accepted.
            var empty = WindowsHealthMonitorService.Analyze(null);
            // With no sensors the storage state cannot be judged, so it reports Unknown.
            Assert.Equal(SensorSeverity.Unknown, Of(empty, WindowsHealthCategory.Storage).Severity);
            Assert.Equal(Loc.Get("WindowsHealth.Memory.Ok.Detail.NoLoad"), Of(empty, WindowsHealthCategory.Memory).Detail);
        }
    }
}

/*
 * Checks how sensors are presented once read: health cards ranked by urgency, renaming and
 * grouping of engine rows, pruning of duplicate GPU temperatures, network group keys, tile
 * tooltips, engine coverage figures and the sparse-temperature start-up check. The helpers build
 * sensor info, view models and samples directly, with no hardware behind them. Info is also used
 * by AlertServiceTests to build its sensors.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.Sensors
{
    /// <summary>Health cards, display rules, engine coverage and the start-up report.</summary>
    public class SensorPresentationTests
    {
        /// <summary>
        /// The argument order is id, name, hardware type, hardware name, sensor type, unit; callers
        /// in other files rely on this order.
        /// </summary>
        internal static SensorInfo Info(string id, string name, string hardwareType, string hardwareName, string type, string unit) => new SensorInfo
        {
            Identifier = id, Name = name, HardwareType = hardwareType, HardwareName = hardwareName, SensorType = type, Unit = unit,
        };

        private static SensorViewModel Sensor(SensorInfo info, double value, SensorSeverity severity = SensorSeverity.Unknown)
        {
            // Monitoring is switched on before Update so the value and severity are taken up.
            var sensor = new SensorViewModel(info) { IsMonitoringEnabled = true };
            sensor.Update(value, severity);
            return sensor;
        }

        private static SensorSample Sample(SensorInfo info, double value) => new SensorSample { Info = info, Value = value };

        [Fact]
        public void HealthCards_RateBatteryAndDriveWearMostUrgentFirst()
        {
            // Clears the static wear cache so values from earlier tests cannot change the cards.
            HardwareHealthService.InvalidateWearCache();
            var cards = HardwareHealthAnalyzer.Analyze(new[]
            {
                Sensor(Info("/storage/0/level/0", "Percentage Used", "Storage", "Samsung SSD 980", "Level", "%"), 4),
                Sensor(Info("/storage/1/level/0", "Remaining Life", "Storage", "Crucial MX500", "Level", "%"), 7),
                Sensor(Info("/battery/0/level/0", "Charge Level", "Battery", "Main Battery", "Level", "%"), 22),
                Sensor(Info("/intelcpu/0/load/0", "CPU Total", "Cpu", "Intel Core i7", "Load", "%"), 50),
            });

            // The CPU load yields no card; the Warning cards come before the Normal drive, which
            // has 4% used.
            Assert.Equal(new[] { "Crucial MX500", "Main Battery", "Samsung SSD 980" }, cards.Select(c => c.DeviceName));
            Assert.Equal(new[] { SensorSeverity.Warning, SensorSeverity.Warning, SensorSeverity.Normal }, cards.Select(c => c.Severity).ToArray());
            // 7% remaining life is shown as 93, that is 100 − 7.
            Assert.Equal(93, cards[0].MetricValue);
            Assert.Equal(Loc.Format("Health.Battery.Headline.Warning", "Main Battery"), cards[1].Headline);
        }

        [Fact]
        public void DisplayRules_NameGroupFormatAndPruneEngineRows()
        {
            var samples = new List<SensorSample>
            {
                Sample(Info("/pdh/processor(3)/core-load", "Core Load (3)", "Cpu", "Intel Core i7", "Load", "%"), 12),
                Sample(Info("/pdh/processor(_Total)/core-load", "Core Load", "Cpu", "Intel Core i7", "Load", "%"), 9),
                Sample(Info("/memory/available", "Available", "Memory", "Memory", "Data", "GB"), 8),
            };
            // Renames and regroups the samples in place, so the assertions read the same list.
            SensorSampleNormalizer.NormalizeAll(samples);
            Assert.Equal(Loc.Format("Main.Sensors.Name.Pdh.CoreLoad", "3"), samples[0].Info.Name);
            Assert.Equal(Loc.Get("Main.Sensors.Name.Pdh.CoreLoad.Total"), samples[1].Info.Name);
            Assert.Equal(Loc.Get("Main.Sensors.Name.Memory.Available"), samples[2].Info.Name);
            // The per-core and total load rows must land in one group.
            Assert.Equal(samples[0].Info.GroupKey, samples[1].Info.GroupKey);
            Assert.True(SensorGroupDisplayHelper.GetHardwareGroupSortOrder("Cpu") < SensorGroupDisplayHelper.GetHardwareGroupSortOrder("Storage"));

            // The direct NVIDIA temperature stays until a real NVML temperature arrives.
            var gpu = new List<SensorSample>
            {
                Sample(Info("/gpu-nvidia/0/load/0", "GPU Core", "GpuNvidia", "RTX 4070", "Load", "%"), 30),
                Sample(Info("/gpu-direct/nvml/temperature", "GPU Core", "GpuNvidia", "RTX 4070", "Temperature", "°C"), 55),
            };
            // With no NVML temperature present, the direct reading is kept.
            SensorDuplicatePruner.Prune(gpu);
            Assert.Equal(2, gpu.Count);
            gpu.Add(Sample(Info("/nvml/0/temperature", "GPU Temperature", "GpuNvidia", "RTX 4070", "Temperature", "°C"), 56));
            // Once an NVML temperature is present, pruning removes the direct /gpu-direct/ row.
            SensorDuplicatePruner.Prune(gpu);
            Assert.DoesNotContain(gpu, s => s.Info.Identifier.StartsWith("/gpu-direct/"));

            // Two ports of one card stay two groups, though the second carries a " #2" suffix.
            var ports = new List<SensorSample>
            {
                Sample(Info("/network/if5/throughput/0", "Upload Speed", "Network", "Intel I350 Gigabit", "Throughput", "B/s"), 100),
                Sample(Info("/network/if6/throughput/0", "Upload Speed", "Network", "Intel I350 Gigabit #2", "Throughput", "B/s"), 200),
            };
            // The keys follow the interface number in each identifier (if5, if6), so the #2 suffix
            // on the name does not matter.
            SensorGroupDisplayHelper.AssignGroupKeys(ports);
            Assert.Equal(new[] { "net:if:5", "net:if:6" }, ports.Select(s => s.Info.GroupKey));

            var sensor = Sensor(Info("/amdcpu/0/temperature/0", "Core (Tctl)", "Cpu", "AMD Ryzen 7", "Temperature", "°C"), 61.25, SensorSeverity.Warning);
            var tooltip = SensorTooltipHelper.Build(sensor);
            // The tooltip must show the min and max with the unit and the localized severity.
            Assert.Contains(Loc.Format("Main.Sensors.Tile.ToolTip.MinMax", sensor.DisplayMin, sensor.DisplayMax, "°C"), tooltip);
            Assert.Contains(Loc.Format("Main.Sensors.Tile.ToolTip.Severity", Loc.GetSeverity(SensorSeverity.Warning)), tooltip);
        }

        [Fact]
        public void EngineCoverageAndStartupPopulationReport()
        {
            // Two of the three sensors, the PDH and NVML rows, count as engine sensors: 2 / 3 ≈
            // 66.7, which is reported as 67 percent, and SuperIO is left uncovered.
            var coverage = SensorCoverageService.Analyze(new[]
            {
                Sensor(Info("/pdh/processor(_Total)/core-load", "Core Load", "Cpu", "CPU", "Load", "%"), 5),
                Sensor(Info("/nvml/0/temperature", "GPU", "GpuNvidia", "RTX", "Temperature", "°C"), 50),
                Sensor(Info("/lpc/nct6798d/fan/0", "Fan #1", "SuperIO", "Nuvoton", "Fan", "RPM"), 900),
            });
            Assert.Equal((3, 2, 67), (coverage.TotalSensors, coverage.EngineSensors, coverage.PercentCovered));
            Assert.Equal(new[] { "SuperIO" }, coverage.UncoveredHardwareTypes);

            var samples = new List<SensorSample>
            {
                Sample(Info("/intelcpu/0/temperature/0", "CPU Package", "Cpu", "Intel Core i7", "Temperature", "°C"), 61),
                Sample(Info("/intelcpu/0/temperature/1", "Core #1", "Cpu", "Intel Core i7", "Temperature", "°C"), double.NaN),
            };
            // A NaN temperature beside a valid one is enough for the sparse-temperature flag.
            Assert.True(HardwareSensorPopulationReport.HasSparseTemperatureReadings(samples));
        }
    }
}

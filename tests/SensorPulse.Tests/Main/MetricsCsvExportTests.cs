using System;
using System.IO;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.Main
{
    public class MetricsCsvExportTests
    {
        private static string NewPath() =>
            Path.Combine(TestEnvironment.DataRoot, "csv-" + Guid.NewGuid().ToString("N"), "metrics.csv");

        [Fact]
        public void Export_WritesHeaderAndOneQuicklookRowPerInterval()
        {
            var settings = new MetricsCsvExportStore.Settings { Enabled = true, IntervalMinutes = 5, Path = NewPath() };
            var metrics = new QuicklookMetrics { CpuLoadPercent = 12.346, CpuTempC = 61, MemoryLoadPercent = double.NaN, ActiveAlertCount = 2 };
            var exporter = new MetricsCsvExporter();

            Assert.True(exporter.TryExport(settings, metrics, null));
            // Within the interval nothing more is written.
            Assert.False(exporter.TryExport(settings, metrics, null));

            var lines = File.ReadAllLines(settings.Path);
            Assert.Equal(2, lines.Length);
            Assert.Equal("Timestamp,CpuLoadPercent,GpuLoadPercent,MemoryLoadPercent,CpuTempC,GpuTempC,ActiveAlertCount", lines[0]);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d,12\.35,,,61,,2$", lines[1]);
        }

        [Fact]
        public void LoggingSet_WritesFavouriteSensorColumns_AndNothingWhenDisabled()
        {
            var sensor = new SensorViewModel(new SensorInfo
            {
                Identifier = "/gpu/0/temp", Name = "GPU Core, Hot Spot", HardwareName = "GeForce", SensorType = "Temperature", Unit = "°C",
            });
            sensor.Update(70.5, SensorSeverity.Normal);
            var idle = new SensorViewModel(new SensorInfo { Identifier = "/fan/1", Name = "Fan", HardwareName = "Board", SensorType = "Fan" });
            var settings = new MetricsCsvExportStore.Settings { Enabled = true, UseLoggingSet = true, Path = NewPath() };

            Assert.True(new MetricsCsvExporter().TryExport(settings, null, new[] { sensor, idle }));
            var lines = File.ReadAllLines(settings.Path);
            Assert.Equal("Timestamp,\"GeForce - GPU Core, Hot Spot (°C)\",Board - Fan", lines[0]);
            Assert.EndsWith(",70.5,", lines[1]);

            settings.Enabled = false;
            Assert.False(new MetricsCsvExporter().TryExport(settings, null, new[] { sensor }));
            Assert.Equal(2, File.ReadAllLines(settings.Path).Length);
        }
    }
}

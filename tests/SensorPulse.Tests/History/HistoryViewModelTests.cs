/*
 * Drives HistoryViewModel over readings saved into a fresh test database. Picking a sensor,
 * setting a range and loading fill ChartReadings, the summary and min/max texts, and the CSV
 * export. The first test checks the default last-hour range and that only the chart is thinned.
 * The second walks through range validation and a from/to range replacing the duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SensorPulse.Models;
using SensorPulse.Tests.Database;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.History
{
    public class HistoryViewModelTests
    {
        private const string CpuTemperature = "/amdcpu/0/temperature/0";

        /// <summary>
        /// Builds a Cpu temperature reading; only id, value and timestamp vary.
        /// </summary>
        private static SensorReading Reading(string id, double value, DateTime timestamp) => new SensorReading
        {
            SensorIdentifier = id,
            HardwareType = "Cpu",
            SensorName = "Core",
            SensorType = "Temperature",
            Unit = "°C",
            Value = value,
            Timestamp = timestamp
        };

        private static SensorOption Option() => new SensorOption(CpuTemperature, "Core", "CPU", "°C", "Temperature", "Cpu");

        [Fact]
        public async Task Load_ReadsTheSensorsLastHour_AndDownsamplesTheChart()
        {
            using (var db = TestDatabase.Create(out _))
            {
                var start = DateTime.Now.AddMinutes(-50);
                // One reading per second for 2500 s, about 41.7 minutes, all inside the last hour.
                // Values cycle from 40 to 69 through i % 30.
                var readings = Enumerable.Range(0, 2500).Select(i => Reading(CpuTemperature, 40 + i % 30, start.AddSeconds(i))).ToList();
                // Two hours old, so outside the range; its 99 must not show as the maximum.
                readings.Add(Reading(CpuTemperature, 99, DateTime.Now.AddHours(-2)));
                // Another sensor id in the same span, which must not be counted.
                readings.Add(Reading("/amdcpu/0/temperature/1", 1, start));
                db.SaveReadings(readings);

                var option = Option();
                using (var vm = new HistoryViewModel(db, new List<SensorOption> { option }, 30))
                {
                    vm.PrepareInitialSensor(option);
                    await vm.InitializeAsync();

                    Assert.Equal(2500, vm.RawDataPointCount);
                    // All 2500 points are counted, but the chart is cut to 2000 while keeping the
                    // first and last timestamps. The "s" format compares to the second.
                    Assert.Equal(2000, vm.ChartReadings.Count);
                    Assert.Equal(start.AddSeconds(2499).ToString("s"), vm.ChartReadings.Last().Timestamp.ToString("s"));
                    Assert.Equal(start.ToString("s"), vm.ChartReadings[0].Timestamp.ToString("s"));
                    Assert.Equal("2500 data points in range \"Last 1 hour\"", vm.SummaryText);
                    Assert.StartsWith("40", vm.MinimumDisplay);
                    Assert.StartsWith("69", vm.MaximumDisplay);
                    Assert.False(vm.IsLoading);

                    // The export holds every reading of the range, not only the drawn points.
                    var csv = System.IO.Path.Combine(TestEnvironment.DataRoot, "history-" + Guid.NewGuid().ToString("N") + ".csv");
                    Assert.Equal("History exported to CSV.", vm.ExportReadings(csv));
                    // The file has one line per reading in the range plus two more.
                    Assert.Equal(2 + 2500, System.IO.File.ReadAllLines(csv).Length);
                }
            }
        }

        [Fact]
        public async Task Range_FromToReplacesTheDuration_AndInvalidRangesAreReported()
        {
            using (var db = TestDatabase.Create(out _))
            {
                var today = DateTime.Today;
                db.SaveReadings(new[]
                {
                    Reading(CpuTemperature, 50, today.AddDays(-1).AddHours(10)),
                    Reading(CpuTemperature, 60, today.AddDays(-1).AddHours(12))
                });

                var option = Option();
                using (var vm = new HistoryViewModel(db, new List<SensorOption> { option }, 30))
                {
                    await vm.InitializeAsync();
                    // Before a sensor is prepared, loading only shows the prompt.
                    Assert.Equal("Select a sensor to view its history. Double-click a chart point for details.", vm.SummaryText);

                    vm.PrepareInitialSensor(option);
                    vm.RangeHours = 0;
                    await vm.LoadAsync();
                    // A zero duration is rejected with a message instead of loading.
                    Assert.Equal("Enter minutes, hours or days greater than zero.", vm.SummaryText);

                    vm.RangeDays = 3;
                    vm.FromDate = today.AddDays(-1);
                    vm.FromHour = 11;
                    vm.ToDate = today;
                    // Setting from/to values clears the duration just set to 3 days.
                    Assert.Equal(0, vm.RangeDays);
                    await vm.LoadAsync();
                    // From yesterday 11:00 to today, only the 12:00 reading (60) falls inside; the
                    // 10:00 one is before the start.
                    Assert.Equal(new double[] { 60 }, vm.ChartReadings.Select(r => r.Value));
                    Assert.StartsWith("1 data points in range \"From ", vm.SummaryText);

                    vm.ToDate = today.AddDays(-2);
                    await vm.LoadAsync();
                    // To lies two days back, before From, and this is reported.
                    Assert.Equal("\"From\" must not be after \"To\".", vm.SummaryText);

                    vm.FromDate = null;
                    await vm.LoadAsync();
                    Assert.Equal("Choose a valid from date and time.", vm.SummaryText);
                }
            }
        }
    }
}

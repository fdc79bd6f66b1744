/*
 * Checks how EnergyCostEstimatorService turns power readings into watts, energy and cost. Samples
 * are fed in twice with a pause between, then CreateSnapshot is read with a price per kWh.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using SensorPulse.Models;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.Energy
{
    public class EnergyCostEstimatorTests
    {
        private static SensorSample Power(string hardwareType, string hardware, string name, double watts) => new SensorSample
        {
            Info = new SensorInfo { HardwareType = hardwareType, HardwareName = hardware, Name = name, SensorType = "Power", Unit = "W" },
            Value = watts
        };

        [Fact]
        public void Estimate_IntegratesThePsuDrawOverTime_IntoKwhAndCost()
        {
            var estimator = new EnergyCostEstimatorService();
            var samples = new List<SensorSample>
            {
                Power("Psu", "Corsair HX", "Total Power", 2000),
                Power("Cpu", "Ryzen", "Package", 100),
                Power("GpuNvidia", "RTX", "GPU Power", 200)
            };

            var watch = Stopwatch.StartNew();
            estimator.ObserveSamples(samples);
            Thread.Sleep(400);
            estimator.ObserveSamples(samples);
            var elapsedHours = watch.Elapsed.TotalHours;

            var snapshot = estimator.CreateSnapshot(0.5);
            // With a Psu reading present, the snapshot uses its 2000 W and not the 2300 W sum of
            // all three readings.
            Assert.Equal(2000, snapshot.Watts);
            // The lower bound is 2 kW over at least 0.39 s, just under the 400 ms sleep: 2.0 ×
            // 0.39 / 3600 ≈ 0.000217 kWh. The upper bound is 2 kW over the whole time the
            // stopwatch measured.
            Assert.InRange(snapshot.SessionKwh, 2.0 * 0.39 / 3600, 2.0 * elapsedHours);
            Assert.Equal(snapshot.SessionKwh, snapshot.TodayKwh);
            // 0.5 is the price passed to CreateSnapshot, so the cost is kWh × 0.5, compared to 12
            // decimal places.
            Assert.Equal(snapshot.SessionKwh * 0.5, snapshot.SessionEur, 12);
        }

        [Fact]
        public void WithoutPsu_EachComponentCountsOnce_AndLimitsOrFaultyReadingsAreSkipped()
        {
            var estimator = new EnergyCostEstimatorService();
            estimator.ObserveSamples(new List<SensorSample>
            {
                Power("Cpu", "Ryzen", "Package", 90),
                Power("Cpu", "Ryzen", "Cores", 60),
                Power("GpuNvidia", "RTX", "GPU Board Power", 210),
                Power("GpuNvidia", "RTX", "GPU Chip Power", 150),
                Power("GpuNvidia", "RTX", "GPU Power Limit", 300),
                Power("Motherboard", "Board", "Fan Header", 9000)
            });

            // The expected 300 W matches the Package 90 W plus the board 210 W. Per the test name,
            // the Cores and chip readings, the power limit and the 9000 W header reading are not
            // added.
            Assert.Equal(300, estimator.CreateSnapshot(0.35).Watts);
        }
    }
}

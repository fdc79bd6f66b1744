/*
 * Runs short benchmarks on real threads through PerformanceTestService and checks the results and
 * summary each one leaves. It also covers a user stop, the GPU 3D run that has no usable GL
 * control, and the scoring formulas. Each run starts with Start, then is polled through IsRunning
 * with a 15 s limit so a hung worker fails an assertion instead of blocking.
 */
using System;
using System.Diagnostics;
using System.Threading;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.Benchmarks
{
    public class PerformanceTestServiceTests
    {
        [Theory]
        [InlineData(PerformanceTestType.Cpu)]
        [InlineData(PerformanceTestType.Memory)]
        [InlineData(PerformanceTestType.Gpu)]
        public void ShortRun_EndsWithMetricPointsAndChart(PerformanceTestType type)
        {
            using (var runner = new PerformanceTestService())
            {
                RunToEnd(runner, type);

                Assert.False(runner.LastRunCancelledByUser);
                Assert.Equal(type, runner.LastCompletedType);
                Assert.True(runner.LastScore > 0, "score " + runner.ResultSummary);
                // Points for non-disk kinds come from the single score with 0 as the second rate.
                Assert.Equal(PerformanceTestService.Score(type, runner.LastScore, 0), runner.LastPoints);
                Assert.True(runner.LastPoints > 0, runner.ResultSummary);
                Assert.Equal(100, runner.Progress);
                // The live chart must hold at least one sample even for a one-second run.
                Assert.True(runner.LiveChart.ValueCount >= 1, "samples " + runner.LiveChart.ValueCount);
                Assert.Contains(runner.LastPoints.ToString(), runner.ResultSummary);
            }
        }

        [Fact]
        public void CpuStress_KeepsProfileAndPeaksOfItsOwnRun()
        {
            using (var runner = new PerformanceTestService())
            {
                // A sample reported before Start must not count: the 95 °C here is absent from the
                // peaks below.
                runner.ReportStressSample(95, null, 100, null);
                // The small FFT counts passes fast enough for a one-second run on a busy machine.
                runner.ConfigureStressOptions(CpuStressProfile.SmallFft, false);
                runner.Start(PerformanceTestType.CpuStress, 1);
                // The peak temperature comes from the first argument: 71 and then 78 give 78.
                runner.ReportStressSample(71, 40, 100, null);
                runner.ReportStressSample(78, null, 100, null);
                // A NaN temperature is skipped, while the fourth argument alone sets the GPU load
                // peak of 60.
                runner.ReportStressSample(double.NaN, null, null, 60);
                WaitForEnd(runner);

                Assert.True(runner.LastPoints > 0, runner.ResultSummary);
                Assert.Equal("SmallFft", runner.LastProfile);
                Assert.Equal(78, runner.LastPeakTempC);
                Assert.Equal(78, runner.LastPeakCpuTempC);
                Assert.Equal(60, runner.LastPeakGpuLoad);
                Assert.Contains("peak 78 °C", runner.ResultSummary);
            }
        }

        [Fact]
        public void Stop_MarksRunCancelledWithoutPoints()
        {
            using (var runner = new PerformanceTestService())
            {
                // A 60-second run is stopped after 300 ms. Stop has to return within 6 s and leave
                // no points.
                runner.Start(PerformanceTestType.Cpu, 60);
                Thread.Sleep(300);
                var watch = Stopwatch.StartNew();
                runner.Stop();

                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(6), "stop took " + watch.Elapsed);
                Assert.False(runner.IsRunning);
                Assert.True(runner.LastRunCancelledByUser);
                Assert.Equal(0, runner.LastPoints);
            }
        }

        [Fact]
        public void Gpu3D_WithoutControl_FailsWithHint()
        {
            using (var runner = new PerformanceTestService())
            {
                // The GL control's TryEnsureReady gives false, so the run ends with the NoControl
                // hint and no points, and does not count as a user stop.
                RunToEnd(runner, PerformanceTestType.Gpu3D);

                Assert.Equal(0, runner.LastPoints);
                Assert.False(runner.LastRunCancelledByUser);
                Assert.Contains(Loc.Get("Benchmark.Gpu3D.NoControl"), runner.ResultSummary);
            }
        }

        [Fact]
        public void Scoring_CapsCategoriesAndRejectsInvalidRates()
        {
            // Both rates are far past the range, so these values are the category caps.
            Assert.Equal(15000, BenchmarkScoreCalculator.CpuPoints(750000));
            Assert.Equal(9000, BenchmarkScoreCalculator.MemoryPoints(20000));
            Assert.Equal(0, BenchmarkScoreCalculator.NetworkPoints(double.NaN));
            Assert.Equal(0, BenchmarkScoreCalculator.StoragePoints(-5));
            Assert.Equal(700, BenchmarkScoreCalculator.NetworkPoints(100));
            Assert.Equal(3600, BenchmarkScoreCalculator.Gpu3DPoints(1000));
            // Disk scores the mean of write and read, or the single speed measured.
            Assert.Equal(600, PerformanceTestService.Score(PerformanceTestType.Disk, 400, 200));
            Assert.Equal(800, PerformanceTestService.Score(PerformanceTestType.Disk, 0, 400));
            // 7500 is half of the default maximum, so the default maximum here works out as 15000.
            Assert.Equal(50, BenchmarkScoreHelper.ToPercent(7500));
            // Values above the given maximum clamp to 100.
            Assert.Equal(100, BenchmarkScoreHelper.ToPercent(80000, BenchmarkScoreHelper.MaxTotalScore));
            Assert.Equal(0, BenchmarkScoreHelper.ToPercent(-1));
        }

        private static void RunToEnd(PerformanceTestService runner, PerformanceTestType type)
        {
            runner.Start(type, 1);
            WaitForEnd(runner);
        }

        private static void WaitForEnd(PerformanceTestService runner)
        {
            var watch = Stopwatch.StartNew();
            // The 15 s limit keeps a hung run from blocking; the assertion after it then fails.
            while (runner.IsRunning && watch.Elapsed < TimeSpan.FromSeconds(15))
            {
                Thread.Sleep(20);
            }

            Assert.False(runner.IsRunning);
        }
    }
}

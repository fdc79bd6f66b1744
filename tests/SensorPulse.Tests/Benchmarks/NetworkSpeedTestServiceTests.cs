/*
 * Runs a real speed test over the loopback address, stops it early and checks that the rates
 * measured so far are kept as a result. A user stop must not be reported as a failure, and the
 * kept metric must still score points.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.Benchmarks
{
    public class NetworkSpeedTestServiceTests
    {
        [Fact]
        public void LoopbackRun_StoppedByUser_KeepsMeasuredRatesNotError()
        {
            using (var test = new NetworkSpeedTestService())
            {
                test.Start("lo", IPAddress.Loopback, "lo", 5);
                var watch = Stopwatch.StartNew();
                // Waits for at least two chart samples, giving up after 4 s, so there is something
                // measured before stopping.
                while (test.LiveChart.ValueCount < 2 && watch.Elapsed < TimeSpan.FromSeconds(4))
                {
                    Thread.Sleep(50);
                }

                test.Stop();
                // The worker publishes its final figures after Stop's bounded wait.
                watch.Restart();
                // Polls for up to 3 s until the summary no longer begins with "Local test on",
                // that is until the final figures are written.
                while (test.ResultSummary.StartsWith("Local test on") && watch.Elapsed < TimeSpan.FromSeconds(3))
                {
                    Thread.Sleep(50);
                }

                Assert.False(test.IsRunning);
                Assert.DoesNotContain("failed", test.ResultSummary);
                Assert.True(test.LastDownloadMbps > 0 && test.LastUploadMbps > 0, test.ResultSummary);
                Assert.True(test.SessionBytesSent > 0);
                Assert.True(BenchmarkScoreCalculator.NetworkPoints(test.CurrentMetric) > 0);
            }
        }
    }
}

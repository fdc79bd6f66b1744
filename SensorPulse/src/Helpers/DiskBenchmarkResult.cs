/*
 * Carries three throughput figures, in megabytes per second, from a disk benchmark as plain
 * settable properties.
 */
namespace SensorPulse.Helpers
{
    internal sealed class DiskBenchmarkResult
    {
        public double WriteMegabytesPerSecond { get; set; }

        public double ReadMegabytesPerSecond { get; set; }

        public double ScoreMegabytesPerSecond { get; set; }
    }
}

using System;

namespace SensorPulse.Models
{
    /// <summary>
    /// One stored benchmark run (table benchmark_runs). TestType holds the PerformanceTestType name.
    /// </summary>
    public class BenchmarkRunEntry
    {
        public long Id { get; set; }
        public string TestType { get; set; }
        public int DurationSeconds { get; set; }
        public double Metric { get; set; }
        public int Points { get; set; }
        public DateTime Timestamp { get; set; }
        public double PeakTempC { get; set; }
        public double SecondaryMetric { get; set; }
        public double PeakCpuTempC { get; set; }
        public double PeakGpuLoad { get; set; }
        public string Profile { get; set; }
    }
}

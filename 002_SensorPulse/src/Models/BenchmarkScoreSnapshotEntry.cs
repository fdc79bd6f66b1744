using System;

namespace SensorPulse.Models
{
    /// <summary>
    /// One saved total-score snapshot (table benchmark_score_snapshots).
    /// </summary>
    public class BenchmarkScoreSnapshotEntry
    {
        public long Id { get; set; }
        public DateTime Timestamp { get; set; }
        public int CpuScore { get; set; }
        public int MemoryScore { get; set; }
        public int DiskScore { get; set; }
        public int NetworkScore { get; set; }
        public int GpuScore { get; set; }
        public int TotalScore { get; set; }
        public string CpuHardware { get; set; }
        public string MemoryHardware { get; set; }
        public string DiskHardware { get; set; }
        public string NetworkHardware { get; set; }
        public string GpuHardware { get; set; }
    }
}

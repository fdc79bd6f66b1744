/*
 * Holds one saved total benchmark score and exposes each category and the total as a percentage
 * for display. Category scores go through BenchmarkScoreHelper.ToPercent with its default scale,
 * while the total is scaled against MaxTotalScore.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using SensorPulse.Services;

namespace SensorPulse.Models
{
    /// <summary>
    /// One saved total score (table benchmark_score_snapshots): the five category points, their sum
    /// and the hardware each category was measured on.
    /// </summary>
    public class BenchmarkScoreSnapshotEntry : INotifyPropertyChanged
    {
        public long Id { get; set; }
        public DateTime Timestamp { get; set; }
        public int CpuScore { get; set; }
        public int MemoryScore { get; set; }
        public int DiskScore { get; set; }
        public int NetworkScore { get; set; }
        public int GpuScore { get; set; }
        /// <summary>
        /// Stored as its own column; nothing here recomputes it from the five category scores.
        /// </summary>
        public int TotalScore { get; set; }
        public string CpuHardware { get; set; }
        public string MemoryHardware { get; set; }
        public string DiskHardware { get; set; }
        public string NetworkHardware { get; set; }
        public string GpuHardware { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Uses the current culture's short date and short time pattern.
        /// </summary>
        public string DisplayTimestamp => Timestamp.ToString("g", CultureInfo.CurrentCulture);

        public double CpuScorePercent => BenchmarkScoreHelper.ToPercent(CpuScore);
        public double MemoryScorePercent => BenchmarkScoreHelper.ToPercent(MemoryScore);
        public double DiskScorePercent => BenchmarkScoreHelper.ToPercent(DiskScore);
        public double NetworkScorePercent => BenchmarkScoreHelper.ToPercent(NetworkScore);
        public double GpuScorePercent => BenchmarkScoreHelper.ToPercent(GpuScore);
        public double TotalScorePercent => BenchmarkScoreHelper.ToPercent(TotalScore, BenchmarkScoreHelper.MaxTotalScore);

        internal void NotifyLocalizedTextChanged()
        {
            // Only the timestamp is raised, since it is the one value that depends on culture; the
            // percentages are plain numbers.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayTimestamp)));
        }
    }
}

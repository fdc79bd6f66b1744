/*
 * Holds one stored benchmark run and turns its raw numbers into localized display strings. The
 * settable properties carry the stored columns and raise no change events, while the Display
 * properties compute their text on each read from TestType, Profile and the metrics.
 * NotifyLocalizedTextChanged raises change events for all Display properties so bindings re-read
 * them. IsType compares TestType with PerformanceTestType names, and FormatPair picks which of the
 * two metrics a Disk or Network run shows.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using SensorPulse.Helpers;
using SensorPulse.Services;

namespace SensorPulse.Models
{
    /// <summary>
    /// One stored benchmark run (table benchmark_runs). TestType holds the PerformanceTestType name;
    /// Metric and SecondaryMetric are write/read MB/s for Disk and receive/send Mbit/s for Network.
    /// </summary>
    public class BenchmarkRunEntry : INotifyPropertyChanged
    {
        /// <summary>
        /// Shown for a peak of zero or less and for an empty profile.
        /// </summary>
        private const string Missing = "—";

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

        public event PropertyChangedEventHandler PropertyChanged;

        public string DisplayTestType
        {
            get
            {
                // A result equal to the key is taken as no text found; then the raw TestType is
                // shown, or an empty string when it is null.
                var key = "Benchmark.Type." + TestType;
                var text = Loc.Get(key);
                if (string.IsNullOrEmpty(TestType) || text == key)
                    text = TestType ?? string.Empty;

                // Only Disk and Network runs fold the profile into the type text; other types
                // ignore it.
                if (!string.IsNullOrWhiteSpace(Profile))
                {
                    if (IsType(PerformanceTestType.Disk))
                        return Loc.Format("Benchmark.History.Disk.TestType", text, Profile);
                    if (IsType(PerformanceTestType.Network))
                        return Loc.Format("Benchmark.History.Network.TestType", text, Profile);
                }

                return text;
            }
        }

        /// <summary>Same units as the live value of the Tools hub.</summary>
        public string DisplayMetric
        {
            get
            {
                if (IsType(PerformanceTestType.Disk))
                    return FormatPair("Benchmark.History.Disk", "WriteOnly", "ReadOnly");
                if (IsType(PerformanceTestType.Network))
                    return FormatPair("Benchmark.History.Network", "ReceiveOnly", "SendOnly");
                // Example: a Memory run with Metric 1234.56 shows 1234.6 MB/s; numbers use the
                // current culture, and any unmatched or null TestType falls through to iter/s.
                if (IsType(PerformanceTestType.Memory))
                    return Metric.ToString("0.#") + " MB/s";
                if (IsType(PerformanceTestType.Gpu))
                    return Metric.ToString("0.##") + " GFLOPS";
                if (IsType(PerformanceTestType.Gpu3D))
                    return Metric.ToString("0") + " FPS";
                if (IsType(PerformanceTestType.CpuStress))
                    return Metric.ToString("0") + " FFT/s";
                return Metric.ToString("0") + " iter/s";
            }
        }

        /// <summary>
        /// A peak of zero or less means none was recorded and shows the dash; for example 71.6
        /// shows 72 °C.
        /// </summary>
        public string DisplayPeakTemp => PeakTempC > 0 ? PeakTempC.ToString("0") + " °C" : Missing;

        public string DisplayPeakCpuTemp => PeakCpuTempC > 0 ? PeakCpuTempC.ToString("0") + " °C" : Missing;

        /// <summary>
        /// Example: a load of 97.6 gives 98 %.
        /// </summary>
        public string DisplayPeakGpuLoad => PeakGpuLoad > 0 ? string.Format("{0:0} %", PeakGpuLoad) : Missing;

        public string DisplayTimestamp => Timestamp.ToString("g", CultureInfo.CurrentCulture);

        public string DisplayDuration => Loc.Format("Benchmark.Detail.DurationSeconds", DurationSeconds);

        public string DisplayProfile => string.IsNullOrWhiteSpace(Profile) ? Missing : Profile;

        internal void NotifyLocalizedTextChanged()
        {
            // All eight Display names are raised because each depends on Loc or on the current
            // culture.
            foreach (var name in new[]
                     {
                         nameof(DisplayTestType), nameof(DisplayMetric), nameof(DisplayPeakTemp), nameof(DisplayPeakCpuTemp),
                         nameof(DisplayPeakGpuLoad), nameof(DisplayTimestamp), nameof(DisplayDuration), nameof(DisplayProfile)
                     })
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        private bool IsType(PerformanceTestType type)
        {
            // Case-insensitive ordinal match, so disk and Disk both count as Disk.
            return string.Equals(TestType, type.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Both values, or the one that is positive (e.g. a write-only disk run).</summary>
        private string FormatPair(string keyPrefix, string firstOnlyKey, string secondOnlyKey)
        {
            var first = Metric.ToString("0.#");
            var second = SecondaryMetric.ToString("0.#");
            // Example: a disk run with Metric 850 and SecondaryMetric 0 shows the write-only text
            // with 850.
            if (Metric > 0 && SecondaryMetric <= 0)
                return Loc.Format(keyPrefix + "." + firstOnlyKey, first);
            if (Metric <= 0 && SecondaryMetric > 0)
                return Loc.Format(keyPrefix + "." + secondOnlyKey, second);
            // Both positive, or both zero or less, use the combined key with both values.
            return Loc.Format(keyPrefix + ".Metric", first, second);
        }
    }
}

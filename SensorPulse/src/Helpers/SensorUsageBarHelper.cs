using System;

namespace SensorPulse.Helpers
{
    /// <summary>The small usage bar shown beside percentage readings and memory columns.</summary>
    internal static class SensorUsageBarHelper
    {
        /// <summary>Only readings in percent get a bar.</summary>
        public static bool ShowUsageBar(string sensorType, string unit) =>
            string.Equals(unit?.Trim(), "%", StringComparison.Ordinal);

        public static double UsageBarPercent(double value) =>
            double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(100, value));

        /// <summary>Working set as a share of physical memory; null when the total is unknown.</summary>
        public static double? MemoryBarPercent(double workingSetMb, double totalMb) =>
            totalMb > 0 ? UsageBarPercent(workingSetMb * 100 / totalMb) : (double?)null;
    }
}

/*
 * Sorts sensor readings into inactive, stable and active, and lowers severity to Normal when a
 * reading is not real activity. ProjectSessionStats folds the current value into the session min
 * and max as if it were already recorded, and both ShouldTreatAsInactive and IsStableReading work
 * on that projected range. AdjustSeverity runs MisleadingSensorFilter, then the inactivity test,
 * then the stability test, returning Normal on the first match and the given severity otherwise. A
 * reading counts as zero when its absolute value is below RawEpsilon.
 */
using System;
using System.Globalization;
using SensorPulse.Models;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Distinguishes real activity, parked sensors, and IDLE zeros so cards do not cry wolf.
    /// </summary>
    internal static class SensorReadingStateHelper
    {
        /// <summary>
        /// Used both as the zero threshold and as the tolerance for raw and converted value
        /// equality.
        /// </summary>
        private const double RawEpsilon = 0.0001;
        /// <summary>
        /// Upper bound, inclusive, for a GPU fan reading to still count as idle.
        /// </summary>
        private const double GpuIdleFanMaxRpm = 100.0;

        public static bool IsZeroReading(double value) =>
            Math.Abs(value) < RawEpsilon;

        /// <summary>
        /// NaN leaves the stats exactly as passed; with stats the range widens to include the
        /// value; without stats the value becomes both ends. Example: min 40, max 55, value 60
        /// gives 40..60 and true.
        /// </summary>
        public static void ProjectSessionStats(double value, double sessionMin, double sessionMax, bool hasSessionStats, out double projectedMin, out double projectedMax, out bool hasProjectedStats)
        {
            if (double.IsNaN(value))
            {
                projectedMin = sessionMin;
                projectedMax = sessionMax;
                hasProjectedStats = hasSessionStats;
                return;
            }

            if (hasSessionStats)
            {
                projectedMin = Math.Min(sessionMin, value);
                projectedMax = Math.Max(sessionMax, value);
                hasProjectedStats = true;
                return;
            }

            projectedMin = value;
            projectedMax = value;
            hasProjectedStats = true;
        }

        /// <summary>
        /// True when min, current, and max match on human-facing display (rounded units).
        /// </summary>
        public static bool IsStableReading(SensorInfo info, double value, double sessionMin, double sessionMax, bool hasSessionStats)
        {
            ProjectSessionStats(value, sessionMin, sessionMax, hasSessionStats, out var projectedMin, out var projectedMax, out var hasProjected);
            // Only a NaN value with no session stats leaves no projected range.
            if (!hasProjected)
            {
                return false;
            }

            // An all-zero range is not called stable; ShouldTreatAsInactive reports that case
            // instead.
            if (IsZeroReading(value) && IsZeroReading(projectedMin) && IsZeroReading(projectedMax))
            {
                return false;
            }

            // Example for a Temperature row in °C: min 45.02, max 45.04, value 45.03 differ in raw
            // terms, but all format as "45" with "0.#", so the reading is stable.
            return ValuesEquivalent(info, value, projectedMin) &&
                   ValuesEquivalent(info, value, projectedMax);
        }

        public static bool ShouldTreatAsInactive(SensorInfo info, double value, double sessionMin, double sessionMax, bool hasSessionStats)
        {
            if (info is null)
            {
                return false;
            }

            // A fan reading zero is inactive whatever its session history says.
            if (IsFanSensor(info) && IsZeroReading(value))
            {
                return true;
            }

            if (IsGpuIdleFanSensor(info, value, sessionMin, sessionMax, hasSessionStats))
            {
                return true;
            }

            ProjectSessionStats(value, sessionMin, sessionMax, hasSessionStats, out var projectedMin, out var projectedMax, out var hasProjected);
            if (!hasProjected)
            {
                return false;
            }

            // With no stats the projection equals the value, so even the first zero reading of a
            // non-fan sensor counts as inactive.
            return IsZeroReading(value) && IsZeroReading(projectedMin) && IsZeroReading(projectedMax);
        }

        public static SensorSeverity AdjustSeverity(SensorInfo info, double value, double sessionMin, double sessionMax, bool hasSessionStats, SensorSeverity severity)
        {
            // All three checks lead to Normal, so their order changes only which checks run, not
            // the result.
            if (MisleadingSensorFilter.ShouldSuppressAlerts(info, value))
            {
                return SensorSeverity.Normal;
            }

            if (ShouldTreatAsInactive(info, value, sessionMin, sessionMax, hasSessionStats))
            {
                return SensorSeverity.Normal;
            }

            if (IsStableReading(info, value, sessionMin, sessionMax, hasSessionStats))
            {
                return SensorSeverity.Normal;
            }

            return severity;
        }

        /// <summary>
        /// Tries three levels of equality in turn: raw difference below RawEpsilon, converted
        /// display values within RawEpsilon, and finally identical formatted strings.
        /// </summary>
        private static bool ValuesEquivalent(SensorInfo info, double left, double right)
        {
            if (Math.Abs(left - right) < RawEpsilon)
            {
                return true;
            }

            if (info == null)
            {
                return false;
            }

            // Small differences that round to the same displayed value count as equal.
            var leftDisplay = SensorUnitHelper.ToDisplayValue(info.SensorType, info.Unit, left);
            // Conversion uses the sensor's own unit, so for example byte readings are compared
            // after scaling to KB, MB and so on.
            var rightDisplay = SensorUnitHelper.ToDisplayValue(info.SensorType, info.Unit, right);
            if (Math.Abs(leftDisplay - rightDisplay) < RawEpsilon)
            {
                return true;
            }

            // The format is chosen from the left value only. Example: 9.996 and 10.004 both format
            // to "10" with "0.##", so they count as equal.
            var format = SensorUnitHelper.GetDisplayFormat(info.SensorType, info.Unit, left);
            return string.Equals(
                leftDisplay.ToString(format, CultureInfo.InvariantCulture),
                rightDisplay.ToString(format, CultureInfo.InvariantCulture),
                StringComparison.Ordinal);
        }

        private static bool IsFanSensor(SensorInfo info) =>
            string.Equals(info.SensorType, "Fan", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A prefix match, so any hardware type starting with "Gpu" in any case qualifies, and a
        /// null type does not.
        /// </summary>
        private static bool IsGpuHardware(SensorInfo info) =>
            (info.HardwareType ?? string.Empty).StartsWith("Gpu", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A GPU fan is idle when it reads zero, or when it reads at most the idle ceiling and the
        /// session max has not gone above that ceiling. Example: 80 with no stats is idle, but 80
        /// after a session max of 1200 is not.
        /// </summary>
        private static bool IsGpuIdleFanSensor(SensorInfo info, double value, double sessionMin, double sessionMax, bool hasSessionStats)
        {
            // NaN values are never idle, so they fall through to the later checks in
            // ShouldTreatAsInactive.
            if (!IsGpuHardware(info) || !IsFanSensor(info) || double.IsNaN(value))
            {
                return false;
            }

            // Idle GPU fans read zero or stay at or below the idle RPM ceiling; session min is not checked.
            if (IsZeroReading(value))
            {
                return true;
            }

            if (value > GpuIdleFanMaxRpm)
            {
                return false;
            }

            if (hasSessionStats && sessionMax > GpuIdleFanMaxRpm)
            {
                return false;
            }

            return value <= GpuIdleFanMaxRpm;
        }
    }
}

/*
 * Reports how many sensors return values, for startup diagnostics. LogOnce groups samples by
 * hardware type and name, counts how many in each group have a value (NaN counts as no value),
 * adds a temperature total across all hardware and sends the text to the automation log a single
 * time per process. The two Has methods apply the same NaN test to return yes/no checks on
 * temperature and CPU coverage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Startup-only diagnostic that explains why hardware tabs show few or no values:
    /// elevation status plus per-hardware sensor population. Never affects monitoring results.
    /// </summary>
    internal static class HardwareSensorPopulationReport
    {
        /// <summary>
        /// Static flag shared by every caller in the process; it is set only when a non-empty
        /// sample list arrives, so earlier empty calls do not use up the single log.
        /// </summary>
        private static bool _logged;

        public static void LogOnce(IReadOnlyList<SensorSample> samples, bool isElevated)
        {
            if (_logged || samples == null || samples.Count == 0)
            {
                return;
            }

            // The flag is set before the report is built, so a failure while building it is not
            // retried on a later call.
            _logged = true;

            var groups = samples
                .GroupBy(s => s.Info.HardwareType + "|" + s.Info.HardwareName)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

            var builder = new StringBuilder();
            builder.Append("Sensor population audit (elevated=");
            builder.Append(isElevated ? "yes" : "no");
            builder.AppendLine("):");

            foreach (var group in groups)
            {
                var withValue = group.Count(s => !double.IsNaN(s.Value));
                var total = group.Count();
                // Splitting into at most two parts means only the first '|' separates type from
                // name, so a '|' inside the hardware name stays part of the name.
                var split = group.Key.Split(new[] { '|' }, 2);
                var type = split.Length > 0 ? split[0] : "?";
                var name = split.Length > 1 ? split[1] : group.Key;

                builder.Append("  ");
                builder.Append(type);
                builder.Append(" | ");
                builder.Append(name);
                builder.Append(" | total=");
                builder.Append(total);
                builder.Append(" | with value=");
                builder.Append(withValue);
                builder.Append(" | without=");
                builder.AppendLine((total - withValue).ToString());
            }

            // Despite the variable names, this loop counts temperature sensors on every hardware
            // type, matching the line it writes.
            int cpuTempTotal = 0;
            int cpuTempWithValue = 0;
            foreach (var sample in samples)
            {
                if (sample?.Info == null ||
                    !string.Equals(sample.Info.SensorType, "Temperature", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                cpuTempTotal++;
                if (!double.IsNaN(sample.Value))
                {
                    cpuTempWithValue++;
                }
            }

            builder.Append("  Temperature (all hardware): total=");
            builder.Append(cpuTempTotal);
            builder.Append(" | with value=");
            builder.Append(cpuTempWithValue);
            builder.Append(" | without=");
            builder.AppendLine((cpuTempTotal - cpuTempWithValue).ToString());

            ApplicationLogger.LogAutomation(builder.ToString(), "HardwareSensorPopulationReport");
        }

        public static bool HasSparseTemperatureReadings(IReadOnlyList<SensorSample> samples)
        {
            if (samples == null || samples.Count == 0)
            {
                // No samples at all counts as sparse.
                return true;
            }

            int withValue = 0;
            foreach (var sample in samples)
            {
                if (sample?.Info == null ||
                    !string.Equals(sample.Info.SensorType, "Temperature", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!double.IsNaN(sample.Value))
                {
                    withValue++;
                }
            }

            // Fewer than three temperature readings with a value counts as sparse.
            return withValue < 3;
        }

        /// <summary>
        /// True when at least four CPU sensors were discovered and fewer than half of them have a value.
        /// </summary>
        public static bool HasUnderpopulatedCpuSensors(IReadOnlyList<SensorSample> samples)
        {
            if (samples == null || samples.Count == 0)
            {
                return false;
            }

            int total = 0;
            int withValue = 0;
            foreach (var sample in samples)
            {
                if (sample?.Info == null ||
                    !string.Equals(sample.Info.HardwareType, "Cpu", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                total++;
                if (!double.IsNaN(sample.Value))
                {
                    withValue++;
                }
            }

            // (total + 1) / 2 rounds half upward: with 5 CPU sensors the limit is 3, so 2 or fewer
            // with values triggers; with 4 the limit is 2. Fewer than four CPU sensors never
            // triggers.
            return total >= 4 && withValue < (total + 1) / 2;
        }
    }
}

/*
 * Produces one set of CPU and GPU metrics for a stress result. It reads all engine sensor samples,
 * lets the direct CPU and then GPU providers apply their readings to the same list, and then lets
 * OverlayMetricsPicker choose the values, optionally favouring a named GPU.
 */
using System;
using System.Collections.Generic;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Samples CPU and GPU hardware metrics for stress result recording,
    /// merging <see cref="EngineSensorProvider"/> readings with
    /// <see cref="DirectCpuSensorProvider"/> and <see cref="DirectGpuSensorProvider"/>.
    /// </summary>
    internal static class StressMetricsSampler
    {
        public static OverlayMetricsPicker.Metrics Sample(string? preferredGpuHardwareName = null)
        {
            DateTime now = DateTime.Now;

            IReadOnlyList<SensorSample> engine = EngineSensorProvider.ReadAll(now);
            // No engine samples yields a default Metrics rather than a pick from direct readings
            // alone.
            if (engine == null || engine.Count == 0)
                return default;

            // A List from ReadAll is used directly, so the Apply calls below receive that very
            // list; any other list type is copied first.
            var samples = engine as List<SensorSample> ?? new List<SensorSample>(engine.Count);
            if (!ReferenceEquals(samples, engine))
            {
                for (int i = 0; i < engine.Count; i++)
                    samples.Add(engine[i]);
            }

            DirectCpuSensorProvider.Apply(samples, now);
            DirectGpuSensorProvider.Apply(samples, now);

            return OverlayMetricsPicker.Pick(samples, preferredGpuHardwareName);
        }
    }
}

/*
 * Thins a series of readings to at most a given number of points by picking evenly spaced indexes
 * in their original order.
 */
using System;
using System.Collections.Generic;
using SensorPulse.Models;

namespace SensorPulse.Helpers
{
    internal static class ChartDownsampler
    {
        public const int DefaultMaxPoints = 2000;

        public static List<SensorReading> Downsample(IReadOnlyList<SensorReading> readings, int maxPoints)
        {
            if (readings == null || readings.Count == 0)
                return new List<SensorReading>();

            if (readings.Count <= maxPoints)
                return new List<SensorReading>(readings);

            var sampled = new List<SensorReading>(maxPoints);
            // Spacing keeps the first and last readings, e.g. 5 readings and maxPoints 3 give step
            // 2 and indexes 0, 2, 4.
            double step = (double)(readings.Count - 1) / (maxPoints - 1);

            for (int i = 0; i < maxPoints; i++)
            {
                int index = (int)Math.Round(i * step);
                // Guards against rounding pushing the final index past the end.
                if (index >= readings.Count) index = readings.Count - 1;
                sampled.Add(readings[index]);
            }

            return sampled;
        }
    }
}

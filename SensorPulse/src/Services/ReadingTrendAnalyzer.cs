/*
 * Places one sensor reading among the readings of the chart it came from. Analyze drops unusable
 * points, sorts the rest by time and finds the reading's position. It then fills a
 * ReadingTrendSnapshot with where the value sits in the chart's range, the change from the
 * previous point as a direction key and signed text, and the average of up to three points on each
 * side. Thresholds are shares of the chart's value span, so they scale with the data. With no
 * reading or fewer than two usable points the snapshot has HasTrend false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services
{
    /// <summary>Where one reading stands among the readings of the chart it was picked from.</summary>
    internal sealed class ReadingTrendSnapshot
    {
        public bool HasTrend { get; set; }

        /// <summary>History.Detail.Trend.Rising, .Falling or .Stable.</summary>
        public string DirectionKey { get; set; }

        /// <summary>The change from the previous point with its sign, e.g. "+3.5 °C".</summary>
        public string FormattedDelta { get; set; }

        public bool IsRangeMinimum { get; set; }

        public bool IsRangeMaximum { get; set; }

        public bool IsNearAverage { get; set; }

        /// <summary>0 at the chart minimum, 100 at its maximum.</summary>
        public double PercentileInRange { get; set; }

        public string FormattedLocalAverage { get; set; }

        public int NeighborCount { get; set; }
    }

    internal static class ReadingTrendAnalyzer
    {
        /// <summary>
        /// A change counts as rising or falling only when it exceeds 1% of the span: with min 20
        /// and max 70 (span 50), a delta of 0.4 stays Stable while 0.6 does not.
        /// </summary>
        private const double StableShareOfSpan = 0.01;
        private const double NearAverageShareOfSpan = 0.05;
        private const int NeighborsEachSide = 3;

        /// <summary>
        /// Needs at least two chart points; the reading is found by its timestamp, else the
        /// nearest point stands in for it.
        /// </summary>
        public static ReadingTrendSnapshot Analyze(IReadOnlyList<SensorReading> chartReadings, SensorReading reading, string sensorType, string unit)
        {
            // NaN values are dropped first, because a single NaN would turn min, max and average
            // into NaN for every later comparison.
            var points = (chartReadings ?? Array.Empty<SensorReading>())
                .Where(r => r != null && !double.IsNaN(r.Value))
                .OrderBy(r => r.Timestamp)
                .ToList();
            if (reading == null || points.Count < 2)
                return new ReadingTrendSnapshot { HasTrend = false, DirectionKey = "History.Detail.Trend.Stable" };

            var index = points.FindIndex(r => r.Timestamp == reading.Timestamp);
            if (index < 0)
                index = points.IndexOf(points.OrderBy(r => Math.Abs((r.Timestamp - reading.Timestamp).Ticks)).First());

            var value = reading.Value;
            var min = points.Min(r => r.Value);
            var max = points.Max(r => r.Value);
            var span = max - min;
            var average = points.Average(r => r.Value);

            var snapshot = new ReadingTrendSnapshot
            {
                HasTrend = true,
                DirectionKey = "History.Detail.Trend.Stable",
                IsRangeMinimum = value <= min,
                IsRangeMaximum = value >= max,
                IsNearAverage = Math.Abs(value - average) <= span * NearAverageShareOfSpan,
                PercentileInRange = span > 0 ? Math.Max(0, Math.Min(100, (value - min) / span * 100)) : 50
            };

            // The first point has no predecessor, so it keeps the Stable key and leaves
            // FormattedDelta null.
            if (index > 0)
            {
                var delta = value - points[index - 1].Value;
                if (Math.Abs(delta) > span * StableShareOfSpan)
                    snapshot.DirectionKey = delta > 0 ? "History.Detail.Trend.Rising" : "History.Detail.Trend.Falling";
                snapshot.FormattedDelta = (delta < 0 ? "-" : "+") + SensorUnitHelper.Format(sensorType, unit, Math.Abs(delta), "0.##");
            }

            // The window starts up to three points before the anchor and takes up to seven points.
            // At index 1 it skips 0 points and takes 1+1+3 = 5, indexes 0 to 4, and the anchor
            // itself is then removed by reference.
            var neighbors = points
                .Skip(Math.Max(0, index - NeighborsEachSide))
                .Take(Math.Min(index, NeighborsEachSide) + 1 + NeighborsEachSide)
                .Where(r => !ReferenceEquals(r, points[index]))
                .ToList();
            if (neighbors.Count > 0)
            {
                snapshot.NeighborCount = neighbors.Count;
                snapshot.FormattedLocalAverage = SensorUnitHelper.Format(sensorType, unit, neighbors.Average(r => r.Value));
            }

            return snapshot;
        }
    }
}

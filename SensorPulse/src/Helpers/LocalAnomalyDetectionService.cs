/*
 * Logs a warning when a temperature or load reading rises sharply between two close samples of one
 * sensor. A static per-identifier dictionary holds the last value, the last time and the last
 * alert time.
 */
using System;
using System.Collections.Generic;

namespace SensorPulse.Helpers
{
    internal static class LocalAnomalyDetectionService
    {
        private static readonly TimeSpan ObservationWindow = TimeSpan.FromSeconds(12);
        private const double TemperatureJumpC = 12;
        private const double LoadJumpPercent = 35;
        private static readonly TimeSpan SuppressRepeat = TimeSpan.FromMinutes(30);
        private static readonly Dictionary<string, Observation> Observations = new Dictionary<string, Observation>(StringComparer.Ordinal);

        public static void Observe(string identifier, double value, string sensorType, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(identifier) || double.IsNaN(value))
            {
                return;
            }

            if (!Observations.TryGetValue(identifier, out Observation previous))
            {
                Observations[identifier] = new Observation { LastValue = value, LastUtc = nowUtc };
                return;
            }

            // Samples more than 12 s apart are not compared; the baseline is reset instead.
            if (nowUtc - previous.LastUtc > ObservationWindow)
            {
                previous.LastValue = value;
                previous.LastUtc = nowUtc;
                return;
            }

            // Only rises count. For example, 50 °C then 63 °C within 12 s gives a delta of 13,
            // which meets the 12 °C threshold; load going from 20 to 55 % meets 35. Other sensor
            // types never jump.
            double delta = value - previous.LastValue;
            bool isTemp = string.Equals(sensorType, "Temperature", StringComparison.OrdinalIgnoreCase);
            bool isLoad = string.Equals(sensorType, "Load", StringComparison.OrdinalIgnoreCase);
            bool jump = (isTemp && delta >= TemperatureJumpC) || (isLoad && delta >= LoadJumpPercent);

            previous.LastValue = value;
            previous.LastUtc = nowUtc;

            // LastAlertUtc starts at DateTime.MinValue, so the first jump always logs; later ones
            // are muted for 30 minutes.
            if (!jump || nowUtc - previous.LastAlertUtc < SuppressRepeat)
            {
                return;
            }

            previous.LastAlertUtc = nowUtc;
            ApplicationLogger.LogWarning(
                "Local anomaly detected for " + identifier + ": jump " + delta.ToString("0.##"),
                nameof(LocalAnomalyDetectionService));
        }

        private sealed class Observation
        {
            public double LastValue;
            public DateTime LastUtc;
            public DateTime LastAlertUtc;
        }
    }
}

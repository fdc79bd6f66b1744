/*
 * Turns one selected historical reading into two lists of localized text lines, one describing its
 * context and one with recommendations. BuildContextInsights collects lines in a fixed order from
 * the reading, the sensor, the chart range, the trend snapshot and nearby alerts. Its source line
 * comes from classifying the sensor identifier. BuildSmartRecommendations adds advice only for
 * non-normal readings, based on trend direction, threshold margins, storage wear and the
 * identifier. The class holds no state, and both public methods return an empty list rather than
 * null when the sensor or reading is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.ViewModels;

namespace SensorPulse.Services
{
    /// <summary>
    /// Builds local human-readable insights and recommendations from selected historical readings
    /// without requiring any AI component.
    /// </summary>
    internal sealed class SmartReadingInsightService
    {
        public IReadOnlyList<string> BuildContextInsights(
            SensorOption sensor,
            SensorReading reading,
            ReadingDetailChartContext chart,
            ReadingTrendSnapshot trend,
            IReadOnlyList<AlertEntry> nearbyAlerts)
        {
            var items = new List<string>();

            if (sensor == null || reading == null)
                return items;

            if (!string.IsNullOrWhiteSpace(reading.TileTitle))
                items.Add(Loc.Format("History.Detail.Context.TileTitle", reading.TileTitle));

            // The historical name is shown only when it differs from the current name. The ordinal
            // comparison treats case-only differences, such as "CPU Core" and "cpu core", as
            // different.
            if (!string.IsNullOrWhiteSpace(reading.SensorName) &&
                !string.Equals(reading.SensorName, sensor.Name, StringComparison.Ordinal))
                items.Add(Loc.Format("History.Detail.Context.HistoricalName", reading.SensorName));

            if (!string.IsNullOrWhiteSpace(reading.DisplayValue))
                items.Add(Loc.Format("History.Detail.Context.StoredDisplay", reading.DisplayValue));

            // The hardware type stored with the reading takes priority, and the sensor's current
            // type is the fallback.
            var hardwareType = reading.HardwareType ?? sensor.HardwareType;
            if (!string.IsNullOrWhiteSpace(hardwareType))
                items.Add(Loc.Format("History.Detail.Context.HardwareType", hardwareType));

            // Sensor-specific source hint derived from the sensor Identifier. Tells the user where the
            // displayed value comes from.
            items.Add(ResolveDataSourceLine(sensor.Identifier));

            if (chart != null)
            {
                if (!string.IsNullOrWhiteSpace(chart.RangeLabel))
                    items.Add(Loc.Format("History.Detail.Context.Range", chart.RangeLabel));

                // Zero or negative point counts add no line.
                if (chart.RawDataPointCount > 0)
                    items.Add(Loc.Format("History.Detail.Context.RawPoints", chart.RawDataPointCount));

                // Needs both minimum and maximum. The average is passed as is, even when blank.
                if (!string.IsNullOrWhiteSpace(chart.MinimumDisplay) &&
                    !string.IsNullOrWhiteSpace(chart.MaximumDisplay))
                {
                    items.Add(Loc.Format("History.Detail.Context.RangeStats",
                        chart.MinimumDisplay, chart.MaximumDisplay, chart.AverageDisplay));
                }
            }

            if (trend != null && trend.HasTrend)
            {
                if (!string.IsNullOrWhiteSpace(trend.FormattedDelta))
                    items.Add(Loc.Format("History.Detail.Context.Delta", trend.FormattedDelta, Loc.Get(trend.DirectionKey)));

                if (trend.IsRangeMinimum)
                    items.Add(Loc.Get("History.Detail.Context.IsMinimum"));

                if (trend.IsRangeMaximum)
                    items.Add(Loc.Get("History.Detail.Context.IsMaximum"));

                if (trend.IsNearAverage)
                    items.Add(Loc.Get("History.Detail.Context.NearAverage"));

                // The percentile line is added whenever a trend exists. With "0.#", a value of
                // 42.0 prints as "42" and 87.6 as "87.6".
                items.Add(Loc.Format("History.Detail.Context.Percentile",
                    trend.PercentileInRange.ToString("0.#")));

                if (!string.IsNullOrWhiteSpace(trend.FormattedLocalAverage))
                {
                    items.Add(Loc.Format("History.Detail.Context.LocalAverage",
                        trend.FormattedLocalAverage, trend.NeighborCount));
                }
            }

            if (nearbyAlerts != null && nearbyAlerts.Count > 0)
            {
                // The count line reports every nearby alert, but only the first two are listed.
                // With five alerts, the count says 5 and two item lines follow.
                items.Add(Loc.Format("History.Detail.Context.NearbyAlerts", nearbyAlerts.Count));

                foreach (var alert in nearbyAlerts.Take(2))
                {
                    items.Add(Loc.Format("History.Detail.Context.AlertItem",
                        Loc.GetSeverity(alert.Severity, false),
                        alert.Timestamp.ToString("g"),
                        alert.Message));
                }
            }

            return items;
        }

        public IReadOnlyList<string> BuildSmartRecommendations(
            SensorOption sensor,
            SensorReading reading,
            ReadingTrendSnapshot trend,
            SensorThreshold threshold,
            bool storageWear)
        {
            var items = new List<string>();

            // A reading of normal severity yields no recommendations at all.
            if (sensor == null || reading == null || reading.Severity == SensorSeverity.Normal)
                return items;

            if (trend != null && trend.HasTrend)
            {
                // Direction is matched against the trend localization key strings. The rising
                // advice applies to temperature sensors, or to any sensor when storageWear is set.
                if (string.Equals(trend.DirectionKey, "History.Detail.Trend.Rising", StringComparison.Ordinal) &&
                    (string.Equals(sensor.SensorType, "Temperature", StringComparison.OrdinalIgnoreCase) || storageWear))
                {
                    items.Add(Loc.Get("History.Detail.Smart.RisingTemperatureOrWear"));
                }

                if (string.Equals(trend.DirectionKey, "History.Detail.Trend.Falling", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(sensor.SensorType, "Fan", StringComparison.OrdinalIgnoreCase) &&
                    reading.Severity != SensorSeverity.Normal)
                {
                    items.Add(Loc.Get("History.Detail.Smart.FallingFanSpeed"));
                }
            }

            if (trend != null && trend.IsRangeMaximum && reading.Severity != SensorSeverity.Normal)
                items.Add(Loc.Get("History.Detail.Smart.PeakInRange"));

            if (threshold != null && reading.Severity != SensorSeverity.Normal)
            {
                var marginKey = BuildThresholdMargin(sensor, reading, threshold);
                if (!string.IsNullOrWhiteSpace(marginKey))
                    items.Add(marginKey);
            }

            // Added only when the hardware type is storage and wear was reported.
            if (string.Equals(sensor.HardwareType, "Storage", StringComparison.OrdinalIgnoreCase) && storageWear)
                items.Add(Loc.Get("History.Detail.Smart.StorageWear"));

            // Matches "wmi" anywhere in the identifier, in any case.
            if (sensor.Identifier != null && sensor.Identifier.IndexOf("wmi", StringComparison.OrdinalIgnoreCase) >= 0)
                items.Add(Loc.Get("History.Detail.Smart.WmiSensor"));

            return items;
        }

        /// <summary>
        /// LowerIsWorse selects the "below" keys. Critical severity is measured against
        /// CriticalValue, and any other non-normal severity against WarningValue. Example: with
        /// warning 80 and critical 95, a critical value of 98 gives a margin of 3, "above critical
        /// by 3". For a lower-is-worse fan with warning 500, a reading of 420 gives -80, shown as
        /// 80.
        /// </summary>
        private static string BuildThresholdMargin(SensorOption sensor, SensorReading reading, SensorThreshold threshold)
        {
            var value = reading.Value;
            var unit = sensor.Unit ?? string.Empty;

            if (threshold.LowerIsWorse)
            {
                if (reading.Severity == SensorSeverity.Critical)
                {
                    var margin = value - threshold.CriticalValue;
                    return Loc.Format("History.Detail.Smart.BelowCriticalBy", FormatMargin(sensor.SensorType, unit, margin));
                }

                var warningMargin = value - threshold.WarningValue;
                return Loc.Format("History.Detail.Smart.BelowWarningBy", FormatMargin(sensor.SensorType, unit, warningMargin));
            }

            if (reading.Severity == SensorSeverity.Critical)
            {
                var margin = value - threshold.CriticalValue;
                return Loc.Format("History.Detail.Smart.AboveCriticalBy", FormatMargin(sensor.SensorType, unit, margin));
            }

            var upperWarningMargin = value - threshold.WarningValue;
            return Loc.Format("History.Detail.Smart.AboveWarningBy", FormatMargin(sensor.SensorType, unit, upperWarningMargin));
        }

        private static string FormatMargin(string sensorType, string unit, double margin)
        {
            // The sign is dropped because the key already says above or below. "0.##" keeps at
            // most two decimals.
            return SensorUnitHelper.Format(sensorType, unit, Math.Abs(margin), "0.##");
        }

        private static string ResolveDataSourceLine(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier))
                return Loc.Get("History.Detail.Context.Source.Unknown");

            // SNMP ids are "snmp://host/id/oid"; tested first so a host such as "gpu-nas" is not
            // taken for a GPU.
            if (identifier.StartsWith("snmp://", StringComparison.OrdinalIgnoreCase))
                return Loc.Get("History.Detail.Context.Source.Snmp");

            // Checks run in order and the first match wins. An identifier containing both
            // "/wmi-thermal/" and a CPU or GPU fragment is classed as WMI thermal.
            if (identifier.IndexOf("/wmi-thermal/", StringComparison.OrdinalIgnoreCase) >= 0)
                return Loc.Get("History.Detail.Context.Source.WmiThermal");

            if (identifier.IndexOf("/cpu-direct/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identifier.IndexOf("/direct-cpu/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identifier.IndexOf("/amdcpu/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identifier.IndexOf("/intelcpu/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identifier.IndexOf("/msr/", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Loc.Get("History.Detail.Context.Source.DirectCpu");
            }

            // "/gpu-" matches any path segment beginning with "gpu-".
            if (identifier.IndexOf("/direct-gpu/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identifier.IndexOf("/gpu-", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identifier.IndexOf("/nvml/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identifier.IndexOf("/adl/", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Loc.Get("History.Detail.Context.Source.Gpu");
            }

            // These WMI fragments are tested after the GPU ones, so an identifier that also
            // contains a GPU fragment is reported as GPU.
            if (identifier.IndexOf("/wmi-ext/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identifier.IndexOf("/wmi/thermal/", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Loc.Get("History.Detail.Context.Source.WmiThermal");
            }

            if (identifier.IndexOf("/smbus/", StringComparison.OrdinalIgnoreCase) >= 0)
                return Loc.Get("History.Detail.Context.Source.Smbus");

            // Any identifier matching none of the fragments above, such as "/hdd/0/temperature/0",
            // falls back to the engine source line.
            return Loc.Get("History.Detail.Context.Source.Engine");
        }
    }
}

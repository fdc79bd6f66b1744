/*
 * Builds the JSON text the local sensor API returns: current sensors, quicklook metrics, active
 * alerts, stored history, and one combined payload. Each public method turns its inputs into
 * dictionaries and lists through shared item builders, then serializes them with
 * JavaScriptSerializer. The builders accept null collections and skip null elements, so an empty
 * input gives an empty JSON array and not an error. Number and FormatValue are where NaN and
 * infinite values become null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using SensorPulse.Models;
using SensorPulse.ViewModels;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// The JSON bodies of the local sensor API. Numbers are raw stored values in the sensor's own
    /// unit (displayValue carries the formatted text); a missing or NaN value is null, times are
    /// ISO-8601.
    /// </summary>
    internal static class LocalSensorApiJsonBuilder
    {
        /// <summary>A polled sensor that has no tile yet.</summary>
        public sealed class LocalApiDeferredSensorEntry
        {
            public SensorInfo Info { get; set; }

            public LocalApiSensorReading Reading { get; set; }
        }

        public static string BuildSensorsJson(
            IEnumerable<SensorViewModel> sensors,
            IReadOnlyDictionary<string, LocalApiSensorReading> snapshot,
            IEnumerable<LocalApiDeferredSensorEntry> deferred)
        {
            var items = BuildSensorItems(sensors, snapshot);
            foreach (var entry in deferred ?? Enumerable.Empty<LocalApiDeferredSensorEntry>())
            {
                if (entry?.Info == null)
                    continue;

                var reading = entry.Reading;
                // A deferred entry without a reading object, or with HasReading false, gets a null
                // value. With no reading object its severity is Unknown.
                double? value = reading != null && reading.HasReading ? reading.Value : (double?)null;
                // Deferred sensors come after the tile sensors and have no min or max, so both are
                // written as null.
                items.Add(SensorItem(entry.Info, value, reading?.Severity ?? SensorSeverity.Unknown, null, null));
            }

            return Serialize(items);
        }

        public static string BuildQuicklookJson(QuicklookMetrics metrics)
        {
            // Null metrics are replaced by a new QuicklookMetrics, so the quicklook object keeps
            // all of its keys.
            return Serialize(QuicklookItem(metrics ?? new QuicklookMetrics()));
        }

        public static string BuildAlertsJson(IEnumerable<ActiveAlertViewModel> alerts)
        {
            return Serialize(BuildAlertItems(alerts));
        }

        /// <summary>Everything SensorPulse Hub polls in one payload.</summary>
        public static string BuildCompanionJson(
            string machineName,
            QuicklookMetrics quicklook,
            IEnumerable<ActiveAlertViewModel> alerts,
            IEnumerable<SensorViewModel> sensors,
            IReadOnlyDictionary<string, LocalApiSensorReading> snapshot)
        {
            // timestampUtc is the time of building. The alerts and sensors lists go through the
            // same builders as BuildAlertsJson and BuildSensorsJson, while deferred sensors are
            // not included here.
            return Serialize(new Dictionary<string, object>
            {
                ["machine"] = machineName ?? string.Empty,
                ["timestampUtc"] = Iso(DateTime.UtcNow),
                ["quicklook"] = QuicklookItem(quicklook ?? new QuicklookMetrics()),
                ["alerts"] = BuildAlertItems(alerts),
                ["sensors"] = BuildSensorItems(sensors, snapshot)
            });
        }

        public static string BuildHistoryJson(List<SensorReading> readings)
        {
            // Null readings are skipped. A reading with no stored display text is formatted from
            // its type, unit and value, and a NaN value gives null for both value and
            // displayValue.
            var items = (readings ?? new List<SensorReading>())
                .Where(r => r != null)
                .Select(r => new Dictionary<string, object>
                {
                    ["timestamp"] = Iso(r.Timestamp),
                    ["value"] = Number(r.Value),
                    ["displayValue"] = string.IsNullOrEmpty(r.DisplayValue) ? FormatValue(r.SensorType, r.Unit, r.Value) : r.DisplayValue,
                    ["severity"] = r.Severity.ToString()
                })
                .ToList();
            return Serialize(items);
        }

        /// <summary>
        /// Sensors with monitoring switched off are left out. A reading of the latest poll wins
        /// over the tile's value.
        /// </summary>
        private static List<Dictionary<string, object>> BuildSensorItems(
            IEnumerable<SensorViewModel> sensors,
            IReadOnlyDictionary<string, LocalApiSensorReading> snapshot)
        {
            var items = new List<Dictionary<string, object>>();
            foreach (var sensor in sensors ?? Enumerable.Empty<SensorViewModel>())
            {
                if (sensor?.Info == null || !sensor.IsMonitoringEnabled)
                    continue;

                // The tile value is used only when the tile has a reading; otherwise the value
                // starts as null.
                double? value = sensor.HasReading ? sensor.Value : (double?)null;
                var severity = sensor.Severity;
                // The snapshot is keyed by sensor identifier. A polled entry replaces value and
                // severity only when it has a reading itself, so a polled miss keeps the tile's
                // value.
                if (snapshot != null && sensor.Identifier != null &&
                    snapshot.TryGetValue(sensor.Identifier, out var polled) && polled != null && polled.HasReading)
                {
                    value = polled.Value;
                    severity = polled.Severity;
                }

                // double.MaxValue as Min and double.MinValue as Max are treated as "nothing
                // recorded yet" and written as null.
                items.Add(SensorItem(
                    sensor.Info,
                    value,
                    severity,
                    sensor.Min != double.MaxValue ? sensor.Min : (double?)null,
                    sensor.Max != double.MinValue ? sensor.Max : (double?)null));
            }

            return items;
        }

        private static Dictionary<string, object> SensorItem(SensorInfo info, double? value, SensorSeverity severity, double? min, double? max)
        {
            // NaN counts as no reading: value and displayValue become null and hasReading false.
            // An infinite value keeps hasReading true, but Number writes null for it.
            var hasReading = value.HasValue && !double.IsNaN(value.Value);
            return new Dictionary<string, object>
            {
                ["id"] = info.Identifier,
                ["name"] = info.Name,
                ["hardware"] = info.HardwareName,
                ["hardwareType"] = info.HardwareType,
                ["type"] = info.SensorType,
                ["unit"] = info.Unit,
                ["value"] = hasReading ? Number(value.Value) : null,
                ["displayValue"] = hasReading ? FormatValue(info.SensorType, info.Unit, value.Value) : null,
                ["hasReading"] = hasReading,
                ["severity"] = severity.ToString(),
                ["min"] = min.HasValue ? Number(min.Value) : null,
                ["max"] = max.HasValue ? Number(max.Value) : null,
                ["group"] = info.GroupKey
            };
        }

        private static Dictionary<string, object> QuicklookItem(QuicklookMetrics metrics)
        {
            // Each percent and temperature goes through Number, so a NaN metric appears as null;
            // activeAlertCount is written as the plain count.
            return new Dictionary<string, object>
            {
                ["cpuLoadPercent"] = Number(metrics.CpuLoadPercent),
                ["gpuLoadPercent"] = Number(metrics.GpuLoadPercent),
                ["memoryLoadPercent"] = Number(metrics.MemoryLoadPercent),
                ["cpuTempC"] = Number(metrics.CpuTempC),
                ["gpuTempC"] = Number(metrics.GpuTempC),
                ["activeAlertCount"] = metrics.ActiveAlertCount
            };
        }

        private static List<Dictionary<string, object>> BuildAlertItems(IEnumerable<ActiveAlertViewModel> alerts)
        {
            // Null alerts are skipped. Value goes through Number, and both times use the ISO form
            // of Iso.
            return (alerts ?? Enumerable.Empty<ActiveAlertViewModel>())
                .Where(a => a != null)
                .Select(a => new Dictionary<string, object>
                {
                    ["sensorId"] = a.SensorIdentifier,
                    ["sensorName"] = a.SensorName,
                    ["hardware"] = a.HardwareName,
                    ["value"] = Number(a.Value),
                    ["unit"] = a.Unit,
                    ["severity"] = a.Severity.ToString(),
                    ["message"] = a.Message,
                    ["timestamp"] = Iso(a.Timestamp),
                    ["firstSeen"] = Iso(a.FirstSeen),
                    ["occurrences"] = a.Occurrences
                })
                .ToList();
        }

        private static string FormatValue(string sensorType, string unit, double value)
        {
            // A NaN value gives null here instead of formatted text; every other value is
            // formatted by SensorUnitHelper for the sensor's type and unit.
            return double.IsNaN(value) ? null : SensorUnitHelper.Format(sensorType, unit, value);
        }

        private static object Number(double? value)
        {
            // JSON has no NaN or Infinity.
            return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) ? value.Value : (object)null;
        }

        private static string Iso(DateTime time)
        {
            // The "o" round-trip format keeps fractions of a second, and writes Z for UTC times
            // and the offset for local ones.
            return time.ToString("o", CultureInfo.InvariantCulture);
        }

        private static string Serialize(object value)
        {
            // MaxJsonLength is raised because JavaScriptSerializer throws once its output passes
            // the default limit, which long sensor or history lists could reach.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value);
        }
    }
}

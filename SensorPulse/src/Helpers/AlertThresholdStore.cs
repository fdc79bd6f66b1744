/*
 * Stores alert thresholds as one JSON setting and merges them over built-in defaults. GetDefaults
 * supplies one tier pair per sensor type. Load starts from those defaults and replaces any type
 * found in the stored JSON, matching type names case-insensitively. LoadInto pushes the merged
 * result into the alert service, and Save writes the full list back under the same key. Load falls
 * back to defaults when there is no database, the read throws, the setting is blank or the JSON
 * cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Persists user-configured sensor alert thresholds in the settings database.
    /// </summary>
    internal static class AlertThresholdStore
    {
        public const string SettingKey = "AlertThresholds.v1";

        /// <summary>
        /// Default warning/critical tiers for the automatic measured alert check.
        /// Wear warns at 90% percentage-used and goes critical at 100%.
        /// </summary>
        public static IReadOnlyList<SensorThreshold> GetDefaults()
        {
            // For lowerIsWorse types the warning value sits above the critical value: a fan warns
            // at 300 and goes critical at 100, and a level warns at 25 and goes critical at 10.
            return new List<SensorThreshold>
            {
                new SensorThreshold("Temperature", 80, 90),
                new SensorThreshold("Load", 92, 99),
                new SensorThreshold("Fan", 300, 100, lowerIsWorse: true),
                new SensorThreshold("Level", 25, 10, lowerIsWorse: true),
                new SensorThreshold("Humidity", 75, 85),
                new SensorThreshold("StorageWear", 90, 100)
            };
        }

        /// <summary>
        /// Pushes the effective thresholds (built-in defaults for Temperature, Load, Fan, Level,
        /// Humidity and StorageWear, replaced by any user-saved values from the database)
        /// into the alert service.
        /// </summary>
        public static void LoadInto(AlertService alerts, DatabaseService? database)
        {
            if (alerts == null)
            {
                return;
            }

            // A null database still yields the defaults here, so the alert service always receives
            // thresholds.
            foreach (var threshold in Load(database))
            {
                alerts.SetThreshold(threshold);
            }
        }

        /// <summary>
        /// Loads thresholds from the database, falling back to built-in defaults
        /// for any sensor type not explicitly configured.
        /// </summary>
        public static List<SensorThreshold> Load(DatabaseService? database)
        {
            // The case-insensitive key means a stored "temperature" entry replaces the default
            // "Temperature" entry rather than being added beside it.
            var defaults = GetDefaults().ToDictionary(t => t.SensorType, StringComparer.OrdinalIgnoreCase);
            if (database == null)
            {
                return defaults.Values.ToList();
            }

            string? json;
            try
            {
                json = database.GetSetting(SettingKey);
            }
            catch
            {
                return defaults.Values.ToList();
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return defaults.Values.ToList();
            }

            try
            {
                // JSON members missing from older or hand-edited data deserialize to 0 or false,
                // so absent hysteresis values become 0.
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
                var serializer = new DataContractJsonSerializer(typeof(ThresholdCollection));
                if (serializer.ReadObject(stream) is ThresholdCollection collection && collection.Items != null)
                {
                    foreach (var dto in collection.Items)
                    {
                        // Entries without a sensor type cannot be keyed and are skipped.
                        if (string.IsNullOrWhiteSpace(dto?.SensorType))
                        {
                            continue;
                        }

                        var threshold = new SensorThreshold(dto.SensorType, dto.WarningValue, dto.CriticalValue, dto.LowerIsWorse)
                        {
                            WarningHysteresis = dto.WarningHysteresis,
                            CriticalHysteresis = dto.CriticalHysteresis
                        };
                        // A careful value of 0 or below, including one missing from the JSON,
                        // leaves the value the SensorThreshold constructor sets.
                        if (dto.CarefulValue > 0)
                        {
                            threshold.CarefulValue = dto.CarefulValue;
                        }

                        // Stored entries replace the default as a whole. Types with no default are
                        // added, and a later duplicate type overwrites an earlier one.
                        defaults[dto.SensorType] = threshold;
                    }
                }
            }
            catch
            {
                // Defaults remain in effect when stored values are damaged.
            }

            return defaults.Values.ToList();
        }

        /// <summary>
        /// Saves all thresholds to the database.
        /// </summary>
        public static void Save(DatabaseService? database, IEnumerable<SensorThreshold> thresholds)
        {
            if (database == null)
            {
                return;
            }

            // Null or empty input saves an empty items array, which Load treats as all defaults.
            var collection = new ThresholdCollection();
            if (thresholds != null)
            {
                foreach (var threshold in thresholds)
                {
                    // Save writes exactly what it is given, replacing the whole stored setting, so
                    // callers must pass every threshold they want kept.
                    if (threshold == null || string.IsNullOrWhiteSpace(threshold.SensorType))
                    {
                        continue;
                    }

                    collection.Items.Add(new ThresholdDto
                    {
                        SensorType = threshold.SensorType,
                        WarningValue = threshold.WarningValue,
                        CriticalValue = threshold.CriticalValue,
                        CarefulValue = threshold.CarefulValue,
                        LowerIsWorse = threshold.LowerIsWorse,
                        WarningHysteresis = threshold.WarningHysteresis,
                        CriticalHysteresis = threshold.CriticalHysteresis
                    });
                }
            }

            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(ThresholdCollection));
                serializer.WriteObject(stream, collection);
                database.SetSetting(SettingKey, Encoding.UTF8.GetString(stream.ToArray()));
            }
        }

        /// <summary>
        /// The DataMember names form the stored JSON format; renaming them would make earlier saved
        /// settings unreadable, so Load would return defaults.
        /// </summary>
        [DataContract]
        private sealed class ThresholdCollection
        {
            [DataMember(Name = "items")]
            public List<ThresholdDto> Items { get; set; } = new List<ThresholdDto>();
        }

        [DataContract]
        private sealed class ThresholdDto
        {
            [DataMember(Name = "sensorType")]
            public string? SensorType { get; set; }

            [DataMember(Name = "warning")]
            public double WarningValue { get; set; }

            [DataMember(Name = "critical")]
            public double CriticalValue { get; set; }

            [DataMember(Name = "careful")]
            public double CarefulValue { get; set; }

            [DataMember(Name = "lowerIsWorse")]
            public bool LowerIsWorse { get; set; }

            [DataMember(Name = "warningHysteresis")]
            public double WarningHysteresis { get; set; }

            [DataMember(Name = "criticalHysteresis")]
            public double CriticalHysteresis { get; set; }
        }
    }
}

/*
 * Stores per-sensor threshold overrides as a JSON "items" array under one settings key and exposes
 * them as a dictionary keyed by sensor identifier. Load and Save convert between SensorThreshold
 * and a private DTO. SetOverride and RemoveOverride each do a full load, change one entry and save
 * the whole set back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    internal static class SensorThresholdOverrideStore
    {
        public const string SettingKey = "SensorThresholdOverrides.v1";

        /// <summary>
        /// Never throws on read or parse errors; both give an empty dictionary.
        /// </summary>
        public static Dictionary<string, SensorThreshold> Load(DatabaseService database)
        {
            return Load(database, false);
        }

        /// <summary>
        /// With throwOnReadError true, the exception filter lets a GetSetting failure propagate.
        /// Parse errors in the stored JSON are swallowed in both modes.
        /// </summary>
        private static Dictionary<string, SensorThreshold> Load(DatabaseService database, bool throwOnReadError)
        {
            var result = new Dictionary<string, SensorThreshold>(StringComparer.Ordinal);
            if (database == null)
                return result;

            string raw;
            try { raw = database.GetSetting(SettingKey, null); } catch when (!throwOnReadError) { return result; }
            if (string.IsNullOrWhiteSpace(raw))
                return result;

            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(raw)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(OverrideCollection));
                    var collection = (OverrideCollection)serializer.ReadObject(ms);
                    if (collection?.Items == null)
                        return result;

                    foreach (var item in collection.Items)
                    {
                        // Blank identifiers are skipped, and when an identifier repeats, the later
                        // entry replaces the earlier one.
                        if (item == null || string.IsNullOrWhiteSpace(item.SensorIdentifier))
                            continue;
                        // The loaded threshold carries the sensor identifier in its SensorType
                        // property.
                        result[item.SensorIdentifier] = new SensorThreshold
                        {
                            SensorType = item.SensorIdentifier,
                            WarningValue = item.WarningValue,
                            CriticalValue = item.CriticalValue,
                            LowerIsWorse = item.LowerIsWorse,
                            WarningHysteresis = item.WarningHysteresis,
                            CriticalHysteresis = item.CriticalHysteresis
                        };
                    }
                }
            }
            catch
            {
                // Corrupt blob -> empty custom thresholds.
            }

            return result;
        }

        /// <summary>
        /// Overwrites the whole stored set, dropping blank keys and null thresholds. Errors from
        /// the serializer or SetSetting are not caught.
        /// </summary>
        public static void Save(DatabaseService database, IEnumerable<KeyValuePair<string, SensorThreshold>> overrides)
        {
            if (database == null)
                return;

            var collection = new OverrideCollection();
            if (overrides != null)
            {
                foreach (var kv in overrides)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value == null)
                        continue;
                    collection.Items.Add(new OverrideDto
                    {
                        SensorIdentifier = kv.Key,
                        WarningValue = kv.Value.WarningValue,
                        CriticalValue = kv.Value.CriticalValue,
                        LowerIsWorse = kv.Value.LowerIsWorse,
                        WarningHysteresis = kv.Value.WarningHysteresis,
                        CriticalHysteresis = kv.Value.CriticalHysteresis
                    });
                }
            }

            using (var ms = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(OverrideCollection));
                serializer.WriteObject(ms, collection);
                var raw = Encoding.UTF8.GetString(ms.ToArray());
                database.SetSetting(SettingKey, raw);
            }
        }

        /// <summary>
        /// Uses the throwing load, so a failed read ends the call instead of saving a set that
        /// holds only this entry over the stored overrides. A corrupt blob still loads as empty and
        /// is then replaced by one holding just this entry. A null threshold removes the entry.
        /// sensorIdentifier must not be null, because Dictionary indexing and Remove reject a null
        /// key.
        /// </summary>
        public static void SetOverride(DatabaseService database, string sensorIdentifier, SensorThreshold threshold)
        {
            var current = Load(database, true);
            if (threshold == null)
                current.Remove(sensorIdentifier);
            else
                current[sensorIdentifier] = threshold;
            Save(database, current);
        }

        /// <summary>
        /// Uses the non-throwing load. If the read fails, the dictionary is empty, Remove returns
        /// false and nothing is written, so the stored overrides stay intact. Save runs only when
        /// an entry was actually removed.
        /// </summary>
        public static void RemoveOverride(DatabaseService database, string sensorIdentifier)
        {
            var current = Load(database);
            if (current.Remove(sensorIdentifier))
                Save(database, current);
        }

        [DataContract]
        private sealed class OverrideCollection
        {
            [DataMember(Name = "items")]
            public List<OverrideDto> Items { get; set; } = new List<OverrideDto>();
        }

        /// <summary>
        /// The stored field names are the DataMember names, such as "id" and "warning", so they,
        /// not the property names, define the format Load reads.
        /// </summary>
        [DataContract]
        private sealed class OverrideDto
        {
            [DataMember(Name = "id")]
            public string SensorIdentifier { get; set; }

            [DataMember(Name = "warning")]
            public double WarningValue { get; set; }

            [DataMember(Name = "critical")]
            public double CriticalValue { get; set; }

            [DataMember(Name = "lowerIsWorse")]
            public bool LowerIsWorse { get; set; }

            [DataMember(Name = "warningHysteresis")]
            public double WarningHysteresis { get; set; }

            [DataMember(Name = "criticalHysteresis")]
            public double CriticalHysteresis { get; set; }
        }
    }
}

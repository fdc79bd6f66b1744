/*
 * Loads and saves the muted sensor identifiers as a JSON object with an "items" array under one
 * settings key. Load returns an ordinal HashSet, so duplicates collapse and identifiers are
 * matched case-sensitively, while Save writes whatever sequence it is given, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    // Persists the set of muted sensor identifiers into the app's settings table, so mutes
    // survive across launches.
    internal static class MutedAlertsStore
    {
        /// <summary>
        /// Key of the stored blob; Load reads only the value saved under exactly this key.
        /// </summary>
        public const string SettingKey = "MutedAlertSensors.v1";

        /// <summary>
        /// A null database, a failing GetSetting or a blank value returns an empty set. A parse
        /// error part-way through keeps the identifiers already added.
        /// </summary>
        public static HashSet<string> Load(DatabaseService database)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            if (database == null)
                return result;

            string raw;
            try { raw = database.GetSetting(SettingKey, null); } catch { return result; }
            if (string.IsNullOrWhiteSpace(raw))
                return result;

            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(raw)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(IdentifierCollection));
                    var collection = (IdentifierCollection)serializer.ReadObject(ms);
                    if (collection?.Items == null)
                        return result;
                    foreach (var item in collection.Items)
                    {
                        // Null and empty entries are skipped, the same filter Save applies.
                        if (!string.IsNullOrEmpty(item))
                            result.Add(item);
                    }
                }
            }
            catch
            {
                // Corrupt or empty blob: drop back to no mutes instead of crashing on startup.
            }

            return result;
        }

        /// <summary>
        /// Overwrites the whole stored list. A null or empty sequence stores an empty items array,
        /// so the next Load returns no mutes. Errors from serialization or SetSetting are not
        /// caught.
        /// </summary>
        public static void Save(DatabaseService database, IEnumerable<string> identifiers)
        {
            if (database == null)
                return;

            var collection = new IdentifierCollection();
            if (identifiers != null)
            {
                foreach (var id in identifiers)
                {
                    if (!string.IsNullOrEmpty(id))
                        collection.Items.Add(id);
                }
            }

            using (var ms = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(IdentifierCollection));
                serializer.WriteObject(ms, collection);
                // DataContractJsonSerializer writes UTF-8, so decoding the bytes as UTF-8 gives
                // the JSON text stored in the table.
                var raw = Encoding.UTF8.GetString(ms.ToArray());
                database.SetSetting(SettingKey, raw);
            }
        }

        // Concrete DataContract rather than a string[] so DataContractJsonSerializer
        // emits and reads a real "items" array property.
        [DataContract]
        private sealed class IdentifierCollection
        {
            [DataMember(Name = "items")]
            public List<string> Items { get; set; } = new List<string>();
        }
    }
}

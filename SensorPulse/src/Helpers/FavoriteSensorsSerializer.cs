/*
 * Converts favorite sensor identifiers to and from a JSON object with one "items" array, stored
 * under SettingKey. Serialize and Deserialize share the private IdentifierCollection contract, so
 * a change to its member name affects both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Serializes the user's favorite sensor identifiers to and from JSON.
    /// </summary>
    internal static class FavoriteSensorsSerializer
    {
        public const string SettingKey = "FavoriteSensors";

        public static string Serialize(IEnumerable<string>? identifiers)
        {
            var collection = new IdentifierCollection();
            if (identifiers != null)
            {
                // Items are written as given, including duplicates and nulls; a null input gives
                // an empty items array.
                collection.Items.AddRange(identifiers);
            }

            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(IdentifierCollection));
                serializer.WriteObject(stream, collection);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static HashSet<string> Deserialize(string? json)
        {
            // An ordinal set makes lookups case-sensitive and collapses duplicate identifiers.
            var result = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(json))
            {
                return result;
            }

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var serializer = new DataContractJsonSerializer(typeof(IdentifierCollection));
                // Nothing catches errors here, so malformed JSON makes the exception reach the
                // caller, unlike blank input, which returns an empty set.
                if (serializer.ReadObject(stream) is IdentifierCollection collection && collection.Items != null)
                {
                    foreach (var id in collection.Items)
                    {
                        // Null and empty identifiers are dropped on read.
                        if (!string.IsNullOrEmpty(id))
                        {
                            result.Add(id);
                        }
                    }
                }
            }

            return result;
        }

        [DataContract]
        private sealed class IdentifierCollection
        {
            [DataMember(Name = "items")]
            public List<string> Items { get; set; } = new List<string>();
        }
    }
}

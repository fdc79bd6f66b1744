/*
 * Converts a set of sensor identifiers to and from a JSON object whose single "items" property
 * holds a string array. It uses DataContractJsonSerializer over UTF-8 bytes in memory. Serialize
 * wraps the identifiers in the private IdentifierCollection, and Deserialize reads that same shape
 * back into an ordinal, case-sensitive set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SensorPulse.Helpers
{
    internal static class DisabledSensorsSerializer
    {
        public static string Serialize(IEnumerable<string> identifiers)
        {
            var wrapper = new IdentifierCollection();
            // A null sequence still serializes, as an object with an empty items array.
            if (identifiers != null)
                wrapper.Items.AddRange(identifiers);

            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(IdentifierCollection));
                serializer.WriteObject(stream, wrapper);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static HashSet<string> Deserialize(string json)
        {
            // Ordinal comparison keeps identifiers that differ only in case as separate entries,
            // and duplicates in the JSON collapse to one.
            var result = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(json))
                return result;

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var serializer = new DataContractJsonSerializer(typeof(IdentifierCollection));
                var wrapper = (IdentifierCollection)serializer.ReadObject(stream);
                if (wrapper?.Items != null)
                {
                    foreach (var item in wrapper.Items)
                    {
                        // Null and empty entries are dropped, so JSON items of ["a", "", "a"] come
                        // back as a set holding only "a".
                        if (!string.IsNullOrEmpty(item))
                            result.Add(item);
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

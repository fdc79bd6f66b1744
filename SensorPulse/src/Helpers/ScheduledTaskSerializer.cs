using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using SensorPulse.Models;

namespace SensorPulse.Helpers
{
    /// <summary>JSON form of the scheduled task list, as kept in the settings table.</summary>
    internal static class ScheduledTaskSerializer
    {
        private static readonly DataContractJsonSerializer Serializer =
            new DataContractJsonSerializer(typeof(ScheduledTaskCollection));

        public static List<ScheduledTaskDefinition> Deserialize(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new List<ScheduledTaskDefinition>();

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var collection = (ScheduledTaskCollection)Serializer.ReadObject(stream);
                return collection?.Items?.Where(t => t != null).ToList() ?? new List<ScheduledTaskDefinition>();
            }
        }

        public static string Serialize(IEnumerable<ScheduledTaskDefinition> tasks)
        {
            var collection = new ScheduledTaskCollection
            {
                Items = tasks?.Where(t => t != null).ToList() ?? new List<ScheduledTaskDefinition>()
            };

            using (var stream = new MemoryStream())
            {
                Serializer.WriteObject(stream, collection);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}

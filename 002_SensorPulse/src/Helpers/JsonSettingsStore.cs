using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Reads and writes one settings row holding a data-contract object as JSON, for the small
    /// settings stores (keep-alive, CSV export, process overlay rule).
    /// </summary>
    internal static class JsonSettingsStore
    {
        /// <summary>Null when there is no database, no row, or the JSON cannot be read.</summary>
        public static T Read<T>(DatabaseService database, string key) where T : class
        {
            var raw = database?.GetSetting(key);
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            try
            {
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(raw));
                return new DataContractJsonSerializer(typeof(T)).ReadObject(stream) as T;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void Write<T>(DatabaseService database, string key, T value) where T : class
        {
            if (database == null || value == null)
                return;

            using var stream = new MemoryStream();
            new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
            database.SetSetting(key, Encoding.UTF8.GetString(stream.ToArray()));
        }
    }
}

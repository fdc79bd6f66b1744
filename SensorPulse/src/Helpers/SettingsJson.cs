using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// One DataContract object stored as JSON under a settings key, for the stores that keep a
    /// single blob.
    /// </summary>
    internal static class SettingsJson
    {
        /// <summary>
        /// Never throws: a null database, a read failure, an empty value or unparseable JSON all
        /// give null.
        /// </summary>
        public static T Read<T>(DatabaseService database, string key) where T : class
        {
            if (database == null)
                return null;

            try
            {
                var raw = database.GetSetting(key, null);
                if (string.IsNullOrWhiteSpace(raw))
                    return null;

                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(raw)))
                    return new DataContractJsonSerializer(typeof(T)).ReadObject(ms) as T;
            }
            catch
            {
                // Corrupt or unreadable settings count as none stored.
                return null;
            }
        }

        /// <summary>Serialization and database errors reach the caller, as in the other stores' Save.</summary>
        public static void Write<T>(DatabaseService database, string key, T value)
        {
            if (database == null)
                return;

            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, value);
                database.SetSetting(key, Encoding.UTF8.GetString(ms.ToArray()));
            }
        }
    }
}

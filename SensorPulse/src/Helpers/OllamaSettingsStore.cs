using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Settings of the optional local-AI analysis in the history detail (DB key Ollama.v1): on by
    /// default against a local Ollama; a blank model means the first model Ollama lists.
    /// </summary>
    internal static class OllamaSettingsStore
    {
        public const string SettingKey = "Ollama.v1";
        public const string DefaultEndpoint = "http://127.0.0.1:11434";

        /// <summary>Never throws; a missing database or unreadable JSON gives the defaults.</summary>
        public static Settings Load(DatabaseService? database)
        {
            var settings = new Settings();
            var dto = SettingsJson.Read<SettingsDto>(database, SettingKey);
            if (dto != null)
            {
                settings.Enabled = dto.Enabled;
                settings.Endpoint = string.IsNullOrWhiteSpace(dto.Endpoint) ? DefaultEndpoint : dto.Endpoint!.Trim();
                settings.Model = dto.Model?.Trim() ?? string.Empty;
            }

            return settings;
        }

        public static void Save(DatabaseService? database, Settings settings)
        {
            if (settings == null)
                return;

            SettingsJson.Write(database, SettingKey, new SettingsDto
            {
                Enabled = settings.Enabled,
                Endpoint = string.IsNullOrWhiteSpace(settings.Endpoint) ? DefaultEndpoint : settings.Endpoint.Trim(),
                Model = settings.Model?.Trim() ?? string.Empty,
            });
        }

        public sealed class Settings
        {
            public bool Enabled { get; set; } = true;
            public string Endpoint { get; set; } = DefaultEndpoint;
            public string Model { get; set; } = string.Empty;
        }

        [System.Runtime.Serialization.DataContract]
        private sealed class SettingsDto
        {
            [System.Runtime.Serialization.DataMember(Name = "enabled")]
            public bool Enabled { get; set; } = true;

            [System.Runtime.Serialization.DataMember(Name = "endpoint")]
            public string? Endpoint { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "model")]
            public string? Model { get; set; }
        }
    }
}

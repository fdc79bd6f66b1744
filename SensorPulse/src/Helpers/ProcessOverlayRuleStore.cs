using System.Runtime.Serialization;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// The process-triggered overlay rule: while a named process runs, switch the game overlay on
    /// and apply a monitoring profile (Gaming by default).
    /// </summary>
    internal static class ProcessOverlayRuleStore
    {
        public const string SettingKey = "ProcessOverlayRule.v1";
        public const string DefaultProfileId = "Gaming";

        public static Settings Load(DatabaseService database)
        {
            var dto = SettingsJson.Read<Settings>(database, SettingKey);
            if (dto == null)
                return new Settings();

            // A stored object without a profile reads as null; the default profile applies.
            if (string.IsNullOrWhiteSpace(dto.ProfileId))
                dto.ProfileId = DefaultProfileId;
            return dto;
        }

        public static void Save(DatabaseService database, Settings settings)
        {
            SettingsJson.Write(database, SettingKey, settings);
        }

        [DataContract]
        public sealed class Settings
        {
            [DataMember(Name = "enabled")]
            public bool Enabled { get; set; }

            [DataMember(Name = "processImageName")]
            public string ProcessImageName { get; set; } = string.Empty;

            [DataMember(Name = "enableOverlay")]
            public bool EnableOverlay { get; set; } = true;

            [DataMember(Name = "profileId")]
            public string ProfileId { get; set; } = DefaultProfileId;
        }
    }
}

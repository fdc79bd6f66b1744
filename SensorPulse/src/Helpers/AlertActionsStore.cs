using System;
using System.Runtime.Serialization;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Keeps what an alert does besides being listed (sound, profile switch on critical) as one
    /// JSON blob under a single settings key, read and written through DatabaseService.
    /// </summary>
    public static class AlertActionsStore
    {
        public const string SettingKey = "AlertActions.v1";

        /// <summary>
        /// Never throws: missing or damaged settings yield the defaults (no sound, no switch).
        /// </summary>
        public static Settings Load(DatabaseService database)
        {
            var settings = new Settings();
            var dto = SettingsJson.Read<AlertActionsDto>(database, SettingKey);
            if (dto == null)
                return settings;

            settings.PlaySoundOnWarning = dto.PlaySoundOnWarning;
            settings.PlaySoundOnCritical = dto.PlaySoundOnCritical;
            settings.SwitchProfileOnCritical = dto.SwitchProfileOnCritical;
            // Unknown profile names leave Quiet, the profile the settings checkbox names.
            if (!string.IsNullOrWhiteSpace(dto.CriticalProfile)
                && Enum.TryParse(dto.CriticalProfile, true, out MonitoringProfileId profile))
                settings.CriticalProfile = profile;
            return settings;
        }

        public static void Save(DatabaseService database, Settings settings)
        {
            settings ??= new Settings();
            SettingsJson.Write(database, SettingKey, new AlertActionsDto
            {
                PlaySoundOnWarning = settings.PlaySoundOnWarning,
                PlaySoundOnCritical = settings.PlaySoundOnCritical,
                SwitchProfileOnCritical = settings.SwitchProfileOnCritical,
                CriticalProfile = settings.CriticalProfile.ToString()
            });
        }

        /// <summary>
        /// Wire format; the DataMember names are the persisted JSON keys and must stay stable. The
        /// profile is stored by name.
        /// </summary>
        [DataContract]
        private sealed class AlertActionsDto
        {
            [DataMember(Name = "soundOnWarning")]
            public bool PlaySoundOnWarning { get; set; }

            [DataMember(Name = "soundOnCritical")]
            public bool PlaySoundOnCritical { get; set; }

            [DataMember(Name = "switchProfileOnCritical")]
            public bool SwitchProfileOnCritical { get; set; }

            [DataMember(Name = "criticalProfile")]
            public string CriticalProfile { get; set; }
        }

        public sealed class Settings
        {
            public bool PlaySoundOnWarning { get; set; }
            public bool PlaySoundOnCritical { get; set; }
            public bool SwitchProfileOnCritical { get; set; }
            public MonitoringProfileId CriticalProfile { get; set; } = MonitoringProfileId.Quiet;
        }
    }
}

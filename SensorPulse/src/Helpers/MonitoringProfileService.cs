using System;
using System.Collections.Generic;
using System.Linq;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Built-in monitoring profiles (Quiet, Gaming, Benchmark, Night) and the stored active
    /// profile. Custom stands for the user's own settings and has no definition.
    /// </summary>
    internal static class MonitoringProfileService
    {
        public const string ActiveProfileSettingKey = "MonitoringProfile.Active";

        public sealed class ProfileDefinition
        {
            public MonitoringProfileId Id { get; set; }
            public string NameKey { get; set; }
            public string DescriptionKey { get; set; }
            /// <summary>One of the refresh options (0, 3, 5, 10, 30, 60 or 300 seconds).</summary>
            public double RefreshSeconds { get; set; }
            public bool EngineOnlyMode { get; set; }
            public bool GameOverlayEnabled { get; set; }
            public bool SlowRefreshInBackground { get; set; }
            public FanCurvePreset FanPreset { get; set; }
            public bool EnableFanAuto { get; set; }
        }

        private static readonly IReadOnlyList<ProfileDefinition> BuiltInProfiles = new[]
        {
            // Slower refresh, silent fans, lower background load.
            Define(MonitoringProfileId.Quiet, 10, engineOnly: false, overlay: false, slowInBackground: true, FanCurvePreset.Silent),
            // Fast refresh, performance fans, overlay enabled.
            Define(MonitoringProfileId.Gaming, 3, engineOnly: false, overlay: true, slowInBackground: false, FanCurvePreset.Performance),
            // Maximum performance, engine-only, fast polling.
            Define(MonitoringProfileId.Benchmark, 3, engineOnly: true, overlay: false, slowInBackground: false, FanCurvePreset.Performance),
            // Very slow refresh, silent fans, engine-only.
            Define(MonitoringProfileId.Night, 60, engineOnly: true, overlay: false, slowInBackground: true, FanCurvePreset.Silent),
        };

        public static IReadOnlyList<ProfileDefinition> GetBuiltInProfiles() => BuiltInProfiles;

        /// <summary>Null for Custom, None and any id without a built-in definition.</summary>
        public static ProfileDefinition Find(MonitoringProfileId id) =>
            BuiltInProfiles.FirstOrDefault(profile => profile.Id == id);

        /// <summary>The stored profile by name, ignoring case; anything else is Custom.</summary>
        public static MonitoringProfileId LoadActiveProfile(DatabaseService database)
        {
            string stored = null;
            try
            {
                stored = database?.GetSetting(ActiveProfileSettingKey);
            }
            catch (Exception)
            {
            }

            return Enum.TryParse(stored, true, out MonitoringProfileId id) && Find(id) != null
                ? id
                : MonitoringProfileId.Custom;
        }

        public static void SaveActiveProfile(DatabaseService database, MonitoringProfileId id)
        {
            try
            {
                database?.SetSetting(ActiveProfileSettingKey, id.ToString());
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Active monitoring profile could not be saved: " + ex.Message, nameof(MonitoringProfileService));
            }
        }

        private static ProfileDefinition Define(MonitoringProfileId id, double refreshSeconds, bool engineOnly, bool overlay,
            bool slowInBackground, FanCurvePreset fanPreset) =>
            new ProfileDefinition
            {
                Id = id,
                NameKey = "Profile." + id + ".Name",
                DescriptionKey = "Profile." + id + ".Description",
                RefreshSeconds = refreshSeconds,
                EngineOnlyMode = engineOnly,
                GameOverlayEnabled = overlay,
                SlowRefreshInBackground = slowInBackground,
                FanPreset = fanPreset,
                EnableFanAuto = true,
            };
    }
}

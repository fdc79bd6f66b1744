/*
 * Reads and writes the export settings as JSON under SettingKey. Both directions pass the interval
 * through ClampInterval.
 */
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    internal static partial class MetricsCsvExportStore
    {
        public static Settings Load(DatabaseService database)
        {
            // A missing setting yields a fresh Settings with its defaults.
            var settings = SettingsJson.Read<Settings>(database, SettingKey) ?? new Settings();
            // The serializer skips initializers, so missing or out-of-range values are settled here.
            settings.IntervalMinutes = ClampInterval(settings.IntervalMinutes);
            if (string.IsNullOrWhiteSpace(settings.Path))
                settings.Path = DefaultPath;
            return settings;
        }

        public static void Save(DatabaseService database, Settings settings)
        {
            if (settings == null)
                return;
            // The interval is clamped before writing, so a 0 is stored as 5 and a 90 as 60.
            settings.IntervalMinutes = ClampInterval(settings.IntervalMinutes);
            SettingsJson.Write(database, SettingKey, settings);
        }
    }
}

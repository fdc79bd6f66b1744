using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    internal static partial class AktivhalterStore
    {
        public static Settings Load(DatabaseService database)
        {
            var settings = SettingsJson.Read<Settings>(database, SettingKey) ?? new Settings();
            settings.IntervalSeconds = ClampInterval(settings.IntervalSeconds);
            return settings;
        }

        public static void Save(DatabaseService database, Settings settings)
        {
            if (settings == null)
                return;
            settings.IntervalSeconds = ClampInterval(settings.IntervalSeconds);
            SettingsJson.Write(database, SettingKey, settings);
        }
    }
}

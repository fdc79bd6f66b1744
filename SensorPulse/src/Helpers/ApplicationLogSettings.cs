using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Owns the application's log-verbosity setting and its persistence in the
    /// application settings store.
    /// </summary>
    public static class ApplicationLogSettings
    {
        public const string VerbositySettingKey = "ApplicationLogVerbosity";

        /// <summary>
        /// Currently-selected verbosity.
        /// </summary>
        public static ApplicationLogger.Verbosity Current { get { return ApplicationLogger.CurrentVerbosity; } }

        /// <summary>
        /// Reads the persisted verbosity from the settings store and applies it.
        /// <para>
        /// Optional <paramref name="database"/>: if the caller already holds an open
        /// instance, this method will use it instead of opening a new one.
        /// If null the method opens, reads, and disposes its own instance.
        /// </para>
        /// </summary>
        public static void LoadFromDatabase(DatabaseService database = null)
        {
            try
            {
                if (database != null)
                {
                    // A caller-supplied instance is not disposed here; the caller keeps ownership.
                    ApplicationLogger.SetVerbosity(Parse(database.GetSetting(VerbositySettingKey)));
                    return;
                }

                using (var ownTx = new DatabaseService())
                {
                    ApplicationLogger.SetVerbosity(Parse(ownTx.GetSetting(VerbositySettingKey)));
                }
            }
            catch
            {
                // Any failure while opening or reading the store leaves logging at the most
                // detailed level.
                ApplicationLogger.SetVerbosity(ApplicationLogger.Verbosity.Verbose);
            }
        }

        /// <summary>
        /// Applies the new verbosity immediately and persists it so it survives restarts.
        /// <para>
        /// Optional <paramref name="database"/>: pass an existing instance to avoid
        /// opening a second connection. If null, one is opened and disposed.
        /// </para>
        /// </summary>
        public static void Save(ApplicationLogger.Verbosity verbosity, DatabaseService database = null)
        {
            // Applied before persisting so the in-memory level changes even when the write below
            // fails.
            ApplicationLogger.SetVerbosity(verbosity);
            // Stored as the enum's integer text, the form Parse reads back.
            var numeric = ((int)verbosity).ToString();
            try
            {
                if (database != null)
                {
                    database.SetSetting(VerbositySettingKey, numeric);
                    return;
                }

                using (var ownTx = new DatabaseService())
                {
                    ownTx.SetSetting(VerbositySettingKey, numeric);
                }
            }
            catch
            {
                // If the database isn't available the verbosity is still applied in memory.
            }
        }

        public static bool IncludesDebug { get { return ApplicationLogger.IncludesDebug; } }
        public static bool IncludesTrace { get { return ApplicationLogger.IncludesTrace; } }

        private static ApplicationLogger.Verbosity Parse(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return ApplicationLogger.Verbosity.Verbose;
            int n;
            // Only 0 to 2 are accepted; any other number or non-numeric text falls back to
            // Verbose, the most detailed level.
            if (int.TryParse(value, out n) && n >= 0 && n <= 2) return (ApplicationLogger.Verbosity)n;
            return ApplicationLogger.Verbosity.Verbose;
        }
    }
}

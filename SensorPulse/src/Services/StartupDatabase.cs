using SensorPulse.Helpers;

namespace SensorPulse.Services
{
    /// <summary>
    /// The database steps of the program's start. The licence stays in force in every mode: a start
    /// never opens a remote database without a licence. Normally the licence guard switches a saved
    /// remote provider to local SQLite; in screenshot mode the guard leaves the saved provider
    /// untouched and the run uses local SQLite all the same.
    /// </summary>
    public static class StartupDatabase
    {
        /// <summary>
        /// Readies the database and loads the log level from it. Returns the message to show when
        /// the guard switched a saved remote provider to local SQLite, else null.
        /// </summary>
        public static string Prepare()
        {
            AppPaths.EnsureDataFolder();
            string forcedLocalMessage = null;
            if (ScreenshotMode.IsActive)
                DatabaseProviderLicenseGuard.EnsureSqliteDatabaseReady(DatabaseProviderConfigStore.Load());
            else if (!DatabaseProviderLicenseGuard.EnforceLocalSqliteIfRequired(out _, out forcedLocalMessage))
                DatabaseService.EnsureReadyAtStartup();

            // The log level is read from the database the program saves it to.
            using (var database = DatabaseService.CreateFromConfig())
                ApplicationLogSettings.LoadFromDatabase(database);
            return forcedLocalMessage;
        }
    }
}

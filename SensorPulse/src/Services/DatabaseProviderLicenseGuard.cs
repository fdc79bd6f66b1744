/*
 * Makes the active database local SQLite whenever remote databases are not licensed, and creates
 * or opens that SQLite file so it is usable. When a remote provider is saved without a license, a
 * SQLite copy of the config is rewritten to disk after the database is ready, and a localized
 * message and a log warning are produced. EnsureSqliteDatabaseReady can also be called on its own
 * and changes the config passed to it.
 */
using System;
using System.IO;
using SensorPulse.Helpers;

namespace SensorPulse.Services
{
    /// <summary>
    /// Ensures remote providers are only active with an active Premium license.
    /// </summary>
    public static class DatabaseProviderLicenseGuard
    {
        /// <summary>
        /// If a remote provider is configured but remote DB is not licensed, switch to a local SQLite file.
        /// </summary>
        public static bool EnforceLocalSqliteIfRequired(out string sqlitePath, out string statusMessage)
        {
            // Both out values stay null on the early-return path, so callers must handle null.
            sqlitePath = null;
            statusMessage = null;

            // Screenshot mode and a remote-database license both skip the check and leave the
            // saved config unread.
            if (ScreenshotMode.IsActive || LicenseCapabilities.CanUseRemoteDatabase)
            {
                return false;
            }

            DatabaseProviderConfig saved = DatabaseProviderConfigStore.Load();
            if (saved == null || saved.Provider == DatabaseProviderKind.Sqlite)
            {
                // Even when SQLite is already selected, the file is prepared and its path is
                // returned, but false still reports that nothing was switched.
                sqlitePath = EnsureSqliteDatabaseReady(saved ?? new DatabaseProviderConfig());
                return false;
            }

            // Premium license expired or unlicensed: force local SQLite only.
            DatabaseProviderConfig sqlite = saved.Clone();
            sqlite.Provider = DatabaseProviderKind.Sqlite;
            sqlitePath = EnsureSqliteDatabaseReady(sqlite);
            // The save happens after the database is ready, so if initialization throws the remote
            // config on disk is left unchanged.
            DatabaseProviderConfigStore.Save(sqlite);

            statusMessage = Loc.Format("Main.Settings.Database.ForcedLocal.Message", sqlitePath);
            ApplicationLogger.LogWarning(
                "Remote database disabled without Premium; switched to SQLite: " + sqlitePath,
                "DatabaseProviderLicenseGuard");
            return true;
        }

        public static string EnsureSqliteDatabaseReady(DatabaseProviderConfig config)
        {
            if (config == null)
            {
                config = new DatabaseProviderConfig();
            }

            // This sets Provider on the caller's object, not on a copy.
            config.Provider = DatabaseProviderKind.Sqlite;
            string path = DatabaseConnectionFactory.ResolveSqlitePath(config);
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Both branches run Initialize. Only the existing-file branch logs a warning before
            // rethrowing, while a failure on a new file propagates without logging.
            if (!File.Exists(path))
            {
                using (DatabaseService db = new DatabaseService(config))
                {
                    db.Initialize();
                }
            }
            else
            {
                try
                {
                    using (DatabaseService db = new DatabaseService(config))
                    {
                        db.Initialize();
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogWarning("SQLite verify failed for " + path + ": " + ex.Message, "DatabaseProviderLicenseGuard");
                    throw;
                }
            }

            return path;
        }
    }
}

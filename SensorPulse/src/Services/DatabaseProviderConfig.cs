/*
 * Holds the chosen database backend with its connection fields and persists them as a JSON file in
 * the app data folder. DatabaseProviderConfigStore.Load turns a missing, empty or unreadable file
 * into a default SQLite config and never throws. Save overwrites the file and lets I/O errors
 * reach the caller. The config class adds a display label, a copy, and a check of whether two
 * configs reach the same physical database, which fills empty fields with defaults before
 * comparing.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using SensorPulse.Helpers;

namespace SensorPulse.Services
{
    /// <summary>
    /// Selected database backend. Local SQLite remains the default for all editions.
    /// Remote engines require a Premium license (license-gated in the UI).
    /// </summary>
    public enum DatabaseProviderKind
    {
        /// <summary>
        /// The numeric values are what the serializer stores in the JSON file, so changing them
        /// would reinterpret configs that are already saved.
        /// </summary>
        Sqlite = 0,
        SqlServer = 1,
        Oracle = 2
    }

    /// <summary>
    /// Persisted provider configuration (not stored inside per-install sensordata.db).
    /// </summary>
    public sealed class DatabaseProviderConfig
    {
        public DatabaseProviderKind Provider { get; set; } = DatabaseProviderKind.Sqlite;

        /// <summary>SQLite file path; empty uses AppPaths default database.</summary>
        public string SqlitePath { get; set; } = string.Empty;

        public string SqlServerHost { get; set; } = "localhost";
        public string SqlServerInstance { get; set; } = string.Empty;
        public int SqlServerPort { get; set; } = 1433;
        public string SqlServerDatabase { get; set; } = "SensorPulse";
        public bool SqlServerIntegratedSecurity { get; set; } = true;
        public string SqlServerUser { get; set; } = string.Empty;
        public string SqlServerPassword { get; set; } = string.Empty;
        public bool SqlServerEncrypt { get; set; } = true;
        public bool SqlServerTrustServerCertificate { get; set; } = true;

        public string OracleDataSource { get; set; } = "localhost/XEPDB1";
        public string OracleUser { get; set; } = string.Empty;
        public string OraclePassword { get; set; } = string.Empty;

        /// <summary>
        /// Every property is a string, int, bool or enum, so the member-wise copy can be changed
        /// without touching the source object.
        /// </summary>
        public DatabaseProviderConfig Clone()
        {
            return (DatabaseProviderConfig)MemberwiseClone();
        }

        /// <summary>
        /// Builds a one-line label from the active provider's fields only. An empty SQLite path
        /// shows the literal file name instead of the resolved default path.
        /// </summary>
        public string Describe()
        {
            switch (Provider)
            {
                case DatabaseProviderKind.SqlServer:
                    {
                        string server = string.IsNullOrWhiteSpace(SqlServerInstance)
                            ? SqlServerHost
                            : SqlServerHost + "\\" + SqlServerInstance;
                        return "SQL Server · " + server + " · " + SqlServerDatabase;
                    }
                case DatabaseProviderKind.Oracle:
                    return "Oracle · " + OracleDataSource + " · " + OracleUser;
                default:
                    return "SQLite · " + (string.IsNullOrWhiteSpace(SqlitePath) ? "sensordata.db" : SqlitePath);
            }
        }

        /// <summary>
        /// Compares only the fields that locate a database, trimmed and case-insensitive.
        /// Credentials, integrated security and encryption flags are not compared, so configs that
        /// differ only there count as the same target.
        /// </summary>
        public bool TargetsSameDatabase(DatabaseProviderConfig other)
        {
            if (other == null || Provider != other.Provider)
            {
                return false;
            }

            switch (Provider)
            {
                case DatabaseProviderKind.SqlServer:
                    // A port of zero or below counts as 1433, so ports 0 and 1433 match. A blank
                    // database name counts as SensorPulse.
                    return string.Equals(Norm(SqlServerHost), Norm(other.SqlServerHost), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(Norm(SqlServerInstance), Norm(other.SqlServerInstance), StringComparison.OrdinalIgnoreCase)
                        && (SqlServerPort <= 0 ? 1433 : SqlServerPort) == (other.SqlServerPort <= 0 ? 1433 : other.SqlServerPort)
                        && string.Equals(string.IsNullOrWhiteSpace(SqlServerDatabase) ? "SensorPulse" : Norm(SqlServerDatabase),
                            string.IsNullOrWhiteSpace(other.SqlServerDatabase) ? "SensorPulse" : Norm(other.SqlServerDatabase), StringComparison.OrdinalIgnoreCase);

                case DatabaseProviderKind.Oracle:
                    return string.Equals(
                            string.IsNullOrWhiteSpace(OracleDataSource) ? "localhost/XEPDB1" : Norm(OracleDataSource),
                            string.IsNullOrWhiteSpace(other.OracleDataSource) ? "localhost/XEPDB1" : Norm(other.OracleDataSource),
                            StringComparison.OrdinalIgnoreCase)
                        && string.Equals(Norm(OracleUser), Norm(other.OracleUser), StringComparison.OrdinalIgnoreCase);

                default:
                    // Both paths are resolved to full paths first, so a relative path and its
                    // absolute form compare equal.
                    return string.Equals(NormalizeSqlitePath(SqlitePath), NormalizeSqlitePath(other.SqlitePath), StringComparison.OrdinalIgnoreCase);
            }
        }

        private static string Norm(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// A blank path resolves to the app's default database location.
        /// </summary>
        private static string NormalizeSqlitePath(string path)
        {
            string resolved = string.IsNullOrWhiteSpace(path)
                ? AppPaths.ResolveDatabasePath(null)
                : path.Trim();
            try
            {
                return Path.GetFullPath(resolved);
            }
            catch
            {
                return resolved;
            }
        }
    }

    public static class DatabaseProviderConfigStore
    {
        private const string FileName = "database-provider.json";

        public static string ConfigPath
        {
            get { return Path.Combine(AppPaths.DataFolder, FileName); }
        }

        /// <summary>
        /// Any failure inside the try, including creating the data folder or invalid JSON, yields a
        /// fresh default config instead of an exception.
        /// </summary>
        public static DatabaseProviderConfig Load()
        {
            try
            {
                AppPaths.EnsureDataFolder();
                string path = ConfigPath;
                if (!File.Exists(path))
                {
                    return new DatabaseProviderConfig();
                }

                string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new DatabaseProviderConfig();
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Keys absent from the JSON keep the property initializers' defaults, and a null
                // result from the serializer also falls back to defaults.
                return serializer.Deserialize<DatabaseProviderConfig>(json) ?? new DatabaseProviderConfig();
            }
            catch
            {
                return new DatabaseProviderConfig();
            }
        }

        /// <summary>
        /// Rejects null before any I/O. Passwords are written into the JSON along with the other
        /// properties.
        /// </summary>
        public static void Save(DatabaseProviderConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            AppPaths.EnsureDataFolder();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string json = serializer.Serialize(config);
            File.WriteAllText(ConfigPath, json, System.Text.Encoding.UTF8);
        }
    }
}

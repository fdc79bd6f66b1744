/*
 * Stores and reads sensor readings, alerts, benchmark results, installed apps and settings, either
 * in a local SQLite file or, when the provider config names another provider, through an
 * AdoSensorDatabase that many public methods hand their work to as soon as _ado is set. For
 * SQLite, three kinds of connection exist side by side. One shared connection is opened lazily for
 * settings and schema setup. One cached poll-write connection, guarded by _pollWriteSync, takes
 * batched reading inserts. Every other query, clear, schema edit or SQL Admin command opens and
 * disposes its own connection. Readings are split across per-hardware tables picked by
 * HardwareReadingTables.ResolveTable. Initialize brings the schema current before the tables are
 * used. SQL Admin commands are validated, row-capped and cancellable through the connection
 * recorded in _activeAdminConnection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services
{
    /// <summary>
    /// Holds at most two long-lived SQLite connections (_connection and _pollWriteConnection),
    /// which Dispose closes; each connection taken from OpenAdminConnection belongs to the method
    /// that opened it and is disposed there by a using block.
    /// </summary>
    public class DatabaseService : IDisposable, ISqlAdminDatabase
    {
        /// <summary>
        /// For SQLite this string names the file and turns on WAL journaling; every SQLite
        /// connection opened by this instance, shared, poll-write or admin, is built from it.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Shared connection created on first use by OpenConnection and kept until Dispose;
        /// settings reads and writes, DeleteAllSettings, FlushWalCheckpoint and Initialize all run
        /// on it, and no lock guards it.
        /// </summary>
        private SQLiteConnection _connection;
        /// <summary>
        /// Connection of the SQL Admin command now running, or null; ExecuteAdminSql sets and
        /// clears it and CancelAdminSql reads it, both only while holding _adminSqlSync.
        /// </summary>
        private SQLiteConnection _activeAdminConnection;
        /// <summary>
        /// Cached connection reused by every SaveReadings call; it is created, used and disposed
        /// only while _pollWriteSync is held.
        /// </summary>
        private SQLiteConnection _pollWriteConnection;
        /// <summary>
        /// Lock object that lets CancelAdminSql and ExecuteAdminSql exchange _activeAdminConnection
        /// without one seeing a half-updated value.
        /// </summary>
        private readonly object _adminSqlSync = new object();
        /// <summary>
        /// Lock object that serializes SaveReadings and Dispose around _pollWriteConnection, so a
        /// batch insert and the disposal of that connection never overlap.
        /// </summary>
        private readonly object _pollWriteSync = new object();
        /// <summary>
        /// The configuration this instance was built from (the Clone result, or a default config
        /// when null was passed); BackupDatabase hands it to the transfer service as the source of
        /// a remote backup.
        /// </summary>
        private readonly DatabaseProviderConfig _providerConfig;
        /// <summary>
        /// Non-null exactly when the provider is not SQLite; the null check on it at the top of
        /// many methods chooses between delegation and the local SQLite code.
        /// </summary>
        private readonly AdoSensorDatabase _ado;
        /// <summary>
        /// Row cap for SQL Admin results: PrepareAdminQuerySql appends LIMIT 3001 so that one extra
        /// row shows the result was cut, and QueryRecentSensorReadingsAdmin clamps its own limit to
        /// this value.
        /// </summary>
        private const int MaxAdminQueryRows = 3000;
        /// <summary>
        /// Finds the keyword LIMIT as a whole word in any case, so "select * from t limit 5"
        /// matches while a word such as LIMITED does not, because of the \b boundaries.
        /// </summary>
        private static readonly Regex AdminSqlLimitRegex = new Regex(
            @"\bLIMIT\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a leading TRUNCATE with an optional TABLE; for "  truncate table alerts" the
        /// whole prefix up to "alerts" is the match that PrepareAdminQuerySql replaces with "DELETE
        /// FROM ".
        /// </summary>
        private static readonly Regex AdminSqlTruncateRegex = new Regex(
            @"^\s*TRUNCATE\s+(?:TABLE\s+)?",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// File path for SQLite; for another provider, the text returned by the config's Describe
        /// method.
        /// </summary>
        public string DatabasePath { get; }
        /// <summary>
        /// Falls back to Sqlite whenever no remote database object exists.
        /// </summary>
        public DatabaseProviderKind ProviderKind => _ado?.Provider ?? DatabaseProviderKind.Sqlite;
        public bool IsRemoteProvider => _ado != null;
        /// <summary>
        /// Settings key whose value holds the whole scheduled-task list as one serialized string;
        /// SaveScheduledTasks overwrites it each time.
        /// </summary>
        private const string ScheduledTasksSettingKey = "ScheduledTasks.v1";

        /// <summary>
        /// 0 until the first SQLite call to EnsureReadyAtStartup switches it to 1 through
        /// Interlocked.CompareExchange; it is an int because that call works on int fields.
        /// </summary>
        private static int _startupSchemaReady;

        /// <summary>
        /// Opens the local SQLite database once per process and applies any pending schema migration,
        /// so readers (Main window, settings, history views) never open concurrent migration-capable connections.
        /// </summary>
        public static void EnsureReadyAtStartup(string databasePath = null)
        {
            // A remote provider is initialized straight from the saved config and the method
            // returns without resolving or creating any local path.
            var config = DatabaseProviderConfigStore.Load();
            if (config.Provider != DatabaseProviderKind.Sqlite)
            {
                using (var db = new DatabaseService(config))
                    db.Initialize();
                return;
            }

            // A non-blank argument takes precedence over the saved SqlitePath; AppPaths then
            // resolves whichever one was chosen.
            databasePath = AppPaths.ResolveDatabasePath(
                string.IsNullOrWhiteSpace(databasePath) ? config.SqlitePath : databasePath);
            // The folder is created before any connection opens, since SQLite creates a missing
            // database file but not missing directories.
            var directory = Path.GetDirectoryName(databasePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // CompareExchange returns the previous value, so only the first caller sees 0 (and
            // stores 1); every later caller sees 1.
            var runMigrations = Interlocked.CompareExchange(ref _startupSchemaReady, 1, 0) == 0;
            if (runMigrations)
            {
                // The using block disposes the instance right after Initialize, closing its shared
                // connection before startup continues.
                using (var db = new DatabaseService(databasePath))
                    db.Initialize();
                return;
            }

            using (var db = new DatabaseService(databasePath))
                db.Initialize();
        }

        /// <summary>
        /// The saved provider, but never a remote database without a licence (screenshot mode leaves
        /// a saved remote provider in the file): then the local SQLite database is opened.
        /// </summary>
        public static DatabaseService CreateFromConfig()
        {
            // A remote provider is used only when licensing allows it; otherwise the saved
            // SqlitePath is opened, so a config still naming a remote provider falls back to the
            // local file.
            var config = DatabaseProviderConfigStore.Load();
            return config.Provider == DatabaseProviderKind.Sqlite || SensorPulse.Helpers.LicenseCapabilities.CanUseRemoteDatabase
                ? new DatabaseService(config)
                : new DatabaseService(config.SqlitePath);
        }

        /// <summary>
        /// Wraps the path in a SQLite config; a null or blank path becomes an empty SqlitePath that
        /// DatabaseConnectionFactory.ResolveSqlitePath then resolves.
        /// </summary>
        public DatabaseService(string databasePath = null)
            : this(CreateSqliteConfig(databasePath))
        {
        }

        public DatabaseService(DatabaseProviderConfig providerConfig)
        {
            // A null config yields a default DatabaseProviderConfig, and the Provider value of the
            // result then picks one of the two setups below.
            _providerConfig = providerConfig?.Clone() ?? new DatabaseProviderConfig();

            if (_providerConfig.Provider == DatabaseProviderKind.Sqlite)
            {
                // The resolved path feeds both DatabasePath and the connection string, and its
                // folder is created here so the first Open can create the file.
                var path = DatabaseConnectionFactory.ResolveSqlitePath(_providerConfig);
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                DatabasePath = path;
                // Journal Mode=WAL lets readers on the admin connections keep reading while the
                // poll-write connection is writing.
                _connectionString = "Data Source=" + path + ";Version=3;Journal Mode=WAL;";
                _ado = null;
                return;
            }

            // For a remote provider only _ado does the work; OpenConnection refuses to run, and
            // the connection string is kept only so the field is always set.
            _ado = new AdoSensorDatabase(_providerConfig);
            DatabasePath = _providerConfig.Describe();
            _connectionString = DatabaseConnectionFactory.BuildConnectionString(_providerConfig);
        }

        /// <summary>
        /// Blank paths become empty and others are trimmed, so " C:\data\x.db " and "C:\data\x.db"
        /// resolve to the same file.
        /// </summary>
        private static DatabaseProviderConfig CreateSqliteConfig(string databasePath) =>
            new DatabaseProviderConfig
            {
                Provider = DatabaseProviderKind.Sqlite,
                SqlitePath = string.IsNullOrWhiteSpace(databasePath) ? string.Empty : databasePath.Trim()
            };

        /// <summary>
        /// Returns the shared connection and opens it on the first call. Unlike admin connections
        /// it sets no busy_timeout; cache_size=-64000 asks for about 64000 KiB of page cache, since
        /// SQLite reads a negative value as KiB.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            if (_ado != null)
                throw new InvalidOperationException("SQLite connection is not available for SQL Server/Oracle providers.");

            if (_connection != null)
                return _connection;

            _connection = new SQLiteConnection(_connectionString);
            _connection.Open();
            using (var pragma = new SQLiteCommand("PRAGMA synchronous=NORMAL; PRAGMA temp_store=MEMORY; PRAGMA cache_size=-64000;", _connection))
                pragma.ExecuteNonQuery();
            return _connection;
        }

        /// <summary>
        /// A remote instance disposes only _ado. For SQLite, the poll-write connection is disposed
        /// under its lock so this cannot run while a SaveReadings batch is mid-transaction; then
        /// the shared connection is closed, with errors from Close and Dispose swallowed so
        /// disposal itself never throws.
        /// </summary>
        public void Dispose()
        {
            if (_ado != null)
            {
                _ado.Dispose();
                return;
            }

            lock (_pollWriteSync)
                DisposePollWriteConnection();

            // Nothing was opened on the shared connection yet, so there is nothing left to
            // release.
            if (_connection == null)
                return;

            try
            {
                _connection.Close();
            }
            catch
            {
            }

            try
            {
                _connection.Dispose();
            }
            catch
            {
            }

            // Clearing the field lets a later OpenConnection on this instance open a fresh
            // connection instead of returning a disposed one.
            _connection = null;
        }

        public void Initialize()
        {
            if (_ado != null)
            {
                _ado.Initialize();
                return;
            }

            var connection = OpenConnection();
            DatabaseSchemaMigrator.EnsureCurrentSchema(connection);
            EnsureQueryPlannerStats(connection, runFullAnalyze: false);
        }

        /// <summary>Startup: run PRAGMA optimize. Admin: run full ANALYZE after bulk deletes.</summary>
        private static void EnsureQueryPlannerStats(SQLiteConnection connection, bool runFullAnalyze)
        {
            using (var command = new SQLiteCommand(runFullAnalyze ? BuildAnalyzeSql() : "PRAGMA optimize;", connection))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// Passing a null hardware type leaves table selection to the identifier alone inside
        /// HardwareReadingTables.ResolveTable.
        /// </summary>
        public List<SensorReading> GetRecentReadings(string sensorIdentifier, int limit)
            => GetRecentReadings(sensorIdentifier, null, limit);

        /// <summary>
        /// Opens a fresh admin connection for each call and returns at most limit readings ordered
        /// oldest to newest; the readings come back with HardwareType left null.
        /// </summary>
        public List<SensorReading> GetRecentReadings(string sensorIdentifier, string hardwareType, int limit)
        {
            if (_ado != null)
                return _ado.GetRecentReadings(sensorIdentifier, hardwareType, limit);

            using (var connection = OpenAdminConnection())
                return GetRecentReadings(connection, sensorIdentifier, hardwareType, limit);
        }

        /// <summary>
        /// Returns one list per distinct sensor identifier, compared ordinally; null keys and blank
        /// identifiers are skipped and a null sequence gives an empty dictionary. Each list holds
        /// the newest limit readings, oldest first, and every reading gets a HardwareType filled
        /// in.
        /// </summary>
        public Dictionary<string, List<SensorReading>> GetRecentReadingsForSensors(IEnumerable<SensorReading> sensorKeys, int limit)
        {
            if (_ado != null)
            {
                var result = new Dictionary<string, List<SensorReading>>(StringComparer.Ordinal);
                if (sensorKeys == null)
                    return result;

                foreach (var key in sensorKeys)
                {
                    if (key == null || string.IsNullOrWhiteSpace(key.SensorIdentifier))
                        continue;
                    // On the remote path the first key for an identifier wins; later keys with the
                    // same identifier are ignored even if their HardwareType differs.
                    if (result.ContainsKey(key.SensorIdentifier))
                        continue;

                    var rows = _ado.GetRecentReadings(key.SensorIdentifier, key.HardwareType, limit);
                    foreach (var row in rows)
                        row.HardwareType = key.HardwareType ?? HardwareReadingTables.GetHardwareTypeForTable(
                            HardwareReadingTables.ResolveTable(key.HardwareType, key.SensorIdentifier));
                    result[key.SensorIdentifier] = rows;
                }

                return result;
            }

            // The SQLite path groups identifiers by table so each table needs one query, however
            // many of its sensors were requested.
            var grouped = new Dictionary<string, List<SensorReading>>(StringComparer.Ordinal);
            if (sensorKeys == null)
                return grouped;

            var sensorsByTable = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var hardwareByIdentifier = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var key in sensorKeys)
            {
                if (key == null || string.IsNullOrWhiteSpace(key.SensorIdentifier))
                    continue;

                var table = HardwareReadingTables.ResolveTable(key.HardwareType, key.SensorIdentifier);
                if (!sensorsByTable.TryGetValue(table, out var identifiers))
                {
                    identifiers = new List<string>();
                    sensorsByTable[table] = identifiers;
                }

                // An identifier repeated within one table is queried once.
                if (!identifiers.Contains(key.SensorIdentifier))
                    identifiers.Add(key.SensorIdentifier);

                // For an identifier given several times, the last non-blank HardwareType is kept.
                if (!string.IsNullOrWhiteSpace(key.HardwareType))
                    hardwareByIdentifier[key.SensorIdentifier] = key.HardwareType;
            }

            using (var connection = OpenAdminConnection())
            {
                foreach (var entry in sensorsByTable)
                {
                    var table = entry.Key;
                    var identifiers = entry.Value;
                    // With a single sensor in a table, that sensor's own HardwareType is used when
                    // one was supplied; with two or more sensors in one table, every reading gets
                    // the type that belongs to the table.
                    var tableHardwareType = identifiers.Count == 1 &&
                        hardwareByIdentifier.TryGetValue(identifiers[0], out var single)
                        ? single
                        : HardwareReadingTables.GetHardwareTypeForTable(table);

                    // LoadRecentReadingsForTable is an iterator, so its query runs only while this
                    // loop enumerates it, which happens inside the using block while the
                    // connection is still open.
                    foreach (var row in LoadRecentReadingsForTable(connection, table, identifiers, limit))
                    {
                        if (string.IsNullOrEmpty(row.Key))
                            continue;
                        foreach (var reading in row.Value)
                            reading.HardwareType = tableHardwareType;
                        // If the same identifier landed in two tables because its keys carried
                        // different hardware types, the table enumerated later replaces the
                        // earlier list.
                        grouped[row.Key] = row.Value;
                    }
                }
            }

            return grouped;
        }

        /// <summary>
        /// Deferred iterator: nothing runs until enumeration, and the connection must stay open
        /// until enumeration ends. An empty identifier list yields nothing, one identifier uses the
        /// single-sensor query, and two or more share one windowed query.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, List<SensorReading>>> LoadRecentReadingsForTable(
            SQLiteConnection connection,
            string table,
            IReadOnlyList<string> sensorIdentifiers,
            int limit)
        {
            if (sensorIdentifiers == null || sensorIdentifiers.Count == 0)
                yield break;

            if (sensorIdentifiers.Count == 1)
            {
                // The single-sensor query resolves its own table from the identifier, with a null
                // hardware type, rather than using the table argument.
                var identifier = sensorIdentifiers[0];
                yield return new KeyValuePair<string, List<SensorReading>>(
                    identifier,
                    GetRecentReadings(connection, identifier, null, limit));
                yield break;
            }

            // Batch queries ordered by (SensorIdentifier, Timestamp DESC).
            // Each key already appears newest-first; no cross-key re-sorting required.
            var sql = new StringBuilder(
                "SELECT ").Append(ReadingSelectColumns)
                .Append(" FROM (SELECT ").Append(ReadingSelectColumns)
                .Append(", ROW_NUMBER() OVER (PARTITION BY SensorIdentifier ORDER BY Timestamp DESC) AS _rn FROM ")
                .Append(SqlSafe.RequireTable(table))
                .Append(" WHERE InstallationId = @iid AND SensorIdentifier IN (");

            // Builds one placeholder per identifier (@id0, @id1 and so on), so the identifiers
            // reach SQL only as bound parameters.
            for (int i = 0; i < sensorIdentifiers.Count; i++)
            {
                if (i > 0) sql.Append(", ");
                sql.Append("@id").Append(i);
            }

            // ROW_NUMBER numbers each sensor's rows newest-first and _rn <= @limit keeps the
            // newest limit rows; the outer ORDER BY then returns them oldest-first within each
            // sensor. With limit 3 and rows at t1..t5, t5, t4 and t3 get numbers 1 to 3 and come
            // back as t3, t4, t5.
            sql.Append(")) WHERE _rn <= @limit ORDER BY SensorIdentifier, Timestamp ASC;");

            // Pre-allocate lists per key with a small initial capacity.
            var ordered = new Dictionary<string, List<SensorReading>>(
                sensorIdentifiers.Count, StringComparer.Ordinal);
            // Every requested identifier gets a list up front, so sensors without rows still
            // appear in the output with an empty list; capacity is limit, capped at 64.
            foreach (var id in sensorIdentifiers)
                ordered[id] = new List<SensorReading>(Math.Min(limit, 64));

            using (var command = new SQLiteCommand(sql.ToString(), connection))
            {
                // Only rows of the current installation are read; the limit is applied per sensor
                // by the window filter, not to the whole result.
                command.Parameters.AddWithValue("@iid", InstallationIdentity.Id);
                for (int i = 0; i < sensorIdentifiers.Count; i++)
                    command.Parameters.AddWithValue("@id" + i, sensorIdentifiers[i]);
                command.Parameters.AddWithValue("@limit", limit);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var reading = ReadSensorRow(reader);
                        // Rows whose identifier is not an ordinal match for a requested key are
                        // dropped.
                        if (ordered.TryGetValue(reading.SensorIdentifier, out var list))
                            list.Add(reading);
                    }
                }
            }

            // Already sorted by the SQL ORDER BY; just yield in stored order.
            foreach (var pair in ordered)
                yield return pair;
        }

        /// <summary>
        /// Takes the newest limit rows with ORDER BY DESC LIMIT and reverses them in memory, so the
        /// list runs oldest to newest. With limit 2 and rows at 10:00, 10:01 and 10:02, the query
        /// returns 10:02 and 10:01 and the list becomes 10:01, 10:02. HardwareType is left null for
        /// callers to set.
        /// </summary>
        private static List<SensorReading> GetRecentReadings(
            SQLiteConnection connection,
            string sensorIdentifier,
            string hardwareType,
            int limit)
        {
            // The initial capacity is limit but never more than 64, so a huge limit does not
            // pre-allocate a huge list.
            var list = new List<SensorReading>(Math.Min(limit, 64));
            var table = HardwareReadingTables.ResolveTable(hardwareType, sensorIdentifier);
            using (var command = new SQLiteCommand(
                "SELECT Id, SensorIdentifier, SensorName, TileTitle, HardwareName, SensorType, Unit, Value, DisplayValue, Severity, Timestamp " +
                "FROM " + SqlSafe.RequireTable(table) +
                " WHERE SensorIdentifier = @id AND InstallationId = @iid ORDER BY Timestamp DESC LIMIT @limit;", connection))
            {
                command.Parameters.AddWithValue("@id", sensorIdentifier);
                command.Parameters.AddWithValue("@iid", InstallationIdentity.Id);
                command.Parameters.AddWithValue("@limit", limit);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        list.Add(ReadSensorRow(reader));
                }
            }

            // Turns the newest-first query order into chronological order for display.
            list.Reverse();
            return list;
        }

        /// <summary>
        /// A null sequence is ignored and a remote provider stores the batch itself. For SQLite,
        /// readings are grouped by target table, with null readings and those lacking an identifier
        /// dropped; when nothing remains, the method returns before taking the lock or opening the
        /// poll-write connection.
        /// </summary>
        public void SaveReadings(IEnumerable<SensorReading> readings)
        {
            if (readings == null)
                return;

            if (_ado != null)
            {
                _ado.SaveReadings(readings);
                return;
            }

            var byTable = new Dictionary<string, List<SensorReading>>(StringComparer.Ordinal);
            foreach (var reading in readings)
            {
                if (reading == null || string.IsNullOrEmpty(reading.SensorIdentifier))
                    continue;

                var table = HardwareReadingTables.ResolveTable(reading.HardwareType, reading.SensorIdentifier);
                if (!byTable.TryGetValue(table, out var list))
                {
                    list = new List<SensorReading>();
                    byTable[table] = list;
                }

                list.Add(reading);
            }

            if (byTable.Count == 0)
                return;

            // The cached connection supports one transaction at a time, so concurrent SaveReadings
            // calls, and Dispose, wait here.
            lock (_pollWriteSync)
            {
                var connection = GetPollWriteConnection();
                // One transaction spans all tables. If any insert throws, Commit is never reached
                // and disposing the transaction rolls the whole batch back, so no table keeps a
                // partial batch.
                using (var transaction = connection.BeginTransaction())
                {
                    // Collects each table's command so the finally block can dispose all of them,
                    // including those made before a failure.
                    var commandsByTable = new Dictionary<string, SQLiteCommand>(StringComparer.Ordinal);
                    try
                    {
                        foreach (var tableGroup in byTable)
                        {
                            // One prepared INSERT per table; its parameters are declared once and
                            // only their values change per reading.
                            var command = new SQLiteCommand(
                                "INSERT INTO " + SqlSafe.RequireTable(tableGroup.Key) +
                                " (InstallationId, SensorIdentifier, SensorName, TileTitle, HardwareName, SensorType, Unit, Value, DisplayValue, Severity, Timestamp) " +
                                "VALUES (@iid, @id, @name, @title, @hw, @type, @unit, @val, @display, @sev, @ts);",
                                connection)
                            {
                                Transaction = transaction
                            };
                            command.Parameters.Add("@iid", DbType.String);
                            command.Parameters.Add("@id", DbType.String);
                            command.Parameters.Add("@name", DbType.String);
                            command.Parameters.Add("@title", DbType.String);
                            command.Parameters.Add("@hw", DbType.String);
                            command.Parameters.Add("@type", DbType.String);
                            command.Parameters.Add("@unit", DbType.String);
                            command.Parameters.Add("@val", DbType.Double);
                            command.Parameters.Add("@display", DbType.String);
                            command.Parameters.Add("@sev", DbType.Int32);
                            command.Parameters.Add("@ts", DbType.String);
                            command.Prepare();
                            commandsByTable[tableGroup.Key] = command;

                            foreach (var reading in tableGroup.Value)
                            {
                                // When any of the display value, tile title or unit is blank,
                                // SensorDisplayHelper receives the reading together with its name,
                                // hardware type (from the table if the reading has none), sensor
                                // type, unit and value before the row is written.
                                if (string.IsNullOrWhiteSpace(reading.DisplayValue) ||
                                    string.IsNullOrWhiteSpace(reading.TileTitle) ||
                                    string.IsNullOrWhiteSpace(reading.Unit))
                                {
                                    SensorDisplayHelper.ApplyDisplayFields(
                                        reading,
                                        reading.SensorName,
                                        reading.HardwareType ?? HardwareReadingTables.GetHardwareTypeForTable(tableGroup.Key),
                                        reading.SensorType,
                                        reading.Unit,
                                        reading.Value);
                                }

                                // The installation id is set for every row, tagging each stored
                                // reading with the current installation.
                                command.Parameters["@iid"].Value = InstallationIdentity.Id;
                                command.Parameters["@id"].Value = reading.SensorIdentifier;
                                command.Parameters["@name"].Value = reading.SensorName ?? string.Empty;
                                // A missing tile title falls back to the sensor name, then to an
                                // empty string, so the column never receives null.
                                command.Parameters["@title"].Value = reading.TileTitle ?? reading.SensorName ?? string.Empty;
                                command.Parameters["@hw"].Value = reading.HardwareName ?? string.Empty;
                                command.Parameters["@type"].Value = reading.SensorType ?? string.Empty;
                                command.Parameters["@unit"].Value = reading.Unit ?? string.Empty;
                                command.Parameters["@val"].Value = reading.Value;
                                command.Parameters["@display"].Value = reading.DisplayValue ?? string.Empty;
                                command.Parameters["@sev"].Value = (int)reading.Severity;
                                // Timestamps are stored as formatted text; the range queries in
                                // this class compare that text with >= and <=, so they rely on
                                // DatabaseTimestampHelper.Format producing strings that sort in
                                // time order.
                                command.Parameters["@ts"].Value = DatabaseTimestampHelper.Format(reading.Timestamp);
                                command.ExecuteNonQuery();
                            }
                        }

                        transaction.Commit();
                    }
                    finally
                    {
                        foreach (var command in commandsByTable.Values)
                            command.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Null alerts are ignored; a single alert goes through the batch path.
        /// </summary>
        public void SaveAlert(AlertEntry alert)
        {
            if (alert == null)
                return;

            SaveAlerts(new[] { alert });
        }

        /// <summary>
        /// A null sequence is ignored and a remote provider stores the batch itself. For SQLite
        /// every alert is inserted on one fresh connection inside one transaction, so a failure
        /// stores none of them; null entries are skipped.
        /// </summary>
        public void SaveAlerts(IEnumerable<AlertEntry> alerts)
        {
            if (alerts == null)
                return;

            if (_ado != null)
            {
                _ado.SaveAlerts(alerts);
                return;
            }

            using (var connection = OpenAdminConnection())
            {
                using (var transaction = connection.BeginTransaction())
                {
                    using (var command = new SQLiteCommand(
                        "INSERT INTO alerts (InstallationId, SensorIdentifier, SensorName, HardwareName, Value, Unit, Severity, Message, Timestamp) " +
                        "VALUES (@iid, @id, @name, @hw, @val, @unit, @sev, @msg, @ts);", connection))
                    {
                        command.Transaction = transaction;
                        // Parameters are created once and keep their references, so each loop pass
                        // only assigns new values.
                        var paramId = command.Parameters.Add("@iid", DbType.String);
                        var paramSensor = command.Parameters.Add("@id", DbType.String);
                        var paramName = command.Parameters.Add("@name", DbType.String);
                        var paramHardware = command.Parameters.Add("@hw", DbType.String);
                        var paramValue = command.Parameters.Add("@val", DbType.Double);
                        var paramUnit = command.Parameters.Add("@unit", DbType.String);
                        var paramSeverity = command.Parameters.Add("@sev", DbType.Int32);
                        var paramMessage = command.Parameters.Add("@msg", DbType.String);
                        var paramTimestamp = command.Parameters.Add("@ts", DbType.String);

                        foreach (var alert in alerts)
                        {
                            if (alert == null)
                                continue;

                            paramId.Value = InstallationIdentity.Id;
                            paramSensor.Value = alert.SensorIdentifier;
                            paramName.Value = alert.SensorName ?? string.Empty;
                            paramHardware.Value = alert.HardwareName ?? string.Empty;
                            paramValue.Value = alert.Value;
                            paramUnit.Value = alert.Unit ?? string.Empty;
                            paramSeverity.Value = (int)alert.Severity;
                            paramMessage.Value = alert.Message ?? string.Empty;
                            paramTimestamp.Value = DatabaseTimestampHelper.Format(alert.Timestamp);
                            command.ExecuteNonQuery();
                        }
                    }

                    // Commit runs after the command is disposed but still inside the transaction's
                    // using block; an exception before it leaves the batch uncommitted.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// A day count of 0 means no date filter: only the row limit bounds the result.
        /// </summary>
        public List<AlertEntry> GetRecentAlerts(int limit = 100)
            => GetRecentAlerts(0, limit);

        /// <summary>
        /// Newest alerts first. Remote: days of 0 or less become 3650. SQLite: days above 0 add a
        /// start bound at local midnight days ago, so days 7 queried at any hour keeps everything
        /// since midnight seven days earlier; the limit is raised to at least 1.
        /// </summary>
        public List<AlertEntry> GetRecentAlerts(int days, int limit)
        {
            if (_ado != null)
                return _ado.GetRecentAlerts(days > 0 ? days : 3650, limit);

            var list = new List<AlertEntry>();
            var sql = "SELECT Id, SensorIdentifier, SensorName, HardwareName, Value, Unit, Severity, Message, Timestamp " +
                      "FROM alerts WHERE InstallationId = @iid";
            // The date condition and its parameter are added together, so the SQL text and the
            // parameter list always agree.
            if (days > 0)
                sql += " AND Timestamp >= @since";
            sql += " ORDER BY Timestamp DESC LIMIT @limit;";

            using (var connection = OpenAdminConnection())
            using (var command = new SQLiteCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@iid", InstallationIdentity.Id);
                if (days > 0)
                    command.Parameters.AddWithValue("@since", DatabaseTimestampHelper.Format(DateTime.Now.Date.AddDays(-days)));
                command.Parameters.AddWithValue("@limit", Math.Max(1, limit));
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        list.Add(ReadAlertRow(reader));
                }
            }

            return list;
        }

        /// <summary>
        /// Returns up to limit alerts for one sensor whose timestamps lie within window on either
        /// side of center, both bounds inclusive, newest first. With center 12:00 and a 5-minute
        /// window the range is 11:55 to 12:05. A blank identifier returns an empty list without
        /// opening a connection.
        /// </summary>
        public List<AlertEntry> GetAlertsForSensorNear(string sensorIdentifier, DateTime center, TimeSpan window, int limit = 5)
        {
            var list = new List<AlertEntry>();
            if (string.IsNullOrWhiteSpace(sensorIdentifier))
                return list;

            var since = center - window;
            var until = center + window;

            using (var connection = OpenAdminConnection())
            using (var command = new SQLiteCommand(
                "SELECT Id, SensorIdentifier, SensorName, HardwareName, Value, Unit, Severity, Message, Timestamp " +
                "FROM alerts WHERE SensorIdentifier = @id AND Timestamp >= @since AND Timestamp <= @until " +
                "ORDER BY Timestamp DESC LIMIT @limit;", connection))
            {
                command.Parameters.AddWithValue("@id", sensorIdentifier);
                command.Parameters.AddWithValue("@since", DatabaseTimestampHelper.Format(since));
                command.Parameters.AddWithValue("@until", DatabaseTimestampHelper.Format(until));
                command.Parameters.AddWithValue("@limit", limit);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        list.Add(ReadAlertRow(reader));
                }
            }

            return list;
        }

        /// <summary>
        /// A run is stored only when points or metric is positive; points 0 with metric 12.5 is
        /// saved, while points 0 with metric 0 is dropped. The test type is stored as its enum name
        /// and a null profile as an empty string.
        /// </summary>
        public void InsertBenchmarkRun(PerformanceTestType testType, int durationSeconds, double metric, int points, DateTime timestamp,
            double peakTempC = 0, double secondaryMetric = 0, double peakCpuTempC = 0, double peakGpuLoad = 0, string profile = null)
        {
            if (points <= 0 && metric <= 0)
                return;

            using (var connection = OpenAdminConnection())
            using (var command = new SQLiteCommand(
                "INSERT INTO benchmark_runs (TestType, DurationSeconds, Metric, Points, Timestamp, PeakTempC, SecondaryMetric, PeakCpuTempC, PeakGpuLoad, Profile) " +
                "VALUES (@type, @duration, @metric, @points, @ts, @peak, @secondary, @peakCpu, @peakGpuLoad, @profile);", connection))
            {
                command.Parameters.AddWithValue("@type", testType.ToString());
                command.Parameters.AddWithValue("@duration", durationSeconds);
                command.Parameters.AddWithValue("@metric", metric);
                command.Parameters.AddWithValue("@points", points);
                command.Parameters.AddWithValue("@ts", DatabaseTimestampHelper.Format(timestamp));
                command.Parameters.AddWithValue("@peak", peakTempC);
                command.Parameters.AddWithValue("@secondary", secondaryMetric);
                command.Parameters.AddWithValue("@peakCpu", peakCpuTempC);
                command.Parameters.AddWithValue("@peakGpuLoad", peakGpuLoad);
                command.Parameters.AddWithValue("@profile", profile ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns up to limit runs, newest first; a limit of 0 or less returns an empty list
        /// without a query. IFNULL turns NULL in the later columns into 0 or an empty string, so
        /// the typed getters below do not fail on rows that lack those values.
        /// </summary>
        public List<BenchmarkRunEntry> GetRecentBenchmarkRuns(int limit = 50)
        {
            var list = new List<BenchmarkRunEntry>();
            if (limit <= 0)
                return list;

            using (var connection = OpenAdminConnection())
            using (var command = new SQLiteCommand(
                "SELECT Id, TestType, DurationSeconds, Metric, Points, Timestamp, IFNULL(PeakTempC, 0), IFNULL(SecondaryMetric, 0), IFNULL(PeakCpuTempC, 0), IFNULL(PeakGpuLoad, 0), IFNULL(Profile, '') " +
                "FROM benchmark_runs ORDER BY Timestamp DESC LIMIT @limit;", connection))
            {
                command.Parameters.AddWithValue("@limit", limit);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(new BenchmarkRunEntry
                        {
                            Id = reader.GetInt64(0),
                            TestType = reader.GetString(1),
                            DurationSeconds = reader.GetInt32(2),
                            Metric = reader.GetDouble(3),
                            Points = reader.GetInt32(4),
                            Timestamp = DatabaseTimestampHelper.Parse(reader.GetString(5)),
                            PeakTempC = reader.FieldCount > 6 ? reader.GetDouble(6) : 0,
                            SecondaryMetric = reader.FieldCount > 7 ? reader.GetDouble(7) : 0,
                            PeakCpuTempC = reader.FieldCount > 8 ? reader.GetDouble(8) : 0,
                            PeakGpuLoad = reader.FieldCount > 9 ? reader.GetDouble(9) : 0,
                            Profile = reader.FieldCount > 10 ? reader.GetString(10) : string.Empty
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Deletes every benchmark run in the table, with no installation filter.
        /// </summary>
        public void ClearBenchmarkRuns()
        {
            using (var connection = OpenAdminConnection())
            using (var command = new SQLiteCommand("DELETE FROM benchmark_runs;", connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A null entry throws; null hardware names are stored as empty strings so those columns
        /// never receive null.
        /// </summary>
        public void InsertBenchmarkScoreSnapshot(BenchmarkScoreSnapshotEntry entry)
        {
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));

            using (var connection = OpenAdminConnection())
            using (var command = new SQLiteCommand(
                "INSERT INTO benchmark_score_snapshots (Timestamp, CpuScore, MemoryScore, DiskScore, NetworkScore, GpuScore, TotalScore, CpuHardware, MemoryHardware, DiskHardware, NetworkHardware, GpuHardware) " +
                "VALUES (@ts, @cpu, @mem, @disk, @net, @gpu, @total, @cpuHw, @memHw, @diskHw, @netHw, @gpuHw);", connection))
            {
                command.Parameters.AddWithValue("@ts", DatabaseTimestampHelper.Format(entry.Timestamp));
                command.Parameters.AddWithValue("@cpu", entry.CpuScore);
                command.Parameters.AddWithValue("@mem", entry.MemoryScore);
                command.Parameters.AddWithValue("@disk", entry.DiskScore);
                command.Parameters.AddWithValue("@net", entry.NetworkScore);
                command.Parameters.AddWithValue("@gpu", entry.GpuScore);
                command.Parameters.AddWithValue("@total", entry.TotalScore);
                command.Parameters.AddWithValue("@cpuHw", entry.CpuHardware ?? string.Empty);
                command.Parameters.AddWithValue("@memHw", entry.MemoryHardware ?? string.Empty);
                command.Parameters.AddWithValue("@diskHw", entry.DiskHardware ?? string.Empty);
                command.Parameters.AddWithValue("@netHw", entry.NetworkHardware ?? string.Empty);
                command.Parameters.AddWithValue("@gpuHw", entry.GpuHardware ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Newest snapshots first, up to limit; a limit of 0 or less returns an empty list. IFNULL
        /// keeps the hardware-name columns readable with GetString.
        /// </summary>
        public List<BenchmarkScoreSnapshotEntry> GetRecentBenchmarkScoreSnapshots(int limit = 50)
        {
            var list = new List<BenchmarkScoreSnapshotEntry>();
            if (limit <= 0)
                return list;

            using (var connection = OpenAdminConnection())
            using (var command = new SQLiteCommand(
                "SELECT Id, Timestamp, CpuScore, MemoryScore, DiskScore, NetworkScore, GpuScore, TotalScore, IFNULL(CpuHardware, ''), IFNULL(MemoryHardware, ''), IFNULL(DiskHardware, ''), IFNULL(NetworkHardware, ''), IFNULL(GpuHardware, '') " +
                "FROM benchmark_score_snapshots ORDER BY Timestamp DESC LIMIT @limit;", connection))
            {
                command.Parameters.AddWithValue("@limit", limit);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(new BenchmarkScoreSnapshotEntry
                        {
                            Id = reader.GetInt64(0),
                            Timestamp = DatabaseTimestampHelper.Parse(reader.GetString(1)),
                            CpuScore = reader.GetInt32(2),
                            MemoryScore = reader.GetInt32(3),
                            DiskScore = reader.GetInt32(4),
                            NetworkScore = reader.GetInt32(5),
                            GpuScore = reader.GetInt32(6),
                            TotalScore = reader.GetInt32(7),
                            CpuHardware = reader.GetString(8),
                            MemoryHardware = reader.GetString(9),
                            DiskHardware = reader.GetString(10),
                            NetworkHardware = reader.GetString(11),
                            GpuHardware = reader.GetString(12)
                        });
                    }
                }
            }

            return list;
        }

        public void ClearBenchmarkScoreSnapshots()
        {
            using (var connection = OpenAdminConnection())
            using (var command = new SQLiteCommand("DELETE FROM benchmark_score_snapshots;", connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// ExecuteScalar returns null when the query yields no row, so any single row makes this
        /// true.
        /// </summary>
        public bool HasAnyBenchmarkScoreSnapshots()
        {
            using (var connection = OpenAdminConnection())
            using (var command = new SQLiteCommand("SELECT 1 FROM benchmark_score_snapshots LIMIT 1;", connection))
                return command.ExecuteScalar() != null;
        }

        /// <summary>
        /// All readings tables are emptied in one transaction, so either every table is cleared or
        /// none is; table names come from HardwareReadingTables.All rather than from user input.
        /// </summary>
        public void ClearAllSensorReadings()
        {
            using (var connection = OpenAdminConnection())
            using (var transaction = connection.BeginTransaction())
            {
                foreach (var table in HardwareReadingTables.All)
                {
                    using (var command = new SQLiteCommand($"DELETE FROM {table};", connection))
                    {
                        command.Transaction = transaction;
                        command.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }
        /// <summary>
        /// The table is checked first so a database without installed_apps is left alone instead of
        /// throwing.
        /// </summary>
        public void ClearInstalledApps()
        {
            using (var connection = OpenAdminConnection())
            {
                if (!TableExists(connection, "installed_apps"))
                    return;

                using (var command = new SQLiteCommand("DELETE FROM installed_apps;", connection))
                    command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs on the shared connection and removes every setting for every installation.
        /// </summary>
        public void DeleteAllSettings()
        {
            var connection = OpenConnection();
            using (var command = new SQLiteCommand("DELETE FROM settings;", connection))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// Each step uses its own connection and transaction, so a failure partway leaves the
        /// earlier steps done. Afterwards the TRUNCATE checkpoint moves the WAL back into the main
        /// file and truncates it, and a full ANALYZE refreshes planner statistics for the now-empty
        /// tables.
        /// </summary>
        public void ClearAllUserData()
        {
            ClearAllSensorReadings();
            ClearAllAlerts();
            ClearBenchmarkRuns();
            ClearBenchmarkScoreSnapshots();
            ClearInstalledApps();
            DeleteAllSettings();

            using (var connection = OpenAdminConnection())
            {
                using (var command = new SQLiteCommand("PRAGMA wal_checkpoint(TRUNCATE);", connection))
                    command.ExecuteNonQuery();

                EnsureQueryPlannerStats(connection, runFullAnalyze: true);
            }
        }

        /// <summary>
        /// Clears every alert and the full-text index in one transaction; because SQLite DDL is
        /// transactional, a failure also rolls back the trigger drop, leaving the original trigger
        /// in place.
        /// </summary>
        public void ClearAllAlerts()
        {
            using (var connection = OpenAdminConnection())
            using (var transaction = connection.BeginTransaction())
            {
                // The FTS engine decides both the cleanup statement used below and which
                // delete-trigger definition is rebuilt afterwards.
                var hasFts = TableExists(connection, "alerts_fts");
                var fts4 = hasFts && SqliteFtsHelper.DetectAlertFtsEngine(connection) == AlertFtsEngine.Fts4;
                if (hasFts)
                {
                    // Drop the delete trigger so DELETE FROM alerts inside this
                    // transaction doesn't fire a FTS delete per row. The all-rows
                    // 'delete-all' command handles FTS cleanup; the trigger is recreated
                    // before commit so it's always in place afterwards.
                    using (var cmd = new SQLiteCommand("DROP TRIGGER IF EXISTS alerts_fts_ad;", connection))
                    {
                        cmd.Transaction = transaction;
                        cmd.ExecuteNonQuery();
                    }

                    try
                    {
                        // 'delete-all' empties the FTS index in a single operation, which is
                        // cheaper than per-row trigger deletes; FTS4 has no such command and is
                        // emptied by a plain DELETE. If it throws SQLiteException, the
                        // DELETE still runs with the trigger already dropped, and the trigger is
                        // recreated below.
                        using (var cmd = new SQLiteCommand(fts4 ? "DELETE FROM alerts_fts;" : "INSERT INTO alerts_fts(alerts_fts) VALUES('delete-all');", connection))
                        {
                            cmd.Transaction = transaction;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (SQLiteException)
                    {
                        // FTS index not available — fall through to plain DELETE.
                    }
                }

                // Removes every alert row for all installations; with the trigger dropped, this
                // fires no per-row FTS deletes.
                using (var command = new SQLiteCommand("DELETE FROM alerts;", connection))
                {
                    command.Transaction = transaction;
                    command.ExecuteNonQuery();
                }

                if (hasFts)
                {
                    // The trigger is rebuilt with the definition that matches the detected engine,
                    // so FTS4 and the other engine each get their own syntax.
                    var deleteTriggerSql = fts4
                        ? HardwareReadingTables.BuildAlertFts4DeleteTriggerSql()
                        : HardwareReadingTables.BuildAlertFtsDeleteTriggerSql();
                    using (var cmd = new SQLiteCommand(deleteTriggerSql, connection))
                    {
                        cmd.Transaction = transaction;
                        cmd.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// A null hardware type leaves table choice to the identifier.
        /// </summary>
        public List<SensorReading> GetReadings(string sensorIdentifier, DateTime since)
            => GetReadings(sensorIdentifier, null, since);

        /// <summary>
        /// Returns every reading of one sensor at or after since, oldest first, with no row cap and
        /// no installation filter, each stamped with the given hardware type or the one belonging
        /// to the table.
        /// </summary>
        public List<SensorReading> GetReadings(string sensorIdentifier, string hardwareType, DateTime since)
        {
            var list = new List<SensorReading>();
            var table = HardwareReadingTables.ResolveTable(hardwareType, sensorIdentifier);
            using (var connection = OpenAdminConnection())
            using (var command = new SQLiteCommand(
                "SELECT Id, SensorIdentifier, SensorName, TileTitle, HardwareName, SensorType, Unit, Value, DisplayValue, Severity, Timestamp " +
                "FROM " + table +
                " WHERE SensorIdentifier = @id AND Timestamp >= @since ORDER BY Timestamp ASC;", connection))
            {
                command.Parameters.AddWithValue("@id", sensorIdentifier);
                command.Parameters.AddWithValue("@since", DatabaseTimestampHelper.Format(since));
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var reading = ReadSensorRow(reader);
                        reading.HardwareType = hardwareType ?? HardwareReadingTables.GetHardwareTypeForTable(table);
                        list.Add(reading);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// A null hardware type leaves table choice to the identifier.
        /// </summary>
        public List<SensorReading> GetReadingsRange(string sensorIdentifier, DateTime since, DateTime until)
            => GetReadingsRange(sensorIdentifier, null, since, until);

        /// <summary>
        /// Returns the readings of one sensor between since and until, both inclusive, oldest
        /// first. The remote path stamps HardwareType the same way as the SQLite path.
        /// </summary>
        public List<SensorReading> GetReadingsRange(string sensorIdentifier, string hardwareType, DateTime since, DateTime until)
        {
            if (_ado != null)
            {
                var rows = _ado.GetReadingsRange(sensorIdentifier, hardwareType, since, until);
                var adoTable = HardwareReadingTables.ResolveTable(hardwareType, sensorIdentifier);
                foreach (var reading in rows)
                    reading.HardwareType = hardwareType ?? HardwareReadingTables.GetHardwareTypeForTable(adoTable);
                return rows;
            }

            var list = new List<SensorReading>();
            var table = HardwareReadingTables.ResolveTable(hardwareType, sensorIdentifier);
            using (var connection = OpenAdminConnection())
            using (var command = new SQLiteCommand(
                "SELECT Id, SensorIdentifier, SensorName, TileTitle, HardwareName, SensorType, Unit, Value, DisplayValue, Severity, Timestamp " +
                "FROM " + SqlSafe.RequireTable(table) +
                " WHERE SensorIdentifier = @id AND InstallationId = @iid AND Timestamp >= @since AND Timestamp <= @until ORDER BY Timestamp ASC LIMIT 200000;", connection))
            {
                command.Parameters.AddWithValue("@id", sensorIdentifier);
                command.Parameters.AddWithValue("@iid", InstallationIdentity.Id);
                command.Parameters.AddWithValue("@since", DatabaseTimestampHelper.Format(since));
                command.Parameters.AddWithValue("@until", DatabaseTimestampHelper.Format(until));
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var reading = ReadSensorRow(reader);
                        reading.HardwareType = hardwareType ?? HardwareReadingTables.GetHardwareTypeForTable(table);
                        list.Add(reading);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Tables are probed in order, and the method returns on the first one holding any row, so
        /// later tables are not queried.
        /// </summary>
        public bool HasAnyStoredReadings()
        {
            using (var connection = OpenAdminConnection())
            {
                foreach (var table in HardwareReadingTables.All)
                {
                    using (var command = new SQLiteCommand($"SELECT 1 FROM {table} LIMIT 1;", connection))
                    {
                        if (command.ExecuteScalar() != null)
                            return true;
                    }
                }
            }

            return false;
        }

        public bool HasAnyAlerts()
        {
            using (var connection = OpenAdminConnection())
            using (var command = new SQLiteCommand("SELECT 1 FROM alerts LIMIT 1;", connection))
                return command.ExecuteScalar() != null;
        }

        public bool HasAnyBenchmarkRuns()
        {
            using (var connection = OpenAdminConnection())
            using (var command = new SQLiteCommand("SELECT 1 FROM benchmark_runs LIMIT 1;", connection))
                return command.ExecuteScalar() != null;
        }


        /// <summary>
        /// Returns min, max, average and count of a sensor's values in an inclusive time range. A
        /// blank identifier returns a fresh aggregate without querying.
        /// </summary>
        public ReadingAggregate GetReadingAggregate(string sensorIdentifier, string hardwareType, DateTime since, DateTime until)
        {
            var aggregate = new ReadingAggregate();
            if (string.IsNullOrEmpty(sensorIdentifier))
                return aggregate;

            var table = HardwareReadingTables.ResolveTable(hardwareType, sensorIdentifier);
            using (var connection = OpenAdminConnection())
            using (var command = new SQLiteCommand(
                "SELECT MIN(Value), MAX(Value), AVG(Value), COUNT(*) FROM " + table +
                " WHERE SensorIdentifier = @id AND Timestamp >= @since AND Timestamp <= @until;", connection))
            {
                command.Parameters.AddWithValue("@id", sensorIdentifier);
                command.Parameters.AddWithValue("@since", DatabaseTimestampHelper.Format(since));
                command.Parameters.AddWithValue("@until", DatabaseTimestampHelper.Format(until));
                using (var reader = command.ExecuteReader())
                {
                    // An aggregate query without GROUP BY always yields one row; with no matching
                    // rows MIN, MAX and AVG are NULL and become NaN while the count is 0.
                    if (!reader.Read())
                        return aggregate;

                    aggregate.Minimum = reader.IsDBNull(0) ? double.NaN : reader.GetDouble(0);
                    aggregate.Maximum = reader.IsDBNull(1) ? double.NaN : reader.GetDouble(1);
                    aggregate.Average = reader.IsDBNull(2) ? double.NaN : reader.GetDouble(2);
                    aggregate.Count = reader.IsDBNull(3) ? 0 : reader.GetInt32(3);
                }
            }

            return aggregate;
        }
        /// <summary>
        /// Filters alerts by start time, optional exact severity and optional search text, newest
        /// first, up to limit. Search uses the alerts_fts index when it exists, otherwise LIKE on
        /// name, hardware and message.
        /// </summary>
        public List<AlertEntry> GetAlerts(DateTime since, SensorSeverity? exactSeverity, string searchText, int limit = 1000)
        {
            var list = new List<AlertEntry>();
            using (var connection = OpenAdminConnection())
            {
                // Full-text search is used only when there is search text and the alerts_fts table
                // exists; otherwise the LIKE branch runs.
                var useFts = !string.IsNullOrWhiteSpace(searchText) && IsAlertFtsAvailable(connection);
                var sql = new StringBuilder();
                if (useFts)
                {
                    // Columns are prefixed with the alias a so they are not confused with columns
                    // of the joined FTS table; the severity and ORDER BY clauses below use the
                    // same alias.
                    sql.Append(
                        "SELECT a.Id, a.SensorIdentifier, a.SensorName, a.HardwareName, a.Value, a.Unit, a.Severity, a.Message, a.Timestamp " +
                        "FROM alerts a INNER JOIN alerts_fts fts ON fts.rowid = a.Id " +
                        "WHERE alerts_fts MATCH @match AND a.Timestamp >= @since");
                }
                else
                {
                    sql.Append(
                        "SELECT Id, SensorIdentifier, SensorName, HardwareName, Value, Unit, Severity, Message, Timestamp " +
                        "FROM alerts WHERE Timestamp >= @since");

                    // The LIKE branch searches for the whole trimmed text as one substring,
                    // whereas the FTS branch splits it into words that must all match.
                    if (!string.IsNullOrWhiteSpace(searchText))
                        sql.Append(" AND (SensorName LIKE @q OR HardwareName LIKE @q OR Message LIKE @q)");
                }

                if (exactSeverity != null)
                    sql.Append(useFts ? " AND a.Severity = @sev" : " AND Severity = @sev");

                sql.Append(useFts ? " ORDER BY a.Timestamp DESC LIMIT @limit;" : " ORDER BY Timestamp DESC LIMIT @limit;");

                using (var command = new SQLiteCommand(sql.ToString(), connection))
                {
                    command.Parameters.AddWithValue("@since", DatabaseTimestampHelper.Format(since));
                    if (exactSeverity != null)
                        command.Parameters.AddWithValue("@sev", (int)exactSeverity.Value);
                    // FTS receives a built MATCH expression, while LIKE receives the text wrapped
                    // in % signs, so "fan" becomes "%fan%".
                    if (useFts)
                        command.Parameters.AddWithValue("@match", BuildAlertFtsMatchQuery(searchText));
                    else if (!string.IsNullOrWhiteSpace(searchText))
                        command.Parameters.AddWithValue("@q", "%" + searchText.Trim() + "%");
                    command.Parameters.AddWithValue("@limit", limit);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            list.Add(ReadAlertRow(reader));
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// A missing row or a NULL value returns defaultValue. A stored empty string is returned as
        /// it is, which is what SetSetting writes for a null value.
        /// </summary>
        public string GetSetting(string key, string defaultValue = null)
        {
            if (_ado != null)
                return _ado.GetSetting(key, defaultValue);

            var connection = OpenConnection();
            using (var command = new SQLiteCommand("SELECT Value FROM settings WHERE Key = @key AND InstallationId = @iid;", connection))
            {
                command.Parameters.AddWithValue("@key", key);
                command.Parameters.AddWithValue("@iid", InstallationIdentity.Id);
                var result = command.ExecuteScalar();
                if (result == null || result == DBNull.Value)
                    return defaultValue;

                return (string)result;
            }
        }

        /// <summary>
        /// Upserts on (InstallationId, Key), so repeating a call overwrites the value; a null value
        /// is stored as an empty string, not removed.
        /// </summary>
        public void SetSetting(string key, string value)
        {
            if (_ado != null)
            {
                _ado.SetSetting(key, value);
                return;
            }

            var connection = OpenConnection();
            using (var command = new SQLiteCommand(
                "INSERT INTO settings (InstallationId, Key, Value) VALUES (@iid, @key, @value) " +
                "ON CONFLICT(InstallationId, Key) DO UPDATE SET Value = excluded.Value;", connection))
            {
                command.Parameters.AddWithValue("@iid", InstallationIdentity.Id);
                command.Parameters.AddWithValue("@key", key);
                command.Parameters.AddWithValue("@value", value ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Full WAL checkpoint on the shared SQLite connection (best effort).</summary>
        public void FlushWalCheckpoint()
        {
            // Runs on the shared connection in FULL mode; any error is swallowed, and on a remote
            // provider the call does nothing.
            if (_ado != null)
                return;

            try
            {
                var connection = OpenConnection();
                using (var command = new SQLiteCommand("PRAGMA wal_checkpoint(FULL);", connection))
                    command.ExecuteNonQuery();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the key/value pairs whose keys begin with prefix for this installation; an empty
        /// prefix returns an empty dictionary on SQLite.
        /// </summary>
        public Dictionary<string, string> GetSettingsWithPrefix(string prefix)
        {
            if (_ado != null)
                return _ado.GetSettingsWithPrefix(prefix);

            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(prefix))
                return result;

            var connection = OpenConnection();
            using (var command = new SQLiteCommand("SELECT Key, Value FROM settings WHERE InstallationId = @iid AND Key LIKE @pattern;", connection))
            {
                command.Parameters.AddWithValue("@iid", InstallationIdentity.Id);
                // SQLite LIKE ignores ASCII case and treats % and _ in the prefix as wildcards, so
                // "ui." also matches keys starting with "UI." and an underscore in the prefix
                // matches any single character.
                command.Parameters.AddWithValue("@pattern", prefix + "%");
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var key = reader.GetString(0);
                        var value = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                        result[key] = value;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes this installation's readings and alerts older than now minus retention and
        /// returns how many rows were removed. With 30 days of retention, anything stamped before
        /// this moment 30 days ago goes. All deletes share one transaction.
        /// </summary>
        public int PurgeOldData(TimeSpan retention)
        {
            if (_ado != null)
                return _ado.PurgeOldData(retention);

            var cutoff = DatabaseTimestampHelper.Format(DateTime.Now.Subtract(retention));
            var removed = 0;
            using (var connection = OpenAdminConnection())
            using (var transaction = connection.BeginTransaction())
            {
                foreach (var table in HardwareReadingTables.All)
                {
                    using (var command = new SQLiteCommand("DELETE FROM " + SqlSafe.RequireTable(table) + " WHERE InstallationId = @iid AND Timestamp < @cutoff;", connection))
                    {
                        command.Transaction = transaction;
                        command.Parameters.AddWithValue("@iid", InstallationIdentity.Id);
                        command.Parameters.AddWithValue("@cutoff", cutoff);
                        removed += command.ExecuteNonQuery();
                    }
                }

                using (var command = new SQLiteCommand("DELETE FROM alerts WHERE InstallationId = @iid AND Timestamp < @cutoff;", connection))
                {
                    command.Transaction = transaction;
                    command.Parameters.AddWithValue("@iid", InstallationIdentity.Id);
                    command.Parameters.AddWithValue("@cutoff", cutoff);
                    removed += command.ExecuteNonQuery();
                }

                transaction.Commit();

                // The WAL checkpoint and full ANALYZE run only when something was deleted, and
                // only after the commit, so an empty purge costs no extra work.
                if (removed > 0)
                {
                    using (var command = new SQLiteCommand("PRAGMA wal_checkpoint(TRUNCATE);", connection))
                        command.ExecuteNonQuery();

                    EnsureQueryPlannerStats(connection, runFullAnalyze: true);
                }
            }

            return removed;
        }

        /// <summary>
        /// Any exception while reading or deserializing the stored value yields an empty list, so
        /// damaged stored data never stops the caller.
        /// </summary>
        public List<ScheduledTaskDefinition> LoadScheduledTasks()
        {
            try
            {
                return ScheduledTaskSerializer.Deserialize(GetSetting(ScheduledTasksSettingKey));
            }
            catch
            {
                return new List<ScheduledTaskDefinition>();
            }
        }

        public void SaveScheduledTasks(IEnumerable<ScheduledTaskDefinition> tasks)
        {
            SetSetting(ScheduledTasksSettingKey, ScheduledTaskSerializer.Serialize(tasks));
        }

        /// <summary>
        /// A blank folder throws ArgumentException. The folder is created if needed and the file
        /// name carries a yyyyMMdd_HHmmss stamp. Remote data is copied by DatabaseTransferService
        /// into a new SQLite file; local data is copied with the SQLite online backup API. The path
        /// of the new file is returned.
        /// </summary>
        public string BackupDatabase(string targetDirectory)
        {
            if (string.IsNullOrWhiteSpace(targetDirectory))
                throw new ArgumentException("A backup folder is required.", nameof(targetDirectory));

            Directory.CreateDirectory(targetDirectory);
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            if (_ado != null)
            {
                var logicalName = "SensorPulse_backup_" + stamp + ".db";
                var sqliteTarget = Path.Combine(targetDirectory, logicalName);
                var sqliteConfig = new DatabaseProviderConfig
                {
                    Provider = DatabaseProviderKind.Sqlite,
                    SqlitePath = sqliteTarget
                };

                new DatabaseTransferService().Transfer(_providerConfig, sqliteConfig, null, true);
                return sqliteTarget;
            }

            var fileName = "SensorPulse_backup_" + stamp + ".db";
            var target = Path.Combine(targetDirectory, fileName);
            using (var source = OpenAdminConnection())
            using (var destination = new SQLiteConnection("Data Source=" + target + ";Version=3;"))
            {
                destination.Open();
                // A page count of -1 copies every page in one step, so the whole database is
                // written before the destination connection closes.
                source.BackupDatabase(destination, "main", "main", -1, null, 0);
            }

            return target;
        }

        public void OptimizeDatabase()
        {
            if (_ado != null)
                return;

            using (var connection = OpenAdminConnection())
            {
                using (var command = new SQLiteCommand("VACUUM; PRAGMA optimize;", connection))
                    command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Lists tables and views alike, sorted by name, leaving out SQLite's internal objects
        /// whose names begin with sqlite_.
        /// </summary>
        public List<string> GetUserTableNames()
        {
            var names = new List<string>();
            using (var connection = OpenAdminConnection())
            using (var command = new SQLiteCommand(
                "SELECT name FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite_%' ORDER BY name;",
                connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                    names.Add(reader.GetString(0));
            }

            return names;
        }

        /// <summary>
        /// Tables exclude internal sqlite_ objects; views are listed as stored, each list sorted by
        /// name.
        /// </summary>
        public SqlSchemaCatalog GetSchemaCatalog()
        {
            var catalog = new SqlSchemaCatalog();
            using (var connection = OpenAdminConnection())
            {
                using (var command = new SQLiteCommand(
                    "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name;",
                    connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        catalog.Tables.Add(reader.GetString(0));
                }

                using (var command = new SQLiteCommand(
                    "SELECT name FROM sqlite_master WHERE type = 'view' ORDER BY name;",
                    connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        catalog.Views.Add(reader.GetString(0));
                }
            }

            return catalog;
        }

        public SqlTableStructure GetTableStructure(string tableName)
        {
            var structure = new SqlTableStructure { TableName = tableName };
            if (string.IsNullOrWhiteSpace(tableName) || !SqlSchemaAdminPolicy.IsValidIdentifier(tableName))
                return structure;

            using (var connection = OpenAdminConnection())
            {
                if (!SchemaObjectExists(connection, "table", tableName))
                    return structure;

                using (var command = new SQLiteCommand(
                    "PRAGMA table_info(\"" + EscapeIdentifier(tableName) + "\");",
                    connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        structure.Columns.Add(new SqlColumnInfo
                        {
                            Ordinal = reader.GetInt32(0),
                            Name = reader.GetString(1),
                            DataType = reader.GetString(2),
                            NotNull = reader.GetInt32(3) != 0,
                            DefaultValue = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                            PrimaryKey = reader.GetInt32(5) != 0
                        });
                    }
                }

                using (var command = new SQLiteCommand(
                    "PRAGMA index_list(\"" + EscapeIdentifier(tableName) + "\");",
                    connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var name = reader.GetString(1);
                        var unique = reader.GetInt32(2) != 0;
                        // index_list reports how each index came about: c for CREATE INDEX, u for
                        // a UNIQUE constraint, pk for a primary key; a NULL origin is treated as
                        // c.
                        var originText = reader.IsDBNull(3) ? "c" : reader.GetValue(3).ToString();
                        var primaryKey = string.Equals(originText, "pk", StringComparison.OrdinalIgnoreCase);
                        // Indexes that SQLite creates for constraints carry the sqlite_autoindex_
                        // prefix, and that prefix marks them as automatic here.
                        var auto = name.StartsWith("sqlite_autoindex_", StringComparison.OrdinalIgnoreCase);

                        structure.Indexes.Add(new SqlIndexInfo
                        {
                            Name = name,
                            TableName = tableName,
                            IsUnique = unique,
                            IsPrimaryKey = primaryKey,
                            IsAuto = auto,
                            Origin = originText,
                            Columns = ReadIndexColumns(connection, name),
                            Sql = ReadObjectSql(connection, "index", name)
                        });
                    }
                }
            }

            return structure;
        }

        /// <summary>
        /// Returns each view with its stored CREATE text, sorted by name; a NULL definition becomes
        /// an empty string.
        /// </summary>
        public List<SqlViewInfo> GetViews()
        {
            var list = new List<SqlViewInfo>();
            using (var connection = OpenAdminConnection())
            using (var command = new SQLiteCommand(
                "SELECT name, sql FROM sqlite_master WHERE type = 'view' ORDER BY name;",
                connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add(new SqlViewInfo
                    {
                        Name = reader.GetString(0),
                        Sql = reader.IsDBNull(1) ? string.Empty : reader.GetString(1)
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// An invalid or blank name returns an empty string; so does a name with no matching object
        /// of that type.
        /// </summary>
        public string GetObjectSql(string objectName, string objectType)
        {
            if (string.IsNullOrWhiteSpace(objectName) || !SqlSchemaAdminPolicy.IsValidIdentifier(objectName))
                return string.Empty;

            using (var connection = OpenAdminConnection())
                return ReadObjectSql(connection, objectType, objectName);
        }

        /// <summary>
        /// When no table name is given it is looked up in sqlite_master so the policy can judge
        /// which table the index belongs to; if the lookup fails the policy receives null.
        /// </summary>
        public SqlAdminResult DropSchemaIndex(string indexName, string tableName = null)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                tableName = TryGetSchemaObjectTableName("index", indexName);

            if (!SqlSchemaAdminPolicy.TryValidateDropIndex(indexName, tableName, out var violation))
                return SchemaFailure(SqlSchemaAdminPolicy.FormatViolation(violation));

            return ExecuteSchemaDdl(
                "DROP INDEX IF EXISTS \"" + EscapeIdentifier(indexName) + "\";");
        }

        public SqlAdminResult DropSchemaView(string viewName)
        {
            if (!SqlSchemaAdminPolicy.TryValidateDropView(viewName, out var violation))
                return SchemaFailure(SqlSchemaAdminPolicy.FormatViolation(violation));

            return ExecuteSchemaDdl(
                "DROP VIEW IF EXISTS \"" + EscapeIdentifier(viewName) + "\";");
        }

        public SqlAdminResult DropSchemaTrigger(string triggerName)
        {
            if (!SqlSchemaAdminPolicy.TryValidateDropTrigger(triggerName, out var violation))
                return SchemaFailure(SqlSchemaAdminPolicy.FormatViolation(violation));

            return ExecuteSchemaDdl(
                "DROP TRIGGER IF EXISTS \"" + EscapeIdentifier(triggerName) + "\";");
        }

        /// <summary>
        /// When the index name can be read from the SQL, a DROP of that name is placed before the
        /// CREATE, so reapplying a changed definition replaces the old index in one transaction.
        /// For CREATE INDEX "ix_a" ON "alerts"(Timestamp) the script becomes DROP INDEX IF EXISTS
        /// "ix_a"; followed by the CREATE, and ANALYZE "alerts" runs after success.
        /// </summary>
        public SqlAdminResult ApplySchemaIndex(string createIndexSql)
        {
            if (!SqlSchemaAdminPolicy.TryValidateCreateIndex(createIndexSql, out var createViolation))
                return SchemaFailure(SqlSchemaAdminPolicy.FormatViolation(createViolation));

            // Trailing semicolons are cut and exactly one is appended, so "...;;" and "..." end
            // the same way.
            var trimmedCreate = createIndexSql.Trim().TrimEnd(';') + ";";
            var dropSql = trimmedCreate;
            if (TryExtractCreateIndexName(createIndexSql, out var indexName))
                dropSql = "DROP INDEX IF EXISTS \"" + EscapeIdentifier(indexName) + "\";" + dropSql;

            var result = ExecuteSchemaDdl(dropSql);
            if (result.Success && TryExtractCreateIndexTable(createIndexSql, out var tableName))
                RunAnalyze(tableName);

            return result;
        }

        /// <summary>
        /// Both the view name to drop and the CREATE statement must pass the policy before anything
        /// runs; the drop and the create then share one transaction in ExecuteSchemaDdl.
        /// </summary>
        public SqlAdminResult ApplySchemaView(string viewName, string createViewSql)
        {
            if (!SqlSchemaAdminPolicy.TryValidateDropView(viewName, out var dropViolation))
                return SchemaFailure(SqlSchemaAdminPolicy.FormatViolation(dropViolation));

            if (!SqlSchemaAdminPolicy.TryValidateCreateView(createViewSql, out var createViolation))
                return SchemaFailure(SqlSchemaAdminPolicy.FormatViolation(createViolation));

            var sql = "DROP VIEW IF EXISTS \"" + EscapeIdentifier(viewName) + "\";" +
                      createViewSql.Trim().TrimEnd(';') + ";";
            return ExecuteSchemaDdl(sql);
        }

        /// <summary>
        /// Like ApplySchemaView: both checks must pass, and the drop and recreate run in one
        /// transaction so a failed CREATE leaves the old trigger in place.
        /// </summary>
        public SqlAdminResult ApplySchemaTrigger(string triggerName, string createTriggerSql)
        {
            if (!SqlSchemaAdminPolicy.TryValidateDropTrigger(triggerName, out var dropViolation))
                return SchemaFailure(SqlSchemaAdminPolicy.FormatViolation(dropViolation));

            if (!SqlSchemaAdminPolicy.TryValidateCreateTrigger(createTriggerSql, out var createViolation))
                return SchemaFailure(SqlSchemaAdminPolicy.FormatViolation(createViolation));

            var sql = "DROP TRIGGER IF EXISTS \"" + EscapeIdentifier(triggerName) + "\";" +
                      createTriggerSql.Trim().TrimEnd(';') + ";";
            return ExecuteSchemaDdl(sql);
        }

        /// <summary>
        /// Returns the stored CREATE text of one schema object, or an empty string when it does not
        /// exist or its sql column is NULL, as with indexes that SQLite creates for constraints.
        /// </summary>
        private static string ReadObjectSql(SQLiteConnection connection, string objectType, string objectName)
        {
            using (var command = new SQLiteCommand(
                "SELECT sql FROM sqlite_master WHERE type = @type AND name = @name LIMIT 1;",
                connection))
            {
                command.Parameters.AddWithValue("@type", objectType);
                command.Parameters.AddWithValue("@name", objectName);
                var result = command.ExecuteScalar();
                return result == null || result == DBNull.Value ? string.Empty : (string)result;
            }
        }

        private static string ReadIndexColumns(SQLiteConnection connection, string indexName)
        {
            var columns = new List<string>();
            using (var command = new SQLiteCommand(
                "PRAGMA index_info(\"" + EscapeIdentifier(indexName) + "\");",
                connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                    columns.Add(reader.GetString(2));
            }

            return string.Join(", ", columns);
        }

        /// <summary>
        /// Type and name are bound parameters, so a table and a view sharing a name are told apart
        /// by type.
        /// </summary>
        private static bool SchemaObjectExists(SQLiteConnection connection, string objectType, string objectName)
        {
            using (var command = new SQLiteCommand(
                "SELECT 1 FROM sqlite_master WHERE type = @type AND name = @name LIMIT 1;",
                connection))
            {
                command.Parameters.AddWithValue("@type", objectType);
                command.Parameters.AddWithValue("@name", objectName);
                return command.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Builds a failed result carrying only the message; Duration stays at its default because
        /// no work was timed.
        /// </summary>
        private static SqlAdminResult SchemaFailure(string message)
        {
            return new SqlAdminResult
            {
                Success = false,
                ErrorMessage = message
            };
        }

        /// <summary>
        /// Reads tbl_name, the table an index or trigger belongs to; blank input, no match or any
        /// error returns null instead of throwing.
        /// </summary>
        private string TryGetSchemaObjectTableName(string objectType, string objectName)
        {
            if (string.IsNullOrWhiteSpace(objectType) || string.IsNullOrWhiteSpace(objectName))
                return null;

            try
            {
                using (var connection = OpenAdminConnection())
                using (var command = new SQLiteCommand(
                    "SELECT tbl_name FROM sqlite_master WHERE type = @type AND name = @name LIMIT 1;",
                    connection))
                {
                    command.Parameters.AddWithValue("@type", objectType);
                    command.Parameters.AddWithValue("@name", objectName);
                    return command.ExecuteScalar() as string;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs a DDL script in one transaction on a fresh connection. Blank SQL gives a localized
        /// error without opening a connection. Any exception becomes ErrorMessage instead of
        /// propagating, and Duration is set in every outcome.
        /// </summary>
        private SqlAdminResult ExecuteSchemaDdl(string sql)
        {
            var result = new SqlAdminResult();
            var stopwatch = Stopwatch.StartNew();

            if (string.IsNullOrWhiteSpace(sql))
            {
                result.Success = false;
                result.ErrorMessage = Loc.Get("SqlAdmin.Status.EnterSql");
                result.Duration = stopwatch.Elapsed;
                return result;
            }

            try
            {
                using (var connection = OpenAdminConnection())
                using (var transaction = connection.BeginTransaction())
                {
                    // All statements share one transaction, so a failed CREATE rolls back the DROP
                    // before it and leaves the old object in place. SQLite parses the script
                    // statement by statement, so a trigger body (BEGIN ...; END) or a literal
                    // holding ';' stays whole.
                    using (var command = new SQLiteCommand(sql, connection, transaction))
                        command.ExecuteNonQuery();

                    transaction.Commit();
                }

                result.Success = true;
                result.IsQuery = false;
                result.StatusMessage = Loc.Get("SqlAdmin.Schema.Status.Applied");
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                stopwatch.Stop();
                result.Duration = stopwatch.Elapsed;
            }

            return result;
        }

        /// <summary>
        /// Refreshes planner statistics for one validated table after an index change; invalid
        /// names are skipped and errors are ignored.
        /// </summary>
        private void RunAnalyze(string tableName)
        {
            if (string.IsNullOrWhiteSpace(tableName) || !SqlSchemaAdminPolicy.IsValidIdentifier(tableName))
                return;

            try
            {
                using (var connection = OpenAdminConnection())
                using (var command = new SQLiteCommand(
                    "ANALYZE \"" + EscapeIdentifier(tableName) + "\";",
                    connection))
                {
                    command.ExecuteNonQuery();
                }
            }
            catch
            {
                // ANALYZE is advisory; the index change itself already succeeded.
            }
        }

        /// <summary>
        /// Only a double-quoted index name is recognized: CREATE UNIQUE INDEX IF NOT EXISTS "ix_b"
        /// ON ... yields ix_b, while an unquoted name yields false, so ApplySchemaIndex then runs
        /// the CREATE without a DROP before it.
        /// </summary>
        private static bool TryExtractCreateIndexName(string createIndexSql, out string indexName)
        {
            indexName = null;
            if (string.IsNullOrWhiteSpace(createIndexSql))
                return false;

            var match = Regex.Match(
                createIndexSql,
                @"CREATE\s+(?:UNIQUE\s+)?INDEX\s+(?:IF\s+NOT\s+EXISTS\s+)?""([^""]+)""",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
                return false;

            indexName = match.Groups[1].Value;
            return SqlSchemaAdminPolicy.IsValidIdentifier(indexName);
        }

        /// <summary>
        /// Takes the first double-quoted name that follows ON and comes before an opening
        /// parenthesis, as in ON "alerts" (Timestamp); an unquoted table name yields false and no
        /// ANALYZE runs.
        /// </summary>
        private static bool TryExtractCreateIndexTable(string createIndexSql, out string tableName)
        {
            tableName = null;
            if (string.IsNullOrWhiteSpace(createIndexSql))
                return false;

            var match = Regex.Match(
                createIndexSql,
                @"ON\s+""([^""]+)""\s*\(",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
                return false;

            tableName = match.Groups[1].Value;
            return SqlSchemaAdminPolicy.IsValidIdentifier(tableName);
        }

        /// <summary>
        /// Doubles every double quote so the name can sit inside "..." in SQL: a"b becomes a""b;
        /// null becomes an empty string.
        /// </summary>
        private static string EscapeIdentifier(string identifier)
        {
            return (identifier ?? string.Empty).Replace("\"", "\"\"");
        }
        /// <summary>
        /// Admin SQL: merge all per-hardware readings into one set ordered by time (newest first).
        /// </summary>
        public SqlAdminResult QueryRecentSensorReadingsAdmin(int totalLimit)
        {
            // Builds one result set from the newest rows of every readings table, ordered newest
            // first. Results are returned inside the SqlAdminResult, with errors caught into
            // ErrorMessage and Duration always set.
            var result = new SqlAdminResult();
            var sw = Stopwatch.StartNew();
            // Clamps the requested total to between 1 and MaxAdminQueryRows, so 0 becomes 1 and
            // 10000 becomes 3000.
            totalLimit = Math.Max(1, Math.Min(MaxAdminQueryRows, totalLimit));
            // Each table returns its share rounded up plus 16 spare rows, with 64 as the floor: if
            // All held 4 tables and totalLimit were 1000, each table would give ceil(1000/4)+16 =
            // 266 rows. A table with more recent rows than its share still contributes only that
            // many.
            var perTableLimit = Math.Max(64, (totalLimit + HardwareReadingTables.All.Count - 1) / HardwareReadingTables.All.Count + 16);

            try
            {
                var allRows = new List<object[]>(totalLimit);
                using (var connection = OpenAdminConnection())
                {
                    foreach (var table in HardwareReadingTables.All)
                    {
                        // The Component column is the table name without its readings_ prefix, so
                        // a table named readings_x gives x; each table name must start with that
                        // prefix.
                        var component = table.Substring("readings_".Length);
                        using (var command = new SQLiteCommand(
                            "SELECT '" + component + "' AS Component, SensorIdentifier, TileTitle, SensorName, HardwareName, SensorType, DisplayValue, Unit, Value, Severity, Timestamp " +
                            "FROM " + table +
                            " ORDER BY Timestamp DESC LIMIT " + perTableLimit + ";",
                            connection))
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                allRows.Add(new object[]
                                {
                                    reader.GetString(0),
                                    reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                    reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                    reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                                    reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                                    reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                                    reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                                    reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                                    reader.GetValue(8),
                                    reader.GetValue(9),
                                    reader.GetString(10)
                                });
                            }
                        }
                    }
                }

                // Timestamps are compared as strings with ordinal order, which relies on the
                // stored format sorting in time order; after merging, only the newest totalLimit
                // rows are kept.
                var sorted = allRows
                    .OrderByDescending(r => r[10] as string ?? string.Empty, StringComparer.Ordinal)
                    .Take(totalLimit)
                    .ToArray();

                // Column order and types follow the object arrays built above; Value and Severity
                // are stored as the raw reader values and must fit double and long.
                var resultTable = new DataTable();
                resultTable.Columns.Add("Component", typeof(string));
                resultTable.Columns.Add("SensorIdentifier", typeof(string));
                resultTable.Columns.Add("TileTitle", typeof(string));
                resultTable.Columns.Add("SensorName", typeof(string));
                resultTable.Columns.Add("HardwareName", typeof(string));
                resultTable.Columns.Add("SensorType", typeof(string));
                resultTable.Columns.Add("DisplayValue", typeof(string));
                resultTable.Columns.Add("Unit", typeof(string));
                resultTable.Columns.Add("Value", typeof(double));
                resultTable.Columns.Add("Severity", typeof(long));
                resultTable.Columns.Add("Timestamp", typeof(string));

                // BeginLoadData pauses notifications and constraint checks during the bulk load,
                // and the finally block ensures EndLoadData runs even if a row fails.
                resultTable.BeginLoadData();
                try
                {
                    foreach (var row in sorted)
                        resultTable.LoadDataRow(row, true);
                }
                finally
                {
                    resultTable.EndLoadData();
                }

                result.ResultTable = resultTable;
                result.IsQuery = true;
                result.Success = true;
                result.StatusMessage = Loc.Format("SqlAdmin.Result.RowsReturned", resultTable.Rows.Count);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                sw.Stop();
                result.Duration = sw.Elapsed;
            }

            return result;
        }
        /// <summary>
        /// Runs one user SQL statement on the local database. The statement must pass
        /// SqlAdminPolicy, the special all-readings query is redirected to
        /// QueryRecentSensorReadingsAdmin, and any other statement runs on a fresh, cancellable
        /// connection. Read results are capped unless the text has its own LIMIT, and every outcome
        /// is reported inside the result, not thrown.
        /// </summary>
        public SqlAdminResult ExecuteAdminSql(string sql)
        {
            var result = new SqlAdminResult();
            var stopwatch = Stopwatch.StartNew();

            if (_ado != null)
            {
                result.Success = false;
                result.ErrorMessage = Loc.Get("Main.Settings.Database.SqlAdmin.RemoteUnsupported");
                result.Duration = stopwatch.Elapsed;
                return result;
            }

            if (string.IsNullOrWhiteSpace(sql))
            {
                result.Success = false;
                result.ErrorMessage = "No SQL command entered.";
                result.Duration = stopwatch.Elapsed;
                return result;
            }

            // The trimmed text is what the policy checks, what is matched against the all-readings
            // query and what is run.
            sql = sql.Trim();

            if (!SqlAdminPolicy.TryValidate(sql, out var violation))
            {
                result.Success = false;
                result.ErrorMessage = SqlAdminPolicy.FormatViolationMessage(violation);
                result.Duration = stopwatch.Elapsed;
                return result;
            }

            if (HardwareReadingTables.TryParseAllSensorReadingsAdminQuery(sql, out var allReadingsLimit))
                return QueryRecentSensorReadingsAdmin(allReadingsLimit);

            var injectedRowLimit = false;
            SQLiteConnection connection = null;

            try
            {
                connection = OpenAdminConnection();
                // The connection is published under the lock so CancelAdminSql sees either null or
                // this connection.
                lock (_adminSqlSync)
                    _activeAdminConnection = connection;

                using (var command = new SQLiteCommand(PrepareAdminQuerySql(sql, out injectedRowLimit), connection))
                {
                    // The read/write decision uses the original text; a TRUNCATE rewritten to
                    // DELETE takes the non-query branch as long as the policy does not class
                    // TRUNCATE as a read.
                    if (SqlAdminPolicy.IsReadQuery(sql))
                    {
                        // SequentialAccess makes columns readable only in order, which fits
                        // ReadQueryResults reading each row whole with GetValues.
                        using (var reader = command.ExecuteReader(CommandBehavior.SequentialAccess))
                        {
                            // With an injected LIMIT 3001, at most 3000 rows are kept and
                            // Truncated is set when a 3001st row exists; a LIMIT written by the
                            // user means no cap here.
                            var maxRows = injectedRowLimit ? MaxAdminQueryRows : int.MaxValue;
                            result.ResultTable = ReadQueryResults(reader, maxRows, out var truncated);
                            result.Truncated = truncated;
                        }

                        result.IsQuery = true;
                        result.Success = true;
                        result.StatusMessage = Loc.Format("SqlAdmin.Result.RowsReturned", result.ResultTable.Rows.Count);
                    }
                    else
                    {
                        result.RowsAffected = command.ExecuteNonQuery();
                        result.IsQuery = false;
                        result.Success = true;
                        result.StatusMessage = Loc.Format("SqlAdmin.Result.RowsAffected", result.RowsAffected);
                    }
                }
            }
            catch (SQLiteException ex) when (IsSqliteInterrupt(ex))
            {
                // An interrupt caused by CancelAdminSql is reported as Cancelled, not as an
                // ordinary error.
                result.Success = false;
                result.Cancelled = true;
                result.ErrorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                lock (_adminSqlSync)
                {
                    // The field is cleared only if it still holds this connection, and the
                    // connection is disposed afterwards, outside the lock.
                    if (ReferenceEquals(_activeAdminConnection, connection))
                        _activeAdminConnection = null;
                }

                connection?.Dispose();
                stopwatch.Stop();
                result.Duration = stopwatch.Elapsed;
            }

            return result;
        }

        /// <summary>
        /// Replaces the stored app list: the DELETE and every INSERT share one transaction, so a
        /// failure keeps the previous contents. A null sequence leaves the table untouched. The
        /// DELETE removes rows of every installation, while new rows carry only this installation's
        /// id.
        /// </summary>
        public void SaveInstalledApps(IEnumerable<InstalledAppEntry> apps)
        {
            if (apps == null)
                return;

            using (var connection = OpenAdminConnection())
            {
                using (var transaction = connection.BeginTransaction())
                {
                    using (var deleteCommand = new SQLiteCommand("DELETE FROM installed_apps;", connection))
                    {
                        deleteCommand.Transaction = transaction;
                        deleteCommand.ExecuteNonQuery();
                    }

                    using (var insertCommand = new SQLiteCommand(
                        "INSERT INTO installed_apps (InstallationId, Name, LaunchPath, ExePath, CategoryKey, IsGame, Publisher, Version, InstallDate, DiskBytes, ScannedAt) " +
                        "VALUES (@iid, @name, @launch, @exe, @category, @game, @publisher, @version, @install, @disk, @scanned);", connection))
                    {
                        insertCommand.Transaction = transaction;
                        // The installation id does not change between rows, so its value is set
                        // once when the parameter is added.
                        insertCommand.Parameters.Add("@iid", DbType.String).Value = InstallationIdentity.Id;
                        insertCommand.Parameters.Add("@name", DbType.String);
                        insertCommand.Parameters.Add("@launch", DbType.String);
                        insertCommand.Parameters.Add("@exe", DbType.String);
                        insertCommand.Parameters.Add("@category", DbType.String);
                        insertCommand.Parameters.Add("@game", DbType.Int32);
                        insertCommand.Parameters.Add("@publisher", DbType.String);
                        insertCommand.Parameters.Add("@version", DbType.String);
                        insertCommand.Parameters.Add("@install", DbType.String);
                        insertCommand.Parameters.Add("@disk", DbType.Int64);
                        insertCommand.Parameters.Add("@scanned", DbType.String);

                        foreach (var app in apps)
                        {
                            // Entries without a name are skipped; all other fields tolerate null.
                            if (app == null || string.IsNullOrWhiteSpace(app.Name))
                                continue;

                            insertCommand.Parameters["@name"].Value = app.Name;
                            // A missing launch path is stored as NULL, which the unique
                            // (InstallationId, LaunchPath) index accepts any number of times.
                            insertCommand.Parameters["@launch"].Value = string.IsNullOrEmpty(app.LaunchPath)
                                ? (object)DBNull.Value
                                : app.LaunchPath;
                            insertCommand.Parameters["@exe"].Value = app.ExePath ?? string.Empty;
                            insertCommand.Parameters["@category"].Value = app.CategoryKey ?? string.Empty;
                            insertCommand.Parameters["@game"].Value = app.IsGame ? 1 : 0;
                            insertCommand.Parameters["@publisher"].Value = app.Publisher ?? string.Empty;
                            insertCommand.Parameters["@version"].Value = app.Version ?? string.Empty;
                            // Unknown install dates and disk sizes are stored as NULL, not as
                            // empty text or zero.
                            insertCommand.Parameters["@install"].Value = app.InstallDate.HasValue
                                ? (object)DatabaseTimestampHelper.Format(app.InstallDate.Value)
                                : DBNull.Value;
                            insertCommand.Parameters["@disk"].Value = app.DiskBytes.HasValue
                                ? (object)app.DiskBytes.Value
                                : DBNull.Value;
                            // An unset ScannedAt (the default DateTime) is replaced by the current
                            // local time.
                            insertCommand.Parameters["@scanned"].Value = DatabaseTimestampHelper.Format(
                                app.ScannedAt == default(DateTime) ? DateTime.Now : app.ScannedAt);
                            insertCommand.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Interrupts the running admin statement, if any; ExecuteAdminSql then catches the
        /// interrupt and reports Cancelled. The lock keeps ExecuteAdminSql from clearing and
        /// disposing the connection while Cancel runs, and errors from Cancel are ignored.
        /// </summary>
        public void CancelAdminSql()
        {
            lock (_adminSqlSync)
            {
                try
                {
                    _activeAdminConnection?.Cancel();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Only SQLite's Interrupt result code counts as a cancellation; every other SQLite error
        /// is reported as a failure.
        /// </summary>
        private static bool IsSqliteInterrupt(SQLiteException ex)
        {
            return ex.ResultCode == SQLiteErrorCode.Interrupt;
        }

        /// <summary>
        /// Builds one script with an ANALYZE per readings table followed by alerts, installed_apps,
        /// benchmark_runs and benchmark_score_snapshots, run as a single command.
        /// </summary>
        private static string BuildAnalyzeSql()
        {
            var parts = new List<string>();
            foreach (var table in HardwareReadingTables.All)
                parts.Add("ANALYZE " + table + ";");
            parts.Add("ANALYZE alerts;");
            parts.Add("ANALYZE installed_apps;");
            parts.Add("ANALYZE benchmark_runs;");
            parts.Add("ANALYZE benchmark_score_snapshots;");
            return string.Concat(parts);
        }

        /// <summary>
        /// The FTS table is used only if it exists as a real table in sqlite_master.
        /// </summary>
        private static bool IsAlertFtsAvailable(SQLiteConnection connection)
        {
            using (var command = new SQLiteCommand("SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @name LIMIT 1;", connection))
            {
                command.Parameters.AddWithValue("@name", "alerts_fts");
                return command.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Splits the text on spaces only and requires every term as a prefix: cpu "hot becomes
        /// "cpu"* AND """hot"*. Tabs and other whitespace are kept inside terms.
        /// </summary>
        private static string BuildAlertFtsMatchQuery(string searchText)
        {
            if (string.IsNullOrWhiteSpace(searchText))
                return string.Empty;

            var terms = searchText.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (terms.Length == 0)
                return string.Empty;

            var parts = new List<string>(terms.Length);
            foreach (var term in terms)
            {
                // Escape double quotes inside the term, then double-quote the token and
                // add a prefix wildcard so each term matches as a token prefix.
                var escaped = term.Replace("\"", "\"\"");
                parts.Add("\"" + escaped + "\"*");
            }

            return string.Join(" AND ", parts);
        }

        /// <summary>
        /// Maps a row by column count: 11 or more use the ReadingSelectColumns order; 9 or 10 use a
        /// layout without TileTitle and DisplayValue whose timestamp may be text or Unix
        /// milliseconds; fewer use a five-column layout. Value and Severity are read without NULL
        /// checks, so NULL in either throws. HardwareType is always left null for callers to set.
        /// </summary>
        private static SensorReading ReadSensorRow(SQLiteDataReader reader)
        {
            if (reader.FieldCount >= 11)
            {
                return new SensorReading
                {
                    Id = reader.GetInt64(0),
                    SensorIdentifier = reader.GetString(1),
                    SensorName = reader.IsDBNull(2) ? null : reader.GetString(2),
                    TileTitle = reader.IsDBNull(3) ? null : reader.GetString(3),
                    HardwareName = reader.IsDBNull(4) ? null : reader.GetString(4),
                    SensorType = reader.IsDBNull(5) ? null : reader.GetString(5),
                    Unit = reader.IsDBNull(6) ? null : reader.GetString(6),
                    Value = reader.GetDouble(7),
                    DisplayValue = reader.IsDBNull(8) ? null : reader.GetString(8),
                    Severity = (SensorSeverity)reader.GetInt32(9),
                    Timestamp = DatabaseTimestampHelper.Parse(reader.GetString(10)),
                    HardwareType = null
                };
            }

            if (reader.FieldCount >= 9)
            {
                return new SensorReading
                {
                    Id = reader.GetInt64(0),
                    SensorIdentifier = reader.GetString(1),
                    SensorName = reader.IsDBNull(2) ? null : reader.GetString(2),
                    HardwareName = reader.IsDBNull(3) ? null : reader.GetString(3),
                    SensorType = reader.IsDBNull(4) ? null : reader.GetString(4),
                    Unit = reader.IsDBNull(5) ? null : reader.GetString(5),
                    Value = reader.GetDouble(6),
                    Severity = (SensorSeverity)reader.GetInt32(7),
                    Timestamp = ReadTimestampColumn(reader, 8),
                    HardwareType = null
                };
            }

            return new SensorReading
            {
                Id = reader.GetInt64(0),
                SensorIdentifier = reader.GetString(1),
                Value = reader.GetDouble(2),
                Severity = (SensorSeverity)reader.GetInt32(3),
                Timestamp = ReadTimestampColumn(reader, 4),
                HardwareType = null
            };
        }

        /// <summary>
        /// Must list columns in the order ReadSensorRow's 11-column layout reads them; reordering
        /// it would put values into the wrong properties.
        /// </summary>
        private const string ReadingSelectColumns =
            "Id, SensorIdentifier, SensorName, TileTitle, HardwareName, SensorType, Unit, Value, DisplayValue, Severity, Timestamp";

        /// <summary>
        /// NULL gives DateTime.MinValue, an integer is read as Unix milliseconds (0 is the Unix
        /// epoch), and anything else is parsed as formatted text.
        /// </summary>
        private static DateTime ReadTimestampColumn(SQLiteDataReader reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal))
                return DateTime.MinValue;

            var raw = reader.GetValue(ordinal);
            if (raw is long ticks)
                return DatabaseTimestampHelper.FromUnixMilliseconds(ticks);

            if (raw is int intTicks)
                return DatabaseTimestampHelper.FromUnixMilliseconds(intTicks);

            return DatabaseTimestampHelper.Parse(Convert.ToString(raw));
        }

        /// <summary>
        /// Ordinals match the nine-column SELECT used by every alert query in this class; Value,
        /// Severity and Timestamp are read without NULL checks.
        /// </summary>
        private static AlertEntry ReadAlertRow(SQLiteDataReader reader)
        {
            return new AlertEntry
            {
                Id = reader.GetInt64(0),
                SensorIdentifier = reader.GetString(1),
                SensorName = reader.IsDBNull(2) ? null : reader.GetString(2),
                HardwareName = reader.IsDBNull(3) ? null : reader.GetString(3),
                Value = reader.GetDouble(4),
                Unit = reader.IsDBNull(5) ? null : reader.GetString(5),
                Severity = (SensorSeverity)reader.GetInt32(6),
                Message = reader.IsDBNull(7) ? null : reader.GetString(7),
                Timestamp = DatabaseTimestampHelper.Parse(reader.GetString(8))
            };
        }

        /// <summary>
        /// Only real tables count here; a view with the given name returns false.
        /// </summary>
        private static bool TableExists(SQLiteConnection connection, string tableName)
        {
            using (var command = new SQLiteCommand(
                "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @name LIMIT 1;",
                connection))
            {
                command.Parameters.AddWithValue("@name", tableName);
                return command.ExecuteScalar() != null;
            }
        }

        /// <summary>New connection for user-driven SQL Admin queries (cancellable).</summary>
        private SQLiteConnection OpenAdminConnection()
        {
            // The caller owns the returned connection and must dispose it. busy_timeout=3000 makes
            // statements wait up to 3000 ms on a locked database before failing.
            var connection = new SQLiteConnection(_connectionString);
            connection.Open();
            ApplyConnectionPragmas(connection, pollWriteTuning: false);
            return connection;
        }

        /// <summary>Cached connection for high-frequency sensor polling (WAL writes).</summary>
        private SQLiteConnection GetPollWriteConnection()
        {
            // Must be called while _pollWriteSync is held. Only a null field triggers a reopen, so
            // the cached connection stays in use until DisposePollWriteConnection clears it.
            if (_pollWriteConnection != null)
                return _pollWriteConnection;

            _pollWriteConnection = new SQLiteConnection(_connectionString);
            _pollWriteConnection.Open();
            ApplyConnectionPragmas(_pollWriteConnection, pollWriteTuning: true);
            return _pollWriteConnection;
        }

        private static void ApplyConnectionPragmas(SQLiteConnection connection, bool pollWriteTuning)
        {
            var pragma = pollWriteTuning
                ? "PRAGMA synchronous=NORMAL; PRAGMA temp_store=MEMORY; PRAGMA cache_size=-64000; PRAGMA busy_timeout=5000; PRAGMA mmap_size=268435456; PRAGMA wal_autocheckpoint=4000;"
                : "PRAGMA synchronous=NORMAL; PRAGMA temp_store=MEMORY; PRAGMA cache_size=-64000; PRAGMA busy_timeout=3000;";

            using (var command = new SQLiteCommand(pragma, connection))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// Callers hold _pollWriteSync. Close and Dispose errors are ignored, and the field is
        /// nulled so a later GetPollWriteConnection opens a new connection.
        /// </summary>
        private void DisposePollWriteConnection()
        {
            if (_pollWriteConnection == null)
                return;

            try
            {
                _pollWriteConnection.Close();
            }
            catch
            {
            }

            try
            {
                _pollWriteConnection.Dispose();
            }
            catch
            {
            }

            _pollWriteConnection = null;
        }

        private static string PrepareAdminQuerySql(string sql, out bool injectedRowLimit)
        {
            // TRUNCATE TABLE alerts becomes DELETE FROM alerts; only the first match is replaced,
            // and no row limit is injected for it.
            injectedRowLimit = false;
            // SQLite has no TRUNCATE; the policy's allowed TRUNCATE [TABLE] t runs as DELETE FROM t.
            if (AdminSqlTruncateRegex.IsMatch(sql))
                return AdminSqlTruncateRegex.Replace(sql, "DELETE FROM ", 1);

            // A LIMIT anywhere in the text, even inside a string literal, a column name or a
            // subquery, counts as user-supplied, and no cap is then injected. Non-read statements,
            // PRAGMA and VALUES (which take no LIMIT) are returned unchanged.
            if (!SqlAdminPolicy.IsReadQuery(sql) || AdminSqlHasLimit(sql) || !SqlAdminPolicy.AcceptsRowLimit(sql))
                return sql;

            // "SELECT * FROM alerts;" becomes "SELECT * FROM alerts LIMIT 3001": trailing
            // whitespace and semicolons are cut first so the LIMIT lands inside the statement.
            injectedRowLimit = true;
            return sql.TrimEnd().TrimEnd(';') + " LIMIT " + (MaxAdminQueryRows + 1);
        }

        /// <summary>
        /// Blank text never counts as having a LIMIT.
        /// </summary>
        private static bool AdminSqlHasLimit(string sql)
        {
            return !string.IsNullOrWhiteSpace(sql) && AdminSqlLimitRegex.IsMatch(sql);
        }

        /// <summary>
        /// Builds a DataTable with one column per result field, its type taken from the reader with
        /// nullable types unwrapped and string used when none is reported. Rows are read until
        /// maxRows; reading one more row sets truncated and stops, so with maxRows 3000 the table
        /// keeps 3000 rows.
        /// </summary>
        private static DataTable ReadQueryResults(SQLiteDataReader reader, int maxRows, out bool truncated)
        {
            truncated = false;
            var table = new DataTable();

            for (var i = 0; i < reader.FieldCount; i++)
            {
                var fieldType = reader.GetFieldType(i) ?? typeof(string);
                // A join can return one name twice (a.Id, b.Id); the repeat gets its position.
                var name = reader.GetName(i);
                // A repeated column name gets its 1-based position appended: a second Id at field
                // index 3 becomes "Id (4)", since DataTable rejects duplicate column names.
                table.Columns.Add(table.Columns.Contains(name) ? name + " (" + (i + 1) + ")" : name,
                    Nullable.GetUnderlyingType(fieldType) ?? fieldType);
            }

            table.BeginLoadData();
            try
            {
                var count = 0;
                while (reader.Read())
                {
                    // The row counter rises before the check, so the row that exceeds maxRows is
                    // read from the reader but never added to the table.
                    count++;
                    if (count > maxRows)
                    {
                        truncated = true;
                        break;
                    }

                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    table.Rows.Add(row);
                }
            }
            finally
            {
                table.EndLoadData();
            }

            return table;
        }
    }
}

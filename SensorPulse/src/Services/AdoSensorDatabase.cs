/*
 * Provides the SQL Server and Oracle storage for settings, sensor readings and alerts, with every
 * row scoped to InstallationIdentity.Id. All methods share one lazily opened connection from
 * OpenConnection and run their commands while holding _sync. P and the provider checks choose the
 * parameter prefix for each dialect: ':' for Oracle and '@' for SQL Server. Readings are spread
 * over per-hardware tables chosen by HardwareReadingTables.ResolveTable, while alerts go to a
 * single alerts table. ReadSensorRow and ReadAlertRow map rows back by fixed column position, so
 * they depend on the SELECT lists staying in the same order.
 */
using SensorPulse.Helpers;
using SensorPulse.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace SensorPulse.Services
{
    /// <summary>
    /// Central database access for SQL Server and Oracle installations.
    /// </summary>
    internal sealed class AdoSensorDatabase : IDisposable
    {
        /// <summary>
        /// Holds the result of config.Clone() rather than the caller's instance, so the provider
        /// and connection details are read from that copy.
        /// </summary>
        private readonly DatabaseProviderConfig _config;
        /// <summary>
        /// This single connection is shared by every method. It stays null until the first
        /// OpenConnection call and is reset to null by Dispose.
        /// </summary>
        private DbConnection _connection;
        /// <summary>
        /// Guards creation of _connection and every command run on it. Monitor locks are reentrant,
        /// so a method that holds _sync can still call OpenConnection, which takes the same lock.
        /// </summary>
        private readonly object _sync = new object();

        public AdoSensorDatabase(DatabaseProviderConfig config)
        {
            // A null config throws before the provider check runs. SQLite configs are rejected
            // because this class only builds SQL Server and Oracle SQL.
            _config = config?.Clone() ?? throw new ArgumentNullException(nameof(config));
            if (_config.Provider == DatabaseProviderKind.Sqlite)
                throw new ArgumentException("AdoSensorDatabase is only for SQL Server/Oracle.", nameof(config));
        }

        public DatabaseProviderKind Provider => _config.Provider;
        public string DisplayPath => _config.Describe();

        /// <summary>
        /// Opens the shared connection if it is not already open, then lets RemoteSchemaInstaller
        /// ensure the schema for this provider on that same connection.
        /// </summary>
        public void Initialize()
        {
            var connection = OpenConnection();
            RemoteSchemaInstaller.EnsureSchema(connection, _config.Provider);
        }

        public string GetSetting(string key, string defaultValue = null)
        {
            lock (_sync)
            using (var cmd = OpenConnection().CreateCommand())
            {
                // Oracle quotes the Key and Value column names with double quotes and SQL Server
                // uses brackets. The parameter names below follow each dialect: bare for Oracle
                // and '@'-prefixed for SQL Server.
                cmd.CommandText = _config.Provider == DatabaseProviderKind.Oracle
                    ? "SELECT \"Value\" FROM settings WHERE \"Key\" = :key AND \"InstallationId\" = :iid"
                    : "SELECT [Value] FROM settings WHERE [Key] = @key AND InstallationId = @iid";
                DatabaseSqlHelper.AddParameter(cmd, _config.Provider == DatabaseProviderKind.Oracle ? "key" : "@key", key);
                DatabaseSqlHelper.AddParameter(cmd, _config.Provider == DatabaseProviderKind.Oracle ? "iid" : "@iid", InstallationIdentity.Id);
                var value = cmd.ExecuteScalar();
                // Both a missing row (null) and a NULL column (DBNull) return defaultValue, so a
                // stored NULL cannot be told apart from an absent key.
                return value == null || value == DBNull.Value ? defaultValue : Convert.ToString(value);
            }
        }

        /// <summary>
        /// Writes or replaces one setting for this installation using the SQL from
        /// BuildUpsertSettingsSql. A null value is stored as an empty string, so a later GetSetting
        /// returns "" rather than its default.
        /// </summary>
        public void SetSetting(string key, string value)
        {
            lock (_sync)
            using (var cmd = OpenConnection().CreateCommand())
            {
                cmd.CommandText = DatabaseSqlHelper.BuildUpsertSettingsSql(_config.Provider);

                if (_config.Provider == DatabaseProviderKind.Oracle)
                {
                    DatabaseSqlHelper.AddParameter(cmd, "iid", InstallationIdentity.Id);
                    DatabaseSqlHelper.AddParameter(cmd, "key", key);
                    DatabaseSqlHelper.AddParameter(cmd, "value", value ?? string.Empty);
                }
                else
                {
                    DatabaseSqlHelper.AddParameter(cmd, "@iid", InstallationIdentity.Id);
                    DatabaseSqlHelper.AddParameter(cmd, "@key", key);
                    DatabaseSqlHelper.AddParameter(cmd, "@value", value ?? string.Empty);
                }

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns every setting whose key begins with prefix. A null or empty prefix returns an
        /// empty dictionary without querying.
        /// </summary>
        public Dictionary<string, string> GetSettingsWithPrefix(string prefix)
        {
            var results = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(prefix)) return results;

            lock (_sync)
            using (var cmd = OpenConnection().CreateCommand())
            {
                if (_config.Provider == DatabaseProviderKind.Oracle)
                {
                    cmd.CommandText = @"SELECT ""Key"", ""Value"" FROM settings WHERE ""InstallationId"" = :iid AND ""Key"" LIKE :pattern";
                    DatabaseSqlHelper.AddParameter(cmd, "iid", InstallationIdentity.Id);
                    // The pattern is prefix + "%", so prefix "tile." matches keys such as
                    // "tile.cpu". A '%' or '_' inside prefix itself also works as a LIKE wildcard.
                    DatabaseSqlHelper.AddParameter(cmd, "pattern", prefix + "%");
                }
                else
                {
                    cmd.CommandText = @"SELECT [Key], [Value] FROM settings WHERE InstallationId = @iid AND [Key] LIKE @pattern";
                    DatabaseSqlHelper.AddParameter(cmd, "@iid", InstallationIdentity.Id);
                    DatabaseSqlHelper.AddParameter(cmd, "@pattern", prefix + "%");
                }

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var key = Convert.ToString(reader.GetValue(0)) ?? string.Empty;
                        var value = reader.IsDBNull(1) ? string.Empty : Convert.ToString(reader.GetValue(1));
                        // Keys are compared ordinally, so keys that differ only in case stay as
                        // separate entries. If the same key comes back twice, the last row wins.
                        results[key] = value;
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Inserts a batch of readings in one transaction across all the tables involved.
        /// </summary>
        public void SaveReadings(IEnumerable<SensorReading> readings)
        {
            if (readings == null) return;

            // Readings are grouped by target table so that each table needs only one prepared
            // insert command. For example, two CPU readings and one GPU reading would give two
            // groups.
            var grouped = new Dictionary<string, List<SensorReading>>(StringComparer.Ordinal);
            foreach (var reading in readings)
            {
                // Null readings and readings without a SensorIdentifier are dropped silently.
                if (reading == null || string.IsNullOrEmpty(reading.SensorIdentifier)) continue;
                var table = HardwareReadingTables.ResolveTable(reading.HardwareType, reading.SensorIdentifier);
                if (!grouped.TryGetValue(table, out var list))
                {
                    list = new List<SensorReading>();
                    grouped[table] = list;
                }

                list.Add(reading);
            }

            // If every reading was filtered out, the method returns before opening a connection or
            // starting a transaction.
            if (grouped.Count == 0) return;

            // The lock serialises every command on the shared connection, reads included.
            lock (_sync)
            {
                var connection = OpenConnection();
                // Every table's inserts belong to this one transaction. If any insert throws,
                // Commit is never reached and none of the batch is committed.
                using (var tx = connection.BeginTransaction())
                {
                    foreach (var kv in grouped)
                    {
                        using (var insert = connection.CreateCommand())
                        {
                            insert.Transaction = tx;
                            insert.CommandText =
                                $"INSERT INTO {SqlSafe.RequireTable(kv.Key)} (InstallationId, SensorIdentifier, SensorName, TileTitle, HardwareName, SensorType, Unit, Value, DisplayValue, Severity, Timestamp) " +
                                $"VALUES ({P("@iid")}, {P("@id")}, {P("@name")}, {P("@title")}, {P("@hw")}, {P("@type")}, {P("@unit")}, {P("@val")}, {P("@display")}, {P("@sev")}, {P("@ts")})";
                            // The parameters are added once in this order with placeholder values.
                            // The loop below sets them by index, so Parameters[0..10] must stay
                            // aligned with this order.
                            DatabaseSqlHelper.AddParameter(insert, "@iid", InstallationIdentity.Id);
                            DatabaseSqlHelper.AddParameter(insert, "@id", null);
                            DatabaseSqlHelper.AddParameter(insert, "@name", null);
                            DatabaseSqlHelper.AddParameter(insert, "@title", null);
                            DatabaseSqlHelper.AddParameter(insert, "@hw", null);
                            DatabaseSqlHelper.AddParameter(insert, "@type", null);
                            DatabaseSqlHelper.AddParameter(insert, "@unit", null);
                            DatabaseSqlHelper.AddParameter(insert, "@val", null);
                            DatabaseSqlHelper.AddParameter(insert, "@display", null);
                            DatabaseSqlHelper.AddParameter(insert, "@sev", null);
                            DatabaseSqlHelper.AddParameter(insert, "@ts", null);

                            foreach (var r in kv.Value)
                            {
                                insert.Parameters[0].Value = InstallationIdentity.Id;
                                insert.Parameters[1].Value = r.SensorIdentifier;
                                insert.Parameters[2].Value = r.SensorName ?? string.Empty;
                                // A missing TileTitle falls back to SensorName, and then to an
                                // empty string.
                                insert.Parameters[3].Value = r.TileTitle ?? r.SensorName ?? string.Empty;
                                insert.Parameters[4].Value = r.HardwareName ?? string.Empty;
                                insert.Parameters[5].Value = r.SensorType ?? string.Empty;
                                insert.Parameters[6].Value = r.Unit ?? string.Empty;
                                insert.Parameters[7].Value = r.Value;
                                insert.Parameters[8].Value = r.DisplayValue ?? string.Empty;
                                // The severity enum is stored as its integer value, and
                                // ReadSensorRow casts it back.
                                insert.Parameters[9].Value = (int)r.Severity;
                                insert.Parameters[10].Value = DatabaseTimestampHelper.Format(r.Timestamp);
                                insert.ExecuteNonQuery();
                            }
                        }
                    }
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Returns the newest limit readings for one sensor, ordered oldest to newest.
        /// </summary>
        public List<SensorReading> GetRecentReadings(string sensorIdentifier, string hardwareType, int limit)
        {
            // The initial capacity is capped at 64, so a large limit does not reserve a large list
            // before any rows arrive.
            var result = new List<SensorReading>(System.Math.Min(limit, 64));
            var table = HardwareReadingTables.ResolveTable(hardwareType, sensorIdentifier);

            lock (_sync)
            using (var cmd = OpenConnection().CreateCommand())
            {
                var sql =
                    $"SELECT Id, SensorIdentifier, SensorName, TileTitle, HardwareName, SensorType, Unit, Value, DisplayValue, Severity, Timestamp FROM {SqlSafe.RequireTable(table)} " +
                    $"WHERE SensorIdentifier = {P("@id")} AND InstallationId = {P("@iid")} " +
                    $"ORDER BY Timestamp DESC";
                // The query sorts newest first so that the provider-specific limit keeps the
                // latest rows.
                cmd.CommandText = DatabaseSqlHelper.ApplyLimit(_config.Provider, sql, limit);
                DatabaseSqlHelper.AddParameter(cmd, "@id", sensorIdentifier);
                DatabaseSqlHelper.AddParameter(cmd, "@iid", InstallationIdentity.Id);

                using (var reader = cmd.ExecuteReader())
                {
                    var buffer = new List<SensorReading>();
                    while (reader.Read())
                    {
                        buffer.Add(ReadSensorRow(reader));
                    }

                    // Reversing turns the newest-first rows into chronological order. With limit 3
                    // and readings at 10:00 through 10:05, the rows read are 10:05, 10:04 and
                    // 10:03, and the result is 10:03, 10:04, 10:05.
                    buffer.Reverse();
                    result.AddRange(buffer);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns one sensor's readings with timestamps from since to until, both ends included,
        /// in ascending order.
        /// </summary>
        public List<SensorReading> GetReadingsRange(string sensorIdentifier, string hardwareType, DateTime since, DateTime until)
        {
            var result = new List<SensorReading>();
            var table = HardwareReadingTables.ResolveTable(hardwareType, sensorIdentifier);
            lock (_sync)
            using (var cmd = OpenConnection().CreateCommand())
            {
                var sql =
                    $"SELECT Id, SensorIdentifier, SensorName, TileTitle, HardwareName, SensorType, Unit, Value, DisplayValue, Severity, Timestamp FROM {SqlSafe.RequireTable(table)} " +
                    $"WHERE SensorIdentifier = {P("@id")} AND InstallationId = {P("@iid")} " +
                    $"AND Timestamp >= {P("@since")} AND Timestamp <= {P("@until")} ORDER BY Timestamp ASC";
                // The result is capped at 200000 rows. Because the sort is ascending, the cap
                // keeps the earliest rows in the range.
                cmd.CommandText = DatabaseSqlHelper.ApplyLimit(_config.Provider, sql, 200000);
                DatabaseSqlHelper.AddParameter(cmd, "@id", sensorIdentifier);
                DatabaseSqlHelper.AddParameter(cmd, "@iid", InstallationIdentity.Id);
                // The bounds are formatted by DatabaseTimestampHelper in the same way SaveReadings
                // stores Timestamp, so they compare against the stored values in that form.
                DatabaseSqlHelper.AddParameter(cmd, "@since", DatabaseTimestampHelper.Format(since));
                DatabaseSqlHelper.AddParameter(cmd, "@until", DatabaseTimestampHelper.Format(until));

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        result.Add(ReadSensorRow(reader));
                }
            }

            return result;
        }

        public List<SensorReading> GetReadings(string sensorIdentifier, string hardwareType, DateTime since)
        {
            // The upper bound is one day past the current UTC time, so readings stamped slightly
            // in the future are still included.
            return GetReadingsRange(sensorIdentifier, hardwareType, since, DateTime.UtcNow.AddDays(1));
        }

        /// <summary>
        /// Inserts all non-null alerts in one transaction with a single reused command. An empty
        /// sequence still commits an empty transaction.
        /// </summary>
        public void SaveAlerts(IEnumerable<AlertEntry> alerts)
        {
            if (alerts == null) return;

            var connection = OpenConnection();
            lock (_sync)
            using (var tx = connection.BeginTransaction())
            using (var insert = connection.CreateCommand())
            {
                insert.Transaction = tx;
                insert.CommandText =
                    $"INSERT INTO alerts (InstallationId, SensorIdentifier, SensorName, HardwareName, Value, Unit, Severity, Message, Timestamp) " +
                    $"VALUES ({P("@iid")}, {P("@id")}, {P("@name")}, {P("@hw")}, {P("@val")}, {P("@unit")}, {P("@sev")}, {P("@msg")}, {P("@ts")})";
                DatabaseSqlHelper.AddParameter(insert, "@iid", InstallationIdentity.Id);
                DatabaseSqlHelper.AddParameter(insert, "@id", null);
                DatabaseSqlHelper.AddParameter(insert, "@name", null);
                DatabaseSqlHelper.AddParameter(insert, "@hw", null);
                DatabaseSqlHelper.AddParameter(insert, "@val", null);
                DatabaseSqlHelper.AddParameter(insert, "@unit", null);
                DatabaseSqlHelper.AddParameter(insert, "@sev", null);
                DatabaseSqlHelper.AddParameter(insert, "@msg", null);
                DatabaseSqlHelper.AddParameter(insert, "@ts", null);

                // Parameters are rebound by index in the same order they were added above. Null
                // text fields become empty strings.
                foreach (var alert in alerts)
                {
                    if (alert == null) continue;
                    insert.Parameters[0].Value = InstallationIdentity.Id;
                    insert.Parameters[1].Value = alert.SensorIdentifier ?? string.Empty;
                    insert.Parameters[2].Value = alert.SensorName ?? string.Empty;
                    insert.Parameters[3].Value = alert.HardwareName ?? string.Empty;
                    insert.Parameters[4].Value = alert.Value;
                    insert.Parameters[5].Value = alert.Unit ?? string.Empty;
                    insert.Parameters[6].Value = (int)alert.Severity;
                    insert.Parameters[7].Value = alert.Message ?? string.Empty;
                    insert.Parameters[8].Value = DatabaseTimestampHelper.Format(alert.Timestamp);
                    insert.ExecuteNonQuery();
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Returns this installation's alerts from the last days days, newest first, limited to
        /// limit rows.
        /// </summary>
        public List<AlertEntry> GetRecentAlerts(int days, int limit)
        {
            var results = new List<AlertEntry>();
            // days is raised to at least 1, so a value of 0 or less still looks back one day.
            var since = DateTime.UtcNow.AddDays(-Math.Max(1, days));

            lock (_sync)
            using (var cmd = OpenConnection().CreateCommand())
            {
                var sql =
                    $"SELECT Id, SensorIdentifier, SensorName, HardwareName, Value, Unit, Severity, Message, Timestamp FROM alerts " +
                    $"WHERE InstallationId = {P("@iid")} AND Timestamp >= {P("@since")} ORDER BY Timestamp DESC";
                cmd.CommandText = DatabaseSqlHelper.ApplyLimit(_config.Provider, sql, limit);
                DatabaseSqlHelper.AddParameter(cmd, "@iid", InstallationIdentity.Id);
                DatabaseSqlHelper.AddParameter(cmd, "@since", DatabaseTimestampHelper.Format(since));

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        results.Add(ReadAlertRow(reader));
                }
            }

            return results;
        }

        /// <summary>
        /// Deletes this installation's readings and alerts older than the retention window and
        /// returns the total number of rows removed.
        /// </summary>
        public int PurgeOldData(TimeSpan retention)
        {
            // The cutoff is computed once, so every table uses the same boundary. With a 7-day
            // retention, rows stamped more than 7 days before now are deleted, while a row exactly
            // at the cutoff is kept.
            var cutoff = DatabaseTimestampHelper.Format(DateTime.UtcNow - retention);
            var removed = 0;
            var connection = OpenConnection();

            lock (_sync)
            foreach (var table in HardwareReadingTables.All.Concat(new[] { "alerts" }))
            {
                using (var delete = connection.CreateCommand())
                {
                    delete.CommandText = $"DELETE FROM {SqlSafe.RequireTable(table)} WHERE InstallationId = {P("@iid")} AND Timestamp < {P("@cutoff")}";
                    DatabaseSqlHelper.AddParameter(delete, "@iid", InstallationIdentity.Id);
                    DatabaseSqlHelper.AddParameter(delete, "@cutoff", cutoff);
                    removed += delete.ExecuteNonQuery();
                }
            }

            return removed;
        }

        /// <summary>
        /// Close and Dispose failures are swallowed so that Dispose itself never throws. The field
        /// is cleared in every case, and a later call to any method would open a new connection.
        /// </summary>
        public void Dispose()
        {
            if (_connection == null) return;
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

            _connection = null;
        }

        private string P(string name)
        {
            var clean = name.TrimStart('@', ':');
            return _config.Provider == DatabaseProviderKind.Oracle ? ":" + clean
                : "@" + clean;
        }

        /// <summary>
        /// This is double-checked creation. The first check avoids taking the lock once the
        /// connection exists, and the second check stops two threads from each opening a
        /// connection.
        /// </summary>
        private DbConnection OpenConnection()
        {
            if (_connection != null) return _connection;
            lock (_sync)
            {
                if (_connection != null) return _connection;
                var connection = DatabaseConnectionFactory.CreateConnection(_config);
                connection.Open();
                _connection = connection;
                return _connection;
            }
        }

        /// <summary>
        /// The column ordinals follow the SELECT lists in GetRecentReadings and GetReadingsRange.
        /// NULL text columns become empty strings, and numbers are converted with the invariant
        /// culture.
        /// </summary>
        private static SensorReading ReadSensorRow(IDataRecord reader)
        {
            return new SensorReading
            {
                Id = Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture),
                SensorIdentifier = Convert.ToString(reader.GetValue(1)),
                SensorName = reader.IsDBNull(2) ? string.Empty : Convert.ToString(reader.GetValue(2)),
                TileTitle = reader.IsDBNull(3) ? string.Empty : Convert.ToString(reader.GetValue(3)),
                HardwareName = reader.IsDBNull(4) ? string.Empty : Convert.ToString(reader.GetValue(4)),
                SensorType = reader.IsDBNull(5) ? string.Empty : Convert.ToString(reader.GetValue(5)),
                Unit = reader.IsDBNull(6) ? string.Empty : Convert.ToString(reader.GetValue(6)),
                Value = Convert.ToDouble(reader.GetValue(7), CultureInfo.InvariantCulture),
                DisplayValue = reader.IsDBNull(8) ? string.Empty : Convert.ToString(reader.GetValue(8)),
                Severity = (SensorSeverity)Convert.ToInt32(reader.GetValue(9), CultureInfo.InvariantCulture),
                Timestamp = DatabaseTimestampHelper.Parse(Convert.ToString(reader.GetValue(10)))
            };
        }

        /// <summary>
        /// The column ordinals follow the SELECT list in GetRecentAlerts, with the same
        /// NULL-to-empty handling as ReadSensorRow.
        /// </summary>
        private static AlertEntry ReadAlertRow(IDataRecord reader)
        {
            return new AlertEntry
            {
                Id = Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture),
                SensorIdentifier = Convert.ToString(reader.GetValue(1)),
                SensorName = reader.IsDBNull(2) ? string.Empty : Convert.ToString(reader.GetValue(2)),
                HardwareName = reader.IsDBNull(3) ? string.Empty : Convert.ToString(reader.GetValue(3)),
                Value = Convert.ToDouble(reader.GetValue(4), CultureInfo.InvariantCulture),
                Unit = reader.IsDBNull(5) ? string.Empty : Convert.ToString(reader.GetValue(5)),
                Severity = (SensorSeverity)Convert.ToInt32(reader.GetValue(6), CultureInfo.InvariantCulture),
                Message = reader.IsDBNull(7) ? string.Empty : Convert.ToString(reader.GetValue(7)),
                Timestamp = DatabaseTimestampHelper.Parse(Convert.ToString(reader.GetValue(8)))
            };
        }
    }
}

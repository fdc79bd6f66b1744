using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services
{
    /// <summary>
    /// Holds no state beyond constants, so every call works only through the connection passed in;
    /// the caller opens it beforehand and closes it afterwards.
    /// </summary>
    internal static class DatabaseSchemaMigrator
    {
        /// <summary>
        /// A database whose stored version is this value or higher takes the repair-only branch.
        /// The last migration step is guarded by this constant rather than by a literal, so raising
        /// it also makes MigrateV12ToV13 run for files at the old value.
        /// </summary>
        public const int CurrentSchemaVersion = 13;
        /// <summary>
        /// Settings key whose value is the version as integer text; GetSchemaVersion reads it and
        /// SetSchemaVersion writes it.
        /// </summary>
        private const string SchemaVersionKey = "DbSchemaVersion";
        /// <summary>
        /// Settings key set to "1" once BackfillReadingDisplayFields has scanned the reading
        /// tables; unlike the version, it is stored under the current installation's id, so each
        /// installation runs its own backfill once.
        /// </summary>
        private const string DisplayFieldsBackfillKey = "DbDisplayFieldsBackfilled";
        /// <summary>
        /// InstallationId value under which the schema version is written, so the version is shared
        /// by every installation using the file; GetSchemaVersion prefers this row over the current
        /// installation's row.
        /// </summary>
        private const string SystemInstallationId = "system";

        /// <summary>
        /// Expects an open connection. Example: a stored version of 5 passes the thresholds below
        /// 2, 3, 4 and 5 without running them, then runs MigrateV5ToV6 through MigrateV12ToV13 in
        /// order, records 13 and repairs the base tables.
        /// </summary>
        public static void EnsureCurrentSchema(SQLiteConnection connection)
        {
            // Comes back as 0 when there is no settings table, no version row, a NULL value or
            // text that does not parse as an integer.
            int version = GetSchemaVersion(connection);
            // The version is not rewritten on this branch, so a file stamped with a number above
            // CurrentSchemaVersion keeps that number.
            if (version >= CurrentSchemaVersion)
            {
                // Existing tables gain their InstallationId column and composite settings key
                // before EnsureBaseTables creates whatever tables are still missing.
                EnsureInstallationIdSchema(connection);
                EnsureBaseTables(connection);
                return;
            }

            // A file with no version and none of the known data tables is treated as new and gets
            // the newest layout directly. A file that holds data but no settings table also
            // reports 0, yet fails this test and runs every step below.
            if (version == 0 && !HasAnyUserDataTables(connection))
            {
                EnsureBaseTables(connection);
                // NeedsInstallationIdMigration decides whether any of the tables just created
                // still needs tagging; when none does this call returns without changes.
                EnsureInstallationIdSchema(connection);
                // EnsureBaseTables has just created settings, so this upsert has a table to write
                // into.
                SetSchemaVersion(connection, CurrentSchemaVersion);
                return;
            }

            // Each v1 conversion runs only when its legacy column shape is present, so a v1 file
            // missing one of the two tables still passes through.
            if (version < 2)
            {
                if (TableExists(connection, "Readings")
                    && ColumnExists(connection, "Readings", "SensorIdentifier"))
                {
                    // Readings still carries the sensor identifier as text on every row.
                    MigrateReadingsV1ToV2(connection);
                }

                if (TableExists(connection, "Alerts")
                    && ColumnExists(connection, "Alerts", "Timestamp"))
                {
                    // Alerts still stores its time in a text Timestamp column rather than
                    // TimestampMs.
                    MigrateAlertsTimestamps(connection);
                }

                // Only the local copy changes; nothing is written to the settings table until
                // every step below has finished.
                version = 2;
            }

            // The v3 split needs both tables produced by the v2 layout; without them the step is
            // skipped and the later steps work on whatever tables exist.
            if (version < 3 && TableExists(connection, "Readings") && TableExists(connection, "Sensors"))
                MigrateReadingsV2ToV3(connection);

            // From here each step is chosen by its threshold alone and checks for its own tables
            // internally.
            if (version < 4)
                MigrateLowercaseTableNames(connection);

            if (version < 5)
                MigrateV4ToV5(connection);

            if (version < 6)
                MigrateV5ToV6(connection);

            // Converts every millisecond timestamp column to text and rebuilds indexes and views
            // around the converted tables.
            if (version < 7)
                MigrateV6ToV7(connection);

            // Steps 8, 9 and 10 call the same column check, so a file below 8 runs it three times
            // and the later runs find nothing left to add.
            if (version < 8)
                MigrateV7ToV8(connection);

            if (version < 9)
                MigrateV8ToV9(connection);

            if (version < 10)
                MigrateV9ToV10(connection);

            // Adds performance indexes and the alert full-text table, then rebuilds views.
            if (version < 11)
                MigrateV10ToV11(connection);

            // Removes settings rows whose key starts with "License.".
            if (version < 12)
                MigrateV11ToV12(connection);

            // Tags every table with InstallationId and moves settings to the composite
            // (InstallationId, Key) key.
            if (version < CurrentSchemaVersion)
                MigrateV12ToV13(connection);

            // Recorded before EnsureBaseTables when a settings table exists, and again after it,
            // because that call creates settings when it is missing. If that call throws, the
            // version already says current, and the next start repairs the database through the
            // version >= Current branch.
            SetSchemaVersion(connection, CurrentSchemaVersion);
            EnsureBaseTables(connection);
            SetSchemaVersion(connection, CurrentSchemaVersion);
        }

        /// <summary>
        /// Splits the v1 Readings table, which repeats the sensor identifier text on every row,
        /// into a Sensors lookup table and Readings_v2 rows referencing it by integer id,
        /// converting each legacy timestamp into TimestampMs. All of it runs in one transaction, so
        /// an exception before Commit leaves the original Readings table in place when tx is
        /// disposed.
        /// </summary>
        private static void MigrateReadingsV1ToV2(SQLiteConnection connection)
        {
            using (var tx = connection.BeginTransaction())
            {
                Execute(connection, tx, @"
                    CREATE TABLE IF NOT EXISTS Sensors (
                        Id         INTEGER PRIMARY KEY AUTOINCREMENT,
                        Identifier TEXT    NOT NULL UNIQUE
                    );");

                Execute(connection, tx, @"
                    CREATE TABLE IF NOT EXISTS Readings_v2 (
                        Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                        SensorId    INTEGER NOT NULL,
                        Value       REAL    NOT NULL,
                        Severity    INTEGER NOT NULL,
                        TimestampMs INTEGER NOT NULL,
                        FOREIGN KEY (SensorId) REFERENCES Sensors(Id)
                    );");

                // Remembers the Sensors.Id already resolved for each identifier, so each distinct
                // identifier costs one insert and one lookup. Ordinal comparison matches SQLite's
                // default case-sensitive comparison on the UNIQUE column, so "CPU" and "cpu"
                // become separate sensors in both places.
                var sensorByIdentifier = new Dictionary<string, int>(StringComparer.Ordinal);

                // Reading in Id order makes the new AUTOINCREMENT ids follow the original row
                // order.
                using (var select = new SQLiteCommand(
                    @"SELECT SensorIdentifier, Value, Severity, Timestamp FROM Readings ORDER BY Id;",
                    connection))
                {
                    // Every command in this block is bound to tx so its reads and writes belong to
                    // the same transaction as the rebuild.
                    select.Transaction = tx;
                    using (var reader = select.ExecuteReader())
                    using (var insertSensor = new SQLiteCommand(
                        @"INSERT OR IGNORE INTO Sensors (Identifier) VALUES (@id);", connection))
                    using (var selectSensorId = new SQLiteCommand(
                        @"SELECT Id FROM Sensors WHERE Identifier = @id;", connection))
                    using (var insertReading = new SQLiteCommand(
                        @"INSERT INTO Readings_v2 (SensorId, Value, Severity, TimestampMs)
                          VALUES (@sensorId, @val, @sev, @ts);", connection))
                    {
                        insertSensor.Transaction = tx;
                        selectSensorId.Transaction = tx;
                        insertReading.Transaction = tx;

                        // Parameters are created once and refilled for each row, so the three
                        // commands are built once for the whole copy.
                        var idParam = insertSensor.Parameters.Add("@id", System.Data.DbType.String);
                        var selIdParam = selectSensorId.Parameters.Add("@id", System.Data.DbType.String);
                        var sensorRef = insertReading.Parameters.Add("@sensorId", System.Data.DbType.Int32);
                        var val = insertReading.Parameters.Add("@val", System.Data.DbType.Double);
                        var sev = insertReading.Parameters.Add("@sev", System.Data.DbType.Int32);
                        var ts = insertReading.Parameters.Add("@ts", System.Data.DbType.Int64);

                        while (reader.Read())
                        {
                            var identifier = reader.GetString(0);

                            int sensorId;
                            if (!sensorByIdentifier.TryGetValue(identifier, out sensorId))
                            {
                                idParam.Value = identifier;
                                // INSERT OR IGNORE leaves an existing row for the identifier
                                // untouched, so the id is fetched by a separate SELECT either way.
                                insertSensor.ExecuteNonQuery();

                                selIdParam.Value = identifier;
                                sensorId = Convert.ToInt32(selectSensorId.ExecuteScalar());
                                sensorByIdentifier[identifier] = sensorId;
                            }

                            sensorRef.Value = sensorId;
                            val.Value = reader.GetDouble(1);
                            sev.Value = reader.GetInt32(2);
                            // The legacy text timestamp is turned by DatabaseTimestampHelper into
                            // the Int64 value stored in TimestampMs.
                            ts.Value = DatabaseTimestampHelper.ParseLegacyTimestamp(reader.GetString(3));

                            insertReading.ExecuteNonQuery();
                        }
                    }
                }

                // The old table is dropped and the copy renamed only after every row has been
                // written, inside the same transaction.
                Execute(connection, tx, "DROP TABLE Readings;");
                Execute(connection, tx, "ALTER TABLE Readings_v2 RENAME TO Readings;");
                // Indexes are created after the rename so they are attached to the final table
                // name.
                Execute(connection, tx, "CREATE INDEX IF NOT EXISTS IX_Readings_Sensor_Time ON Readings (SensorId, TimestampMs);");
                Execute(connection, tx, "CREATE INDEX IF NOT EXISTS IX_Readings_Timestamp ON Readings (TimestampMs);");

                tx.Commit();
            }
        }

        /// <summary>
        /// Spreads the normalized Readings rows over one table per name in
        /// HardwareReadingTables.All, keyed again by the identifier text with TimestampMs kept as
        /// is, then drops Readings and Sensors. The inner join copies only readings whose SensorId
        /// has a matching Sensors row; any others are not copied and go away with the dropped
        /// table.
        /// </summary>
        private static void MigrateReadingsV2ToV3(SQLiteConnection connection)
        {
            using (var tx = connection.BeginTransaction())
            {
                foreach (var table in HardwareReadingTables.All)
                {
                    // Creates each destination in the v3 shape with a TimestampMs column and
                    // indexes it on (SensorIdentifier, TimestampMs) and on TimestampMs.
                    Execute(connection, tx, HardwareReadingTables.GetLegacyV3ReadingTableSql(table));
                    Execute(connection, tx, "CREATE INDEX IF NOT EXISTS ix_" + table + "_sensor_time ON " + table + " (SensorIdentifier, TimestampMs);");
                    Execute(connection, tx, "CREATE INDEX IF NOT EXISTS ix_" + table + "_timestamp ON " + table + " (TimestampMs);");
                }

                using (var select = new SQLiteCommand(
                    @"SELECT s.Identifier, r.Value, r.Severity, r.TimestampMs
                      FROM Readings r INNER JOIN Sensors s ON s.Id = r.SensorId
                      ORDER BY r.Id;", connection))
                {
                    select.Transaction = tx;
                    using (var reader = select.ExecuteReader())
                    {
                        // One insert command per destination table, built the first time a row is
                        // routed to it and reused for every later row.
                        var insertCache = new Dictionary<string, SQLiteCommand>(StringComparer.Ordinal);
                        try
                        {
                            while (reader.Read())
                            {
                            var identifier = reader.GetString(0);
                            // The destination table is chosen by ResolveTableForIdentifier from
                            // the identifier alone.
                            var table = HardwareReadingTables.ResolveTableForIdentifier(identifier);
                            SQLiteCommand cmdInsert;
                            if (!insertCache.TryGetValue(table, out cmdInsert))
                            {
                                cmdInsert = new SQLiteCommand(
                                    @"INSERT INTO " + table + @" (SensorIdentifier, Value, Severity, TimestampMs)
                                      VALUES (@id, @val, @sev, @ts);", connection);
                                cmdInsert.Transaction = tx;
                                cmdInsert.Parameters.Add("@id", System.Data.DbType.String);
                                cmdInsert.Parameters.Add("@val", System.Data.DbType.Double);
                                cmdInsert.Parameters.Add("@sev", System.Data.DbType.Int32);
                                cmdInsert.Parameters.Add("@ts", System.Data.DbType.Int64);
                                insertCache[table] = cmdInsert;
                            }

                            cmdInsert.Parameters["@id"].Value = identifier;
                            cmdInsert.Parameters["@val"].Value = reader.GetDouble(1);
                            cmdInsert.Parameters["@sev"].Value = reader.GetInt32(2);
                            cmdInsert.Parameters["@ts"].Value = reader.GetInt64(3);
                            cmdInsert.ExecuteNonQuery();
                            }
                        }
                        finally
                        {
                            // Cached commands are disposed even when a row fails; the exception
                            // then leaves tx uncommitted, so the split is rolled back.
                            foreach (var cmd in insertCache.Values)
                                cmd.Dispose();
                        }
                    }
                }

                // Both source tables are dropped only after every row has been copied.
                Execute(connection, tx, "DROP TABLE Readings;");
                Execute(connection, tx, "DROP TABLE Sensors;");

                tx.Commit();
            }
        }

        /// <summary>
        /// Rebuilds the v1 Alerts table so the text Timestamp becomes TimestampMs, replacing NULL
        /// text columns with empty strings. The original Id values are not copied, so alerts
        /// receive new ids in their original order.
        /// </summary>
        private static void MigrateAlertsTimestamps(SQLiteConnection connection)
        {
            using (var tx = connection.BeginTransaction())
            {
                Execute(connection, tx, @"
                    CREATE TABLE IF NOT EXISTS Alerts_v2 (
                        Id               INTEGER PRIMARY KEY AUTOINCREMENT,
                        SensorIdentifier TEXT    NOT NULL,
                        SensorName       TEXT,
                        HardwareName     TEXT,
                        Value            REAL    NOT NULL,
                        Unit             TEXT,
                        Severity         INTEGER NOT NULL,
                        Message          TEXT,
                        TimestampMs      INTEGER NOT NULL
                    );");

                using (var select = new SQLiteCommand(
                    @"SELECT SensorIdentifier, SensorName, HardwareName, Value, Unit, Severity, Message, Timestamp
                      FROM Alerts ORDER BY Id;", connection))
                {
                    select.Transaction = tx;
                    using (var reader = select.ExecuteReader())
                    using (var insert = new SQLiteCommand(
                        @"INSERT INTO Alerts_v2 (SensorIdentifier, SensorName, HardwareName, Value, Unit, Severity, Message, TimestampMs)
                          VALUES (@id, @name, @hw, @val, @unit, @sev, @msg, @ts);", connection))
                    {
                        insert.Transaction = tx;
                        var id = insert.Parameters.Add("@id", System.Data.DbType.String);
                        var name = insert.Parameters.Add("@name", System.Data.DbType.String);
                        var hw = insert.Parameters.Add("@hw", System.Data.DbType.String);
                        var val = insert.Parameters.Add("@val", System.Data.DbType.Double);
                        var unit = insert.Parameters.Add("@unit", System.Data.DbType.String);
                        var sev = insert.Parameters.Add("@sev", System.Data.DbType.Int32);
                        var msg = insert.Parameters.Add("@msg", System.Data.DbType.String);
                        var ts = insert.Parameters.Add("@ts", System.Data.DbType.Int64);

                        while (reader.Read())
                        {
                            id.Value = reader.GetString(0);
                            // NULL becomes an empty string here and in the other optional text
                            // columns, so the copied rows carry no NULL text values.
                            name.Value = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                            hw.Value = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                            val.Value = reader.GetDouble(3);
                            unit.Value = reader.IsDBNull(4) ? string.Empty : reader.GetString(4);
                            sev.Value = reader.GetInt32(5);
                            msg.Value = reader.IsDBNull(6) ? string.Empty : reader.GetString(6);
                            ts.Value = DatabaseTimestampHelper.ParseLegacyTimestamp(reader.GetString(7));
                            insert.ExecuteNonQuery();
                        }
                    }
                }

                // Same drop, rename and index order as the readings rebuild, all inside this
                // transaction.
                Execute(connection, tx, "DROP TABLE Alerts;");
                Execute(connection, tx, "ALTER TABLE Alerts_v2 RENAME TO Alerts;");
                Execute(connection, tx, "CREATE INDEX IF NOT EXISTS IX_Alerts_Time ON Alerts (TimestampMs DESC);");

                tx.Commit();
            }
        }

        /// <summary>
        /// Renames each legacy table in LegacyTableRenames to its new name, then creates the time
        /// indexes on every reading table and on alerts. A legacy table whose target already exists
        /// is never merged into it; DropLegacyTableIfSuperseded decides whether the legacy table is
        /// dropped.
        /// </summary>
        private static void MigrateLowercaseTableNames(SQLiteConnection connection)
        {
            using (var tx = connection.BeginTransaction())
            {
                foreach (var rename in HardwareReadingTables.LegacyTableRenames)
                {
                    // TableExists compares names case-sensitively, so the legacy and target names
                    // are checked as distinct tables.
                    if (!TableExists(connection, rename.Key))
                        continue;

                    // With both present, the legacy table is dropped only when it is empty and the
                    // target has rows; otherwise both stay as they are.
                    if (TableExists(connection, rename.Value))
                    {
                        DropLegacyTableIfSuperseded(connection, tx, rename.Key, rename.Value);
                        continue;
                    }

                    // The rename goes through a temporary name because SQLite compares table names
                    // without regard to case, so a direct rename to a name differing only in
                    // letter case is refused as a clash with the table itself.
                    var temp = rename.Value + "__sp_v4_tmp";
                    Execute(connection, tx, "ALTER TABLE \"" + rename.Key + "\" RENAME TO \"" + temp + "\";");
                    Execute(connection, tx, "ALTER TABLE \"" + temp + "\" RENAME TO \"" + rename.Value + "\";");
                }

                foreach (var table in HardwareReadingTables.All)
                {
                    if (!TableExists(connection, table))
                        continue;

                    // The indexes target whichever time column the table has now, since the v7
                    // conversion from TimestampMs to text Timestamp may not have run yet.
                    var timeColumn = ColumnExists(connection, table, "Timestamp") ? "Timestamp" : "TimestampMs";
                    Execute(connection, tx,
                        "CREATE INDEX IF NOT EXISTS ix_" + table + "_sensor_time ON " + table + " (SensorIdentifier, " + timeColumn + ");");
                    Execute(connection, tx,
                        "CREATE INDEX IF NOT EXISTS ix_" + table + "_timestamp ON " + table + " (" + timeColumn + ");");
                }

                if (TableExists(connection, "alerts"))
                {
                    var timeColumn = ColumnExists(connection, "alerts", "Timestamp") ? "Timestamp" : "TimestampMs";
                    Execute(connection, tx,
                        "CREATE INDEX IF NOT EXISTS ix_alerts_time ON alerts (" + timeColumn + " DESC);");
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Example: a legacy table with 0 rows and a target with 120 rows loses the legacy table; a
        /// legacy table with 5 rows keeps both, and its rows are not copied anywhere.
        /// </summary>
        private static void DropLegacyTableIfSuperseded(
            SQLiteConnection connection,
            SQLiteTransaction transaction,
            string legacyName,
            string targetName)
        {
            if (!TableExists(connection, legacyName) || !TableExists(connection, targetName))
                return;

            var legacyRows = GetRowCount(connection, transaction, legacyName);
            var targetRows = GetRowCount(connection, transaction, targetName);
            if (legacyRows == 0 && targetRows > 0)
                Execute(connection, transaction, "DROP TABLE \"" + legacyName + "\";");
        }

        /// <summary>
        /// Runs inside the caller's transaction, so counts include changes not yet committed; the
        /// name is quoted so mixed-case names are counted as written.
        /// </summary>
        private static long GetRowCount(SQLiteConnection connection, SQLiteTransaction transaction, string tableName)
        {
            using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM \"" + tableName + "\";", connection))
            {
                cmd.Transaction = transaction;
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Looks for the settings table under its lowercase name first and its capitalized name
        /// second. On a table with InstallationId the system row wins over the current
        /// installation's row; without that column the first row with the key is taken.
        /// </summary>
        private static int GetSchemaVersion(SQLiteConnection connection)
        {
            if (!TableExists(connection, "settings") && !TableExists(connection, "Settings"))
                return 0;

            var settingsTable = TableExists(connection, "settings") ? "settings" : "Settings";

            if (ColumnExists(connection, settingsTable, "InstallationId"))
            {
                // Example: with both a "system" row and a row for this installation, the CASE
                // gives the system row 0 and the other 1, so LIMIT 1 returns the system row.
                var sql = @"SELECT Value FROM " + settingsTable + @" WHERE Key = @key AND (InstallationId = @sys OR InstallationId = @iid) ORDER BY CASE WHEN InstallationId = @sys THEN 0 ELSE 1 END LIMIT 1;";
                using (var cmd = new SQLiteCommand(sql, connection))
                {
                    cmd.Parameters.AddWithValue("@key", SchemaVersionKey);
                    cmd.Parameters.AddWithValue("@sys", SystemInstallationId);
                    cmd.Parameters.AddWithValue("@iid", InstallationIdentity.Id);
                    var value = cmd.ExecuteScalar();
                    if (value == null || value == DBNull.Value)
                        return 0;
                    int parsed;
                    return int.TryParse((string)value, out parsed) ? parsed : 0;
                }
            }

            using (var cmd = new SQLiteCommand(
                @"SELECT Value FROM " + settingsTable + @" WHERE Key = @key LIMIT 1;", connection))
            {
                cmd.Parameters.AddWithValue("@key", SchemaVersionKey);
                var value = cmd.ExecuteScalar();
                if (value == null || value == DBNull.Value)
                    return 0;

                int version;
                return int.TryParse((string)value, out version) ? version : 0;
            }
        }

        /// <summary>
        /// Written under the system id; on a settings table without InstallationId UpsertSetting
        /// ignores the id and keys the row by Key alone.
        /// </summary>
        private static void SetSchemaVersion(SQLiteConnection connection, int version)
        {
            UpsertSetting(connection, SchemaVersionKey, version.ToString(CultureInfo.InvariantCulture), SystemInstallationId);
        }

        /// <summary>
        /// Matches the name with SQLite's default case-sensitive comparison and counts only tables,
        /// not views or indexes.
        /// </summary>
        private static bool TableExists(SQLiteConnection connection, string tableName)
        {
            using (var cmd = new SQLiteCommand(
                @"SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @name LIMIT 1;", connection))
            {
                cmd.Parameters.AddWithValue("@name", tableName);
                return cmd.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Returns true on the first data table found; settings alone does not count, so a file
        /// holding only settings is treated as new.
        /// </summary>
        private static bool HasAnyUserDataTables(SQLiteConnection connection)
        {
            if (TableExists(connection, "Readings") || TableExists(connection, "Sensors"))
                return true;

            foreach (var legacy in HardwareReadingTables.LegacyTableRenames)
            {
                if (TableExists(connection, legacy.Key))
                    return true;
            }

            foreach (var table in HardwareReadingTables.All)
            {
                if (TableExists(connection, table))
                    return true;
            }

            return TableExists(connection, "alerts") || TableExists(connection, "installed_apps");
        }

        private static bool ColumnExists(SQLiteConnection connection, string tableName, string columnName)
        {
            using (var cmd = new SQLiteCommand("PRAGMA table_info(" + tableName + ");", connection))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var name = reader.GetString(1);
                    if (string.Equals(name, columnName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds the metadata columns to every reading table that exists and creates installed_apps
        /// from the statements HardwareReadingTables supplies.
        /// </summary>
        private static void MigrateV4ToV5(SQLiteConnection connection)
        {
            using (var tx = connection.BeginTransaction())
            {
                foreach (var table in HardwareReadingTables.All)
                {
                    if (!TableExists(connection, table))
                        continue;

                    EnsureReadingMetadataColumns(connection, tx, table);
                }

                foreach (var create in HardwareReadingTables.GetInstalledAppsCreateStatements())
                    Execute(connection, tx, create);

                tx.Commit();
            }
        }

        /// <summary>
        /// EnsureReadingMetadataColumns already adds both the v5 and v6 column lists, so after step
        /// 5 this finds nothing left to add.
        /// </summary>
        private static void MigrateV5ToV6(SQLiteConnection connection)
        {
            using (var tx = connection.BeginTransaction())
            {
                foreach (var table in HardwareReadingTables.All)
                {
                    if (!TableExists(connection, table))
                        continue;

                    EnsureReadingMetadataColumns(connection, tx, table);
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Views are dropped first and rebuilt last so none refers to a table while it is dropped
        /// and replaced during the timestamp conversion.
        /// </summary>
        private static void MigrateV6ToV7(SQLiteConnection connection)
        {
            DropViews(connection);
            EnsureTimestampTextColumns(connection);
            EnsureReadingIndexes(connection);
            EnsureAlertsIndexes(connection);
            EnsureInstalledAppsIndexes(connection);
            EnsureViews(connection);
        }

        private static void MigrateV7ToV8(SQLiteConnection connection)
        {
            EnsureBenchmarkRunsColumns(connection);
        }

        private static void MigrateV8ToV9(SQLiteConnection connection)
        {
            EnsureBenchmarkRunsColumns(connection);
        }

        private static void MigrateV9ToV10(SQLiteConnection connection)
        {
            EnsureBenchmarkRunsColumns(connection);
        }

        /// <summary>
        /// EnsureAlertFtsStructure already rebuilds the full-text index after creating it, so the
        /// explicit rebuild repeats that work.
        /// </summary>
        private static void MigrateV10ToV11(SQLiteConnection connection)
        {
            EnsurePerformanceIndexes(connection);
            EnsureAlertFtsStructure(connection);
            RebuildAlertFtsIndex(connection);
            EnsureViews(connection);
        }

        /// <summary>
        /// Touches only a table named exactly "settings". SQLite's LIKE ignores ASCII letter case,
        /// so a key such as "license.x" is deleted too.
        /// </summary>
        private static void MigrateV11ToV12(SQLiteConnection connection)
        {
            if (!TableExists(connection, "settings"))
                return;

            Execute(connection, null, @"DELETE FROM settings WHERE Key LIKE 'License.%';");
        }

        /// <summary>
        /// Runs the v13 tagging only when some table still lacks InstallationId or settings is
        /// keyed by Key alone.
        /// </summary>
        private static void EnsureInstallationIdSchema(SQLiteConnection connection)
        {
            if (!NeedsInstallationIdMigration(connection))
                return;

            MigrateV12ToV13(connection);
        }

        /// <summary>
        /// Returns true as soon as one table needs tagging or the settings key has the old shape.
        /// </summary>
        private static bool NeedsInstallationIdMigration(SQLiteConnection connection)
        {
            if (TableExists(connection, "settings"))
            {
                if (!ColumnExists(connection, "settings", "InstallationId")
                    || IsSettingsKeyOnlyPrimary(connection))
                {
                    return true;
                }
            }

            // The capitalized Settings table is checked only when no lowercase settings table
            // exists.
            if (TableExists(connection, "Settings")
                && !TableExists(connection, "settings")
                && !ColumnExists(connection, "Settings", "InstallationId"))
            {
                return true;
            }

            foreach (var table in HardwareReadingTables.All)
            {
                if (TableExists(connection, table) && !ColumnExists(connection, table, "InstallationId"))
                    return true;
            }

            if (TableExists(connection, "alerts") && !ColumnExists(connection, "alerts", "InstallationId"))
                return true;
            if (TableExists(connection, "installed_apps")
                && !ColumnExists(connection, "installed_apps", "InstallationId"))
            {
                return true;
            }

            // The benchmark tables are tagged too, so a newly created file has the same columns as
            // an upgraded one and tables copy between the two.
            foreach (var table in new[] { "benchmark_runs", "benchmark_score_snapshots" })
            {
                if (TableExists(connection, table) && !ColumnExists(connection, table, "InstallationId"))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Tags every data table and the benchmark tables with the current installation id,
        /// rebuilds settings with the composite key, then recreates reading and alert indexes and
        /// the alert full-text structure. Tables that do not exist are skipped one by one inside
        /// EnsureInstallationIdColumn.
        /// </summary>
        private static void MigrateV12ToV13(SQLiteConnection connection)
        {
            var installationId = InstallationIdentity.Id;

            foreach (var tbl in HardwareReadingTables.All)
                EnsureInstallationIdColumn(connection, tbl, installationId);

            EnsureInstallationIdColumn(connection, "alerts", installationId);
            EnsureInstallationIdColumn(connection, "installed_apps", installationId);
            EnsureInstallationIdColumn(connection, "benchmark_runs", installationId);
            EnsureInstallationIdColumn(connection, "benchmark_score_snapshots", installationId);

            RebuildSettingsTableWithInstallationId(connection, installationId);

            EnsureReadingIndexes(connection);
            EnsureAlertsIndexes(connection);
            EnsureAlertFtsStructure(connection);
        }

        /// <summary>
        /// Adds a nullable TEXT InstallationId column when absent, then fills every NULL or empty
        /// value with the given id, so existing tags are kept. For alerts, the full-text sync
        /// triggers are dropped first so the bulk UPDATE does not fire them row by row.
        /// </summary>
        private static void EnsureInstallationIdColumn(SQLiteConnection connection, string table, string installationId)
        {
            if (!TableExists(connection, table))
                return;

            var isAlerts = string.Equals(table, "alerts", StringComparison.OrdinalIgnoreCase);
            if (isAlerts)
                DropAlertFtsSyncTriggers(connection);

            try
            {
                if (!ColumnExists(connection, table, "InstallationId"))
                    Execute(connection, null, "ALTER TABLE " + table + " ADD COLUMN InstallationId TEXT;");

                using (var cmd = new SQLiteCommand(
                    @"UPDATE " + table + @" SET InstallationId = @iid WHERE InstallationId IS NULL OR InstallationId = '';",
                    connection))
                {
                    cmd.Parameters.AddWithValue("@iid", installationId);
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                // Runs even when the ALTER or UPDATE throws, so the alert full-text table and
                // triggers come back and the index is rebuilt from alerts.
                if (isAlerts)
                    EnsureAlertFtsStructure(connection);
            }
        }

        /// <summary>
        /// A settings table already keyed by (InstallationId, Key) only has its empty ids filled.
        /// Otherwise every row is copied into a composite-key table under the current installation
        /// id, including the version row, which then matches GetSchemaVersion's fallback until
        /// SetSchemaVersion writes the system row.
        /// </summary>
        private static void RebuildSettingsTableWithInstallationId(SQLiteConnection connection, string installationId)
        {
            if (!TableExists(connection, "settings"))
                return;

            if (ColumnExists(connection, "settings", "InstallationId")
                && !IsSettingsKeyOnlyPrimary(connection))
            {
                using (var cmd = new SQLiteCommand(
                    @"UPDATE settings SET InstallationId = @iid WHERE InstallationId IS NULL OR InstallationId = '';",
                    connection))
                {
                    cmd.Parameters.AddWithValue("@iid", installationId);
                    cmd.ExecuteNonQuery();
                }

                return;
            }

            using (var tx = connection.BeginTransaction())
            {
                Execute(connection, tx, @"
CREATE TABLE IF NOT EXISTS settings_v13 (
    InstallationId TEXT NOT NULL,
    Key   TEXT NOT NULL,
    Value TEXT,
    PRIMARY KEY (InstallationId, Key)
);");

                // Every copied row receives the same id, so INSERT OR IGNORE keeps the first row
                // for each Key and skips later duplicates; any InstallationId values in the old
                // table are replaced.
                using (var cmd = new SQLiteCommand(
                    @"INSERT OR IGNORE INTO settings_v13 (InstallationId, Key, Value)
                      SELECT @iid, Key, Value FROM settings;", connection))
                {
                    cmd.Transaction = tx;
                    cmd.Parameters.AddWithValue("@iid", installationId);
                    cmd.ExecuteNonQuery();
                }

                Execute(connection, tx, "DROP TABLE settings;");
                Execute(connection, tx, "ALTER TABLE settings_v13 RENAME TO settings;");
                tx.Commit();
            }
        }

        private static bool IsSettingsKeyOnlyPrimary(SQLiteConnection connection)
        {
            using (var cmd = new SQLiteCommand("PRAGMA table_info(settings);", connection))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var name = reader.GetString(1);
                    var pkOrder = reader.GetInt32(5);
                    if (string.Equals(name, "Key", StringComparison.OrdinalIgnoreCase) && pkOrder == 1)
                        return true;
                }
            }

            return false;
        }

        private static void EnsurePerformanceSchema(SQLiteConnection connection)
        {
            EnsurePerformanceIndexes(connection);
            EnsureAlertFtsStructure(connection);
            EnsureViews(connection);
        }

        /// <summary>
        /// Benchmark index statements run only when benchmark_runs exists; the alerts and
        /// installed_apps helpers check their own tables.
        /// </summary>
        private static void EnsurePerformanceIndexes(SQLiteConnection connection)
        {
            EnsureAlertsIndexes(connection);
            EnsureInstalledAppsIndexes(connection);
            if (TableExists(connection, "benchmark_runs"))
            {
                foreach (var sql in HardwareReadingTables.GetBenchmarkRunsIndexStatements())
                    Execute(connection, null, sql);
            }
        }

        /// <summary>
        /// Detects which full-text engine the connection offers. If detection throws, nothing
        /// changes; if none is available, the full-text table and triggers are dropped. A table
        /// built with the other engine is dropped and recreated, and creation failures are
        /// swallowed, leaving alerts without full-text search.
        /// </summary>
        private static void EnsureAlertFtsStructure(SQLiteConnection connection)
        {
            if (!TableExists(connection, "alerts"))
                return;

            AlertFtsEngine engine;
            try
            {
                engine = SqliteFtsHelper.DetectAlertFtsEngine(connection);
            }
            catch (SQLiteException)
            {
                return;
            }

            if (engine == AlertFtsEngine.None)
            {
                DropAlertFtsArtifacts(connection);
                return;
            }

            // An existing alerts_fts built for a different engine is removed so the create
            // statements below produce one for the detected engine.
            if (TableExists(connection, "alerts_fts") && !UsesFtsEngine(connection, "alerts_fts", engine))
                DropAlertFtsArtifacts(connection);

            try
            {
                foreach (var sql in HardwareReadingTables.GetAlertFtsCreateStatements(engine))
                    Execute(connection, null, sql);

                // Repopulates the full-text index from alerts after each (re)create.
                RebuildAlertFtsIndex(connection);
            }
            catch (SQLiteException)
            {
                // FTS disabled or unsupported; app continues without full-text search.
            }
        }

        /// <summary>
        /// Decides by substring search of the stored CREATE statement: Fts5 looks for "fts5(" and
        /// any other engine value for "fts4(", without regard to case; a missing table reports
        /// false.
        /// </summary>
        private static bool UsesFtsEngine(SQLiteConnection connection, string tableName, AlertFtsEngine engine)
        {
            using (var cmd = new SQLiteCommand(
                "SELECT sql FROM sqlite_master WHERE type='table' AND name=@name;", connection))
            {
                cmd.Parameters.AddWithValue("@name", tableName);
                var sqlObj = cmd.ExecuteScalar();
                if (sqlObj == null || sqlObj == DBNull.Value)
                    return false;

                var sql = Convert.ToString(sqlObj, CultureInfo.InvariantCulture) ?? string.Empty;
                var token = engine == AlertFtsEngine.Fts5 ? "fts5(" : "fts4(";
                return sql.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// IF EXISTS makes each drop a no-op when its trigger is absent.
        /// </summary>
        private static void DropAlertFtsSyncTriggers(SQLiteConnection connection)
        {
            Execute(connection, null, "DROP TRIGGER IF EXISTS alerts_fts_ai;");
            Execute(connection, null, "DROP TRIGGER IF EXISTS alerts_fts_ad;");
            Execute(connection, null, "DROP TRIGGER IF EXISTS alerts_fts_au;");
            Execute(connection, null, "DROP TRIGGER IF EXISTS alerts_fts_bu;");
        }

        /// <summary>
        /// Returns early when alerts_fts is absent, in which case the triggers are left as they
        /// are.
        /// </summary>
        private static void DropAlertFtsArtifacts(SQLiteConnection connection)
        {
            if (!TableExists(connection, "alerts_fts"))
                return;

            DropAlertFtsSyncTriggers(connection);
            Execute(connection, null, "DROP TABLE IF EXISTS alerts_fts;");
        }

        /// <summary>
        /// Issues the FTS "rebuild" command so the index is refilled from its content; a
        /// SQLiteException is ignored and leaves the index as it was.
        /// </summary>
        private static void RebuildAlertFtsIndex(SQLiteConnection connection)
        {
            if (!TableExists(connection, "alerts_fts"))
                return;

            try
            {
                Execute(connection, null, "INSERT INTO alerts_fts(alerts_fts) VALUES('rebuild');");
            }
            catch (SQLiteException)
            {
            }
        }

        /// <summary>
        /// Creates benchmark_runs when missing and adds each later column. The NOT NULL columns
        /// carry a default because SQLite only lets ALTER TABLE add a NOT NULL column that has one,
        /// and existing rows take that default.
        /// </summary>
        private static void EnsureBenchmarkRunsColumns(SQLiteConnection connection)
        {
            EnsureBenchmarkRunsTable(connection);
            if (!ColumnExists(connection, "benchmark_runs", "PeakTempC"))
                Execute(connection, null, "ALTER TABLE benchmark_runs ADD COLUMN PeakTempC REAL NOT NULL DEFAULT 0;");
            if (!ColumnExists(connection, "benchmark_runs", "SecondaryMetric"))
                Execute(connection, null, "ALTER TABLE benchmark_runs ADD COLUMN SecondaryMetric REAL NOT NULL DEFAULT 0;");
            if (!ColumnExists(connection, "benchmark_runs", "PeakCpuTempC"))
                Execute(connection, null, "ALTER TABLE benchmark_runs ADD COLUMN PeakCpuTempC REAL NOT NULL DEFAULT 0;");
            if (!ColumnExists(connection, "benchmark_runs", "PeakGpuLoad"))
                Execute(connection, null, "ALTER TABLE benchmark_runs ADD COLUMN PeakGpuLoad REAL NOT NULL DEFAULT 0;");
            if (!ColumnExists(connection, "benchmark_runs", "Profile"))
                Execute(connection, null, "ALTER TABLE benchmark_runs ADD COLUMN Profile TEXT NOT NULL DEFAULT '';");
        }

        /// <summary>
        /// Creates the table in its first shape; EnsureBenchmarkRunsColumns adds the later columns
        /// on top.
        /// </summary>
        private static void EnsureBenchmarkRunsTable(SQLiteConnection connection)
        {
            Execute(connection, null, @"
CREATE TABLE IF NOT EXISTS benchmark_runs (
    Id               INTEGER PRIMARY KEY AUTOINCREMENT,
    TestType         TEXT    NOT NULL,
    DurationSeconds  INTEGER NOT NULL,
    Metric           REAL    NOT NULL,
    Points           INTEGER NOT NULL,
    Timestamp        TEXT    NOT NULL
);");
            foreach (var sql in HardwareReadingTables.GetBenchmarkRunsIndexStatements())
                Execute(connection, null, sql);
        }

        /// <summary>
        /// Created in full with its timestamp index; no later columns are added by this code.
        /// </summary>
        private static void EnsureBenchmarkScoreSnapshotsTable(SQLiteConnection connection)
        {
            Execute(connection, null, @"
CREATE TABLE IF NOT EXISTS benchmark_score_snapshots (
    Id               INTEGER PRIMARY KEY AUTOINCREMENT,
    Timestamp        TEXT    NOT NULL,
    CpuScore         INTEGER NOT NULL,
    MemoryScore      INTEGER NOT NULL,
    DiskScore        INTEGER NOT NULL,
    NetworkScore     INTEGER NOT NULL,
    GpuScore         INTEGER NOT NULL,
    TotalScore       INTEGER NOT NULL,
    CpuHardware      TEXT    NOT NULL DEFAULT '',
    MemoryHardware   TEXT    NOT NULL DEFAULT '',
    DiskHardware     TEXT    NOT NULL DEFAULT '',
    NetworkHardware  TEXT    NOT NULL DEFAULT '',
    GpuHardware      TEXT    NOT NULL DEFAULT ''
);");
            Execute(connection, null, "CREATE INDEX IF NOT EXISTS IX_benchmark_score_snapshots_Timestamp ON benchmark_score_snapshots (Timestamp DESC);");
        }

        /// <summary>
        /// Replaces a reading table's integer TimestampMs with text Timestamp by copying every row,
        /// with its Id, into a fresh table in the newest layout. Id, SensorIdentifier, Value,
        /// Severity and TimestampMs must exist or GetOrdinal throws and the caller's transaction is
        /// not committed; other columns read as empty strings when absent.
        /// </summary>
        private static void MigrateReadingTableTimestamps(SQLiteConnection connection, SQLiteTransaction transaction, string tableName)
        {
            if (!TableExists(connection, tableName) || !ColumnExists(connection, tableName, "TimestampMs"))
                return;

            var temp = tableName + "__v7tmp";
            // Drops any table already under the temporary name so the copy starts from an empty
            // table.
            Execute(connection, transaction, "DROP TABLE IF EXISTS \"" + temp + "\";");
            // The temporary table gets the newest reading layout and its indexes.
            Execute(connection, transaction, HardwareReadingTables.GetCreateReadingTableSql(temp));
            foreach (var sql in HardwareReadingTables.GetCreateReadingIndexStatements(temp))
                Execute(connection, transaction, sql);

            using (var read = new SQLiteCommand("SELECT * FROM \"" + tableName + "\";", connection))
            {
                read.Transaction = transaction;
                using (var reader = read.ExecuteReader())
                using (var insert = new SQLiteCommand(
                    "INSERT INTO \"" + temp + "\" (Id, InstallationId, SensorIdentifier, SensorName, TileTitle, HardwareName, SensorType, Unit, Value, DisplayValue, Severity, Timestamp) VALUES " +
                    "(@id, @iid, @sid, @name, @title, @hw, @type, @unit, @val, @display, @sev, @ts);", connection))
                {
                    insert.Transaction = transaction;
                    insert.Parameters.Add("@id", System.Data.DbType.Int64);
                    insert.Parameters.Add("@iid", System.Data.DbType.String);
                    insert.Parameters.Add("@sid", System.Data.DbType.String);
                    insert.Parameters.Add("@name", System.Data.DbType.String);
                    insert.Parameters.Add("@title", System.Data.DbType.String);
                    insert.Parameters.Add("@hw", System.Data.DbType.String);
                    insert.Parameters.Add("@type", System.Data.DbType.String);
                    insert.Parameters.Add("@unit", System.Data.DbType.String);
                    insert.Parameters.Add("@val", System.Data.DbType.Double);
                    insert.Parameters.Add("@display", System.Data.DbType.String);
                    insert.Parameters.Add("@sev", System.Data.DbType.Int32);
                    insert.Parameters.Add("@ts", System.Data.DbType.String);
                    while (reader.Read())
                    {
                        insert.Parameters["@id"].Value = reader.GetInt64(reader.GetOrdinal("Id"));
                        // The source rows may have no InstallationId column, so the current
                        // installation's id fills the required value.
                        insert.Parameters["@iid"].Value = InstallationIdOrCurrent(reader);
                        insert.Parameters["@sid"].Value = reader.GetString(reader.GetOrdinal("SensorIdentifier"));
                        insert.Parameters["@name"].Value = TryReadOptionalString(reader, "SensorName");
                        insert.Parameters["@title"].Value = TryReadOptionalString(reader, "TileTitle");
                        insert.Parameters["@hw"].Value = TryReadOptionalString(reader, "HardwareName");
                        insert.Parameters["@type"].Value = TryReadOptionalString(reader, "SensorType");
                        insert.Parameters["@unit"].Value = TryReadOptionalString(reader, "Unit");
                        insert.Parameters["@val"].Value = reader.GetDouble(reader.GetOrdinal("Value"));
                        insert.Parameters["@display"].Value = TryReadOptionalString(reader, "DisplayValue");
                        insert.Parameters["@sev"].Value = reader.GetInt32(reader.GetOrdinal("Severity"));
                        // The stored millisecond count becomes a date through FromUnixMilliseconds
                        // and then text through Format.
                        var tsMs = reader.GetInt64(reader.GetOrdinal("TimestampMs"));
                        insert.Parameters["@ts"].Value = DatabaseTimestampHelper.Format(
                            DatabaseTimestampHelper.FromUnixMilliseconds(tsMs));
                        insert.ExecuteNonQuery();
                    }
                }
            }

            // Drop and rename happen inside the caller's transaction, so all tables convert
            // together or none do.
            Execute(connection, transaction, "DROP TABLE \"" + tableName + "\";");
            Execute(connection, transaction, "ALTER TABLE \"" + temp + "\" RENAME TO \"" + tableName + "\";");
        }

        /// <summary>
        /// Same conversion for alerts. The column list is fixed, so positions are read directly,
        /// and every copied row receives the current installation id, replacing any tag the source
        /// row had.
        /// </summary>
        private static void MigrateAlertsTableTimestamps(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            if (!TableExists(connection, "alerts") || !ColumnExists(connection, "alerts", "TimestampMs"))
                return;

            Execute(connection, transaction, "DROP TABLE IF EXISTS \"alerts__v7tmp\";");
            Execute(connection, transaction, @"
CREATE TABLE ""alerts__v7tmp"" (
    Id               INTEGER PRIMARY KEY AUTOINCREMENT,
    InstallationId   TEXT    NOT NULL,
    SensorIdentifier TEXT    NOT NULL,
    SensorName       TEXT,
    HardwareName     TEXT,
    Value            REAL    NOT NULL,
    Unit             TEXT,
    Severity         INTEGER NOT NULL,
    Message          TEXT,
    Timestamp        TEXT    NOT NULL
);");
            using (var read = new SQLiteCommand("SELECT Id, SensorIdentifier, SensorName, HardwareName, Value, Unit, Severity, Message, TimestampMs FROM alerts;", connection))
            {
                read.Transaction = transaction;
                using (var reader = read.ExecuteReader())
                using (var insert = new SQLiteCommand(
                    "INSERT INTO \"alerts__v7tmp\" (Id, InstallationId, SensorIdentifier, SensorName, HardwareName, Value, Unit, Severity, Message, Timestamp) VALUES " +
                    "(@id, @iid, @sid, @name, @hw, @val, @unit, @sev, @msg, @ts);", connection))
                {
                    insert.Transaction = transaction;
                    insert.Parameters.Add("@id", System.Data.DbType.Int64);
                    insert.Parameters.Add("@iid", System.Data.DbType.String).Value = InstallationIdentity.Id;
                    insert.Parameters.Add("@sid", System.Data.DbType.String);
                    insert.Parameters.Add("@name", System.Data.DbType.String);
                    insert.Parameters.Add("@hw", System.Data.DbType.String);
                    insert.Parameters.Add("@val", System.Data.DbType.Double);
                    insert.Parameters.Add("@unit", System.Data.DbType.String);
                    insert.Parameters.Add("@sev", System.Data.DbType.Int32);
                    insert.Parameters.Add("@msg", System.Data.DbType.String);
                    insert.Parameters.Add("@ts", System.Data.DbType.String);
                    while (reader.Read())
                    {
                        insert.Parameters["@id"].Value = reader.GetInt64(0);
                        insert.Parameters["@sid"].Value = reader.GetString(1);
                        insert.Parameters["@name"].Value = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                        insert.Parameters["@hw"].Value = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
                        insert.Parameters["@val"].Value = reader.GetDouble(4);
                        insert.Parameters["@unit"].Value = reader.IsDBNull(5) ? string.Empty : reader.GetString(5);
                        insert.Parameters["@sev"].Value = reader.GetInt32(6);
                        insert.Parameters["@msg"].Value = reader.IsDBNull(7) ? string.Empty : reader.GetString(7);
                        insert.Parameters["@ts"].Value = DatabaseTimestampHelper.Format(
                            DatabaseTimestampHelper.FromUnixMilliseconds(reader.GetInt64(8)));
                        insert.ExecuteNonQuery();
                    }
                }
            }

            Execute(connection, transaction, "DROP TABLE alerts;");
            Execute(connection, transaction, "ALTER TABLE \"alerts__v7tmp\" RENAME TO alerts;");
            // The old time index was dropped with the old table, so it is recreated on the text
            // Timestamp column along with the alert indexes HardwareReadingTables supplies.
            Execute(connection, transaction, "CREATE INDEX IF NOT EXISTS ix_alerts_time ON alerts (Timestamp DESC);");
            foreach (var sql in HardwareReadingTables.GetAlertsIndexStatements())
                Execute(connection, transaction, sql);
        }

        /// <summary>
        /// Converts installed_apps when it still has ScannedAtMs. The create and index SQL are
        /// retargeted with string Replace, which changes every occurrence of "installed_apps", so
        /// index names built into that SQL carry the temporary suffix and keep it after the rename.
        /// </summary>
        private static void MigrateInstalledAppsTimestamps(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            if (!TableExists(connection, "installed_apps"))
                return;

            if (!ColumnExists(connection, "installed_apps", "ScannedAtMs"))
                return;

            Execute(connection, transaction, "DROP TABLE IF EXISTS \"installed_apps__v7tmp\";");
            Execute(connection, transaction,
                HardwareReadingTables.GetCreateInstalledAppsTableSql().Replace("installed_apps", "installed_apps__v7tmp"));
            foreach (var sql in HardwareReadingTables.GetCreateInstalledAppsIndexStatements())
                Execute(connection, transaction, sql.Replace("installed_apps", "installed_apps__v7tmp"));

            using (var read = new SQLiteCommand("SELECT * FROM installed_apps;", connection))
            {
                read.Transaction = transaction;
                using (var reader = read.ExecuteReader())
                using (var insert = new SQLiteCommand(
                    "INSERT INTO \"installed_apps__v7tmp\" " +
                    "(Id, InstallationId, Name, LaunchPath, ExePath, CategoryKey, IsGame, Publisher, Version, InstallDate, DiskBytes, ScannedAt) VALUES " +
                    "(@id, @iid, @name, @launch, @exe, @category, @game, @publisher, @version, @install, @disk, @scanned);", connection))
                {
                    insert.Transaction = transaction;
                    insert.Parameters.Add("@id", System.Data.DbType.Int64);
                    insert.Parameters.Add("@iid", System.Data.DbType.String);
                    insert.Parameters.Add("@name", System.Data.DbType.String);
                    insert.Parameters.Add("@launch", System.Data.DbType.String);
                    insert.Parameters.Add("@exe", System.Data.DbType.String);
                    insert.Parameters.Add("@category", System.Data.DbType.String);
                    insert.Parameters.Add("@game", System.Data.DbType.Int32);
                    insert.Parameters.Add("@publisher", System.Data.DbType.String);
                    insert.Parameters.Add("@version", System.Data.DbType.String);
                    insert.Parameters.Add("@install", System.Data.DbType.String);
                    insert.Parameters.Add("@disk", System.Data.DbType.Int64);
                    insert.Parameters.Add("@scanned", System.Data.DbType.String);
                    while (reader.Read())
                    {
                        insert.Parameters["@id"].Value = reader.GetInt64(reader.GetOrdinal("Id"));
                        insert.Parameters["@iid"].Value = InstallationIdOrCurrent(reader);
                        insert.Parameters["@name"].Value = reader.GetString(reader.GetOrdinal("Name"));
                        insert.Parameters["@launch"].Value = TryReadOptionalString(reader, "LaunchPath");
                        insert.Parameters["@exe"].Value = TryReadOptionalString(reader, "ExePath");
                        insert.Parameters["@category"].Value = TryReadOptionalString(reader, "CategoryKey");
                        insert.Parameters["@game"].Value = reader.GetInt32(reader.GetOrdinal("IsGame"));
                        insert.Parameters["@publisher"].Value = TryReadOptionalString(reader, "Publisher");
                        insert.Parameters["@version"].Value = TryReadOptionalString(reader, "Version");
                        // A NULL DiskBytes stays NULL instead of becoming 0.
                        insert.Parameters["@disk"].Value = reader.IsDBNull(reader.GetOrdinal("DiskBytes"))
                            ? (object)DBNull.Value
                            : reader.GetInt64(reader.GetOrdinal("DiskBytes"));

                        // The column check runs for every row; a missing InstallDateMs column or a
                        // NULL value both store NULL.
                        if (ColumnExists(connection, "installed_apps", "InstallDateMs")
                            && !reader.IsDBNull(reader.GetOrdinal("InstallDateMs")))
                        {
                            var millis = reader.GetInt64(reader.GetOrdinal("InstallDateMs"));
                            insert.Parameters["@install"].Value = DatabaseTimestampHelper.Format(
                                DatabaseTimestampHelper.FromUnixMilliseconds(millis));
                        }
                        else
                            insert.Parameters["@install"].Value = DBNull.Value;

                        var scannedMs = reader.GetInt64(reader.GetOrdinal("ScannedAtMs"));
                        insert.Parameters["@scanned"].Value = DatabaseTimestampHelper.Format(
                            DatabaseTimestampHelper.FromUnixMilliseconds(scannedMs));
                        insert.ExecuteNonQuery();
                    }
                }
            }

            Execute(connection, transaction, "DROP TABLE installed_apps;");
            Execute(connection, transaction, "ALTER TABLE \"installed_apps__v7tmp\" RENAME TO installed_apps;");
        }

        /// <summary>
        /// The rebuilt tables require InstallationId: a source row without one (every layout before
        /// v13) is tagged with this installation's id.
        /// </summary>
        private static string InstallationIdOrCurrent(SQLiteDataReader reader)
        {
            // Empty covers a missing column, NULL and empty text alike.
            var installationId = TryReadOptionalString(reader, "InstallationId");
            return installationId.Length > 0 ? installationId : InstallationIdentity.Id;
        }

        /// <summary>
        /// GetOrdinal raises IndexOutOfRangeException for a column the row lacks, which is caught
        /// here. A missing column, NULL and empty text all return an empty string; the result is
        /// never null.
        /// </summary>
        private static string TryReadOptionalString(SQLiteDataReader reader, string columnName)
        {
            try
            {
                var ordinal = reader.GetOrdinal(columnName);
                return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
            }
            catch (IndexOutOfRangeException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Adds each name from the v5 and v6 column lists as a nullable TEXT column; names already
        /// present, compared without regard to case, are skipped. Works with or without a
        /// transaction.
        /// </summary>
        private static void EnsureReadingMetadataColumns(
            SQLiteConnection connection,
            SQLiteTransaction transaction,
            string table)
        {
            foreach (var column in HardwareReadingTables.ReadingColumnNamesV5)
            {
                if (ColumnExists(connection, table, column))
                    continue;

                Execute(connection, transaction, "ALTER TABLE " + table + " ADD COLUMN " + column + " TEXT;");
            }

            foreach (var column in HardwareReadingTables.ReadingColumnNamesV6)
            {
                if (ColumnExists(connection, table, column))
                    continue;

                Execute(connection, transaction, "ALTER TABLE " + table + " ADD COLUMN " + column + " TEXT;");
            }
        }

        /// <summary>
        /// CREATE TABLE IF NOT EXISTS leaves existing tables in their current shape; the later
        /// calls then convert timestamps, add columns, build indexes, backfill display fields and
        /// set up full-text search and views. Timestamp conversion comes first because the reading
        /// and alert index helpers skip tables without a text Timestamp column.
        /// </summary>
        public static void EnsureBaseTables(SQLiteConnection connection)
        {
            foreach (var table in HardwareReadingTables.All)
            {
                Execute(connection, null, HardwareReadingTables.GetCreateReadingTableSql(table));
                // Brings existing reading tables up to the full metadata column set as well as
                // newly created ones.
                EnsureReadingMetadataColumns(connection, null, table);
            }

            Execute(connection, null, HardwareReadingTables.GetCreateInstalledAppsTableSql());

            // The newest alerts layout; an existing alerts table keeps its columns and is
            // converted by the calls below.
            Execute(connection, null, @"
CREATE TABLE IF NOT EXISTS alerts (
    Id               INTEGER PRIMARY KEY AUTOINCREMENT,
    InstallationId   TEXT    NOT NULL,
    SensorIdentifier TEXT    NOT NULL,
    SensorName       TEXT,
    HardwareName     TEXT,
    Value            REAL    NOT NULL,
    Unit             TEXT,
    Severity         INTEGER NOT NULL,
    Message          TEXT,
    Timestamp        TEXT    NOT NULL
);");

            // Created with the composite key, so UpsertSetting's ON CONFLICT(InstallationId, Key)
            // matches it.
            Execute(connection, null, @"
CREATE TABLE IF NOT EXISTS settings (
    InstallationId TEXT NOT NULL,
    Key   TEXT NOT NULL,
    Value TEXT,
    PRIMARY KEY (InstallationId, Key)
);");
            EnsureTimestampTextColumns(connection);
            EnsureReadingIndexes(connection);
            EnsureInstalledAppsIndexes(connection);
            EnsureAlertsIndexes(connection);
            EnsureBenchmarkRunsColumns(connection);
            EnsureBenchmarkScoreSnapshotsTable(connection);
            // Runs after the DisplayValue columns and the settings table exist, since it reads the
            // first and records its flag in the second.
            BackfillReadingDisplayFields(connection);
            EnsurePerformanceSchema(connection);
        }

        /// <summary>
        /// Fills display fields for reading rows whose DisplayValue is NULL or empty, once per
        /// installation. No transaction wraps the scan, so each update commits on its own; if the
        /// scan is interrupted the flag stays unset and the next run picks up the rows still empty.
        /// </summary>
        private static void BackfillReadingDisplayFields(SQLiteConnection connection)
        {
            if (GetSettingValue(connection, DisplayFieldsBackfillKey) == "1")
                return;

            var backfilled = false;
            foreach (var table in HardwareReadingTables.All)
            {
                if (!TableExists(connection, table)
                    || !ColumnExists(connection, table, "DisplayValue")
                    || !ColumnExists(connection, table, "Value"))
                {
                    continue;
                }

                // The table's hardware type feeds the display helper and is also the fallback
                // HardwareName.
                var hardwareType = HardwareReadingTables.GetHardwareTypeForTable(table);
                using (var select = new SQLiteCommand(
                    "SELECT Id, SensorIdentifier, SensorName, SensorType, Unit, Value, TileTitle, DisplayValue, HardwareName " +
                    "FROM " + table + " WHERE DisplayValue IS NULL OR DisplayValue = '';",
                    connection))
                using (var reader = select.ExecuteReader())
                using (var update = new SQLiteCommand(
                    "UPDATE " + table + " SET SensorName=@name, TileTitle=@title, Unit=@unit, DisplayValue=@display, HardwareName=@hw " +
                    "WHERE Id=@id;",
                    connection))
                {
                    update.Parameters.Add("@id", System.Data.DbType.Int64);
                    update.Parameters.Add("@name", System.Data.DbType.String);
                    update.Parameters.Add("@title", System.Data.DbType.String);
                    update.Parameters.Add("@unit", System.Data.DbType.String);
                    update.Parameters.Add("@display", System.Data.DbType.String);
                    update.Parameters.Add("@hw", System.Data.DbType.String);

                    while (reader.Read())
                    {
                        var id = reader.GetInt64(reader.GetOrdinal("Id"));
                        var sensorName = TryReadOptionalString(reader, "SensorName");
                        var sensorType = TryReadOptionalString(reader, "SensorType");
                        var unit = TryReadOptionalString(reader, "Unit");
                        var hardwareName = TryReadOptionalString(reader, "HardwareName");
                        var value = reader.GetDouble(reader.GetOrdinal("Value"));

                        // A blank name is derived from the identifier's last path segment, falling
                        // back to the sensor type.
                        if (string.IsNullOrWhiteSpace(sensorName))
                        {
                            sensorName = DeriveSensorNameFromIdentifier(
                                TryReadOptionalString(reader, "SensorIdentifier"),
                                sensorType);
                        }

                        // The values written back come from this reading after ApplyDisplayFields
                        // has filled it.
                        var reading = new SensorReading
                        {
                            SensorName = sensorName,
                            HardwareName = hardwareName,
                            SensorType = sensorType,
                            HardwareType = hardwareType,
                            Unit = unit,
                            Value = value
                        };
                        SensorDisplayHelper.ApplyDisplayFields(
                            reading, sensorName, hardwareType, sensorType, unit, value);

                        update.Parameters["@id"].Value = id;
                        update.Parameters["@name"].Value = reading.SensorName ?? string.Empty;
                        // TileTitle falls back to the sensor name, then to an empty string.
                        update.Parameters["@title"].Value = reading.TileTitle ?? reading.SensorName ?? string.Empty;
                        update.Parameters["@unit"].Value = reading.Unit ?? string.Empty;
                        update.Parameters["@display"].Value = reading.DisplayValue ?? string.Empty;
                        // A blank hardware name is replaced by the table's hardware type.
                        update.Parameters["@hw"].Value = string.IsNullOrWhiteSpace(reading.HardwareName)
                            ? hardwareType
                            : reading.HardwareName;
                        update.ExecuteNonQuery();
                        backfilled = true;
                    }
                }
            }

            // The flag is written even when no row changed, so later starts skip the scan.
            if (backfilled || GetSettingValue(connection, DisplayFieldsBackfillKey) != "1")
                SetSettingValue(connection, DisplayFieldsBackfillKey, "1");
        }

        /// <summary>
        /// Reads only a table named exactly "settings", scoped to the current installation when it
        /// has InstallationId; returns null for a missing table, a missing row or a NULL value.
        /// </summary>
        private static string GetSettingValue(SQLiteConnection connection, string key)
        {
            if (!TableExists(connection, "settings"))
                return null;

            using (var cmd = new SQLiteCommand(
                ColumnExists(connection, "settings", "InstallationId")
                    ? @"SELECT Value FROM settings WHERE Key = @key AND InstallationId = @iid LIMIT 1;"
                    : @"SELECT Value FROM settings WHERE Key = @key LIMIT 1;",
                connection))
            {
                cmd.Parameters.AddWithValue("@key", key);
                if (ColumnExists(connection, "settings", "InstallationId"))
                    cmd.Parameters.AddWithValue("@iid", InstallationIdentity.Id);
                var value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? null : (string)value;
            }
        }

        /// <summary>
        /// Ordinary settings are stored under the current installation, unlike the system-scoped
        /// version row.
        /// </summary>
        private static void SetSettingValue(SQLiteConnection connection, string key, string value)
        {
            UpsertSetting(connection, key, value, InstallationIdentity.Id);
        }

        /// <summary>
        /// Does nothing when no settings table exists. With InstallationId present, ON
        /// CONFLICT(InstallationId, Key) needs a primary key or unique constraint on exactly those
        /// columns, as in the table EnsureBaseTables or RebuildSettingsTableWithInstallationId
        /// creates. A null value is stored as an empty string.
        /// </summary>
        private static void UpsertSetting(SQLiteConnection connection, string key, string value, string installationId)
        {
            if (!TableExists(connection, "settings") && !TableExists(connection, "Settings"))
                return;

            var table = TableExists(connection, "settings") ? "settings" : "Settings";

            if (ColumnExists(connection, table, "InstallationId"))
            {
                const string sql = @"INSERT INTO " + "{0}" + @" (InstallationId, Key, Value) VALUES (@iid, @key, @value)
                      ON CONFLICT(InstallationId, Key) DO UPDATE SET Value = excluded.Value;";
                using (var cmd = new SQLiteCommand(string.Format(sql, table), connection))
                {
                    cmd.Parameters.AddWithValue("@iid", installationId);
                    cmd.Parameters.AddWithValue("@key", key);
                    cmd.Parameters.AddWithValue("@value", value ?? string.Empty);
                    cmd.ExecuteNonQuery();
                }

                return;
            }

            // Older layout without InstallationId: the row is keyed by Key alone, so ON
            // CONFLICT(Key) needs Key to be unique.
            using (var cmd = new SQLiteCommand(
                "INSERT INTO " + table + @" (Key, Value) VALUES (@key, @value)
                  ON CONFLICT(Key) DO UPDATE SET Value = @value;", connection))
            {
                cmd.Parameters.AddWithValue("@key", key);
                cmd.Parameters.AddWithValue("@value", value ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Examples: "cpu/0/temp" gives "temp"; "cpu/0/" has its slash as the last character, so
        /// the whole identifier is returned; "cpu/ " gives a blank leaf and so returns the sensor
        /// type, or the identifier when the type is null; a blank identifier returns the sensor
        /// type or an empty string.
        /// </summary>
        private static string DeriveSensorNameFromIdentifier(string identifier, string sensorType)
        {
            if (string.IsNullOrWhiteSpace(identifier))
                return sensorType ?? string.Empty;

            var lastSlash = identifier.LastIndexOf('/');
            var leaf = lastSlash >= 0 && lastSlash < identifier.Length - 1
                ? identifier.Substring(lastSlash + 1)
                : identifier;
            return string.IsNullOrWhiteSpace(leaf) ? (sensorType ?? identifier) : leaf;
        }

        /// <summary>
        /// Does nothing unless some table still has a millisecond time column. Views are dropped
        /// outside the transaction before conversion and are not recreated here; EnsureViews in
        /// both callers recreates them afterwards.
        /// </summary>
        private static void EnsureTimestampTextColumns(SQLiteConnection connection)
        {
            if (!NeedsTimestampTextMigration(connection))
                return;

            DropViews(connection);

            // A single transaction covers every table, so a failure in any copy rolls back all of
            // them.
            using (var tx = connection.BeginTransaction())
            {
                foreach (var table in HardwareReadingTables.All)
                    MigrateReadingTableTimestamps(connection, tx, table);

                MigrateAlertsTableTimestamps(connection, tx);
                MigrateInstalledAppsTimestamps(connection, tx);

                tx.Commit();
            }
        }

        /// <summary>
        /// Reading tables still on TimestampMs are skipped, so they receive these indexes only
        /// after the timestamp conversion.
        /// </summary>
        private static void EnsureReadingIndexes(SQLiteConnection connection)
        {
            foreach (var table in HardwareReadingTables.All)
            {
                if (!TableExists(connection, table))
                    continue;

                if (!ColumnExists(connection, table, "Timestamp"))
                    continue;

                foreach (var sql in HardwareReadingTables.GetCreateReadingIndexStatements(table))
                    Execute(connection, null, sql);
            }
        }

        private static void EnsureAlertsIndexes(SQLiteConnection connection)
        {
            if (!TableExists(connection, "alerts") || !ColumnExists(connection, "alerts", "Timestamp"))
                return;

            foreach (var sql in HardwareReadingTables.GetAlertsIndexStatements())
                Execute(connection, null, sql);
        }

        private static void EnsureInstalledAppsIndexes(SQLiteConnection connection)
        {
            if (!TableExists(connection, "installed_apps"))
                return;

            foreach (var sql in HardwareReadingTables.GetCreateInstalledAppsIndexStatements())
                Execute(connection, null, sql);
        }

        /// <summary>
        /// True when any reading table or alerts still has TimestampMs, or installed_apps still has
        /// ScannedAtMs.
        /// </summary>
        private static bool NeedsTimestampTextMigration(SQLiteConnection connection)
        {
            foreach (var table in HardwareReadingTables.All)
            {
                if (TableExists(connection, table) && ColumnExists(connection, table, "TimestampMs"))
                    return true;
            }

            if (TableExists(connection, "alerts") && ColumnExists(connection, "alerts", "TimestampMs"))
                return true;

            if (TableExists(connection, "installed_apps"))
                return ColumnExists(connection, "installed_apps", "ScannedAtMs");

            return false;
        }

        /// <summary>
        /// Every view known to this code is dropped with IF EXISTS, so missing views cause no
        /// error.
        /// </summary>
        private static void DropViews(SQLiteConnection connection)
        {
            Execute(connection, null, "DROP VIEW IF EXISTS v_sensor_readings;");
            foreach (var table in HardwareReadingTables.All)
                Execute(connection, null, "DROP VIEW IF EXISTS " + HardwareReadingTables.GetComponentViewName(table) + ";");
            Execute(connection, null, "DROP VIEW IF EXISTS v_installed_apps;");
            Execute(connection, null, "DROP VIEW IF EXISTS v_alerts_readable;");
            Execute(connection, null, "DROP VIEW IF EXISTS v_benchmark_runs_readable;");
        }

        /// <summary>
        /// Views are always dropped and recreated, so their definitions match the current
        /// HardwareReadingTables statements even when they already exist.
        /// </summary>
        private static void EnsureViews(SQLiteConnection connection)
        {
            DropViews(connection);
            foreach (var sql in HardwareReadingTables.GetViewCreateStatements())
                Execute(connection, null, sql);
        }

        /// <summary>
        /// Produces the current layout, not the v3 one, since it calls EnsureBaseTables unchanged.
        /// </summary>
        public static void EnsureV3BaseTables(SQLiteConnection connection)
        {
            EnsureBaseTables(connection);
        }

        /// <summary>
        /// A null transaction runs the statement on its own; otherwise the command is bound to the
        /// given transaction and commits or rolls back with it.
        /// </summary>
        private static void Execute(SQLiteConnection connection, SQLiteTransaction transaction, string sql)
        {
            using (var cmd = new SQLiteCommand(sql, connection))
            {
                if (transaction != null)
                    cmd.Transaction = transaction;
                cmd.ExecuteNonQuery();
            }
        }
    }
}

/*
 * Turns a DatabaseProviderConfig into ADO.NET connections for SQLite, SQL Server or Oracle. It
 * also probes whether a database is reachable and has the expected tables, and supplies SQL
 * fragments and parameter naming that differ by engine. RemoteSchemaInstaller issues CREATE TABLE
 * and CREATE INDEX statements for the remote engines and then records schema version 13 in the
 * settings table through the upsert SQL built by DatabaseSqlHelper. The probe's table list comes
 * from the installer's transfer-table list, so a table added there is also checked for. The
 * connection must already exist for schema creation, which opens it if it is closed.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using SensorPulse.Helpers;

namespace SensorPulse.Services
{
    /// <summary>
    /// Builds connection strings and provider-specific SQL helpers.
    /// </summary>
    public static class DatabaseConnectionFactory
    {
        /// <summary>
        /// SQL Server and Oracle strings come from the provider-specific builders. SQLite gets a
        /// hand-built string.
        /// </summary>
        public static string BuildConnectionString(DatabaseProviderConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            switch (config.Provider)
            {
                case DatabaseProviderKind.SqlServer:
                    return BuildSqlServerConnectionString(config);
                case DatabaseProviderKind.Oracle:
                    return BuildOracleConnectionString(config);
                default:
                    {
                        // The trimmed configured path is used, or the app's default database path
                        // when it is blank, which is the same rule ResolveSqlitePath applies.
                        string path = string.IsNullOrWhiteSpace(config.SqlitePath)
                            ? AppPaths.ResolveDatabasePath(null)
                            : config.SqlitePath.Trim();
                        // For example, a path of C:\data\s.db gives "Data
                        // Source=C:\data\s.db;Version=3;Journal Mode=WAL;". The path is
                        // concatenated without quoting.
                        return "Data Source=" + path + ";Version=3;Journal Mode=WAL;";
                    }
            }
        }

        public static DbConnection CreateConnection(DatabaseProviderConfig config)
        {
            // A null config throws ArgumentNullException here, before config.Provider is read
            // below.
            string cs = BuildConnectionString(config);
            switch (config.Provider)
            {
                case DatabaseProviderKind.SqlServer:
                    return new SqlConnection(cs);
                case DatabaseProviderKind.Oracle:
                    return new OracleConnection(cs);
                default:
                    return new SQLiteConnection(cs);
            }
        }

        /// <summary>
        /// Checks reachability only, without requiring the schema, and turns a failed probe into an
        /// exception. It uses the probe's error message, or a fixed text if that is null.
        /// </summary>
        public static void TestConnection(DatabaseProviderConfig config)
        {
            DatabaseProbeResult probe = Probe(config, false);
            if (!probe.ConnectionOk)
            {
                throw new InvalidOperationException(probe.Error ?? "Connection failed.");
            }
        }

        /// <summary>
        /// Verifies the database is reachable and, when requested, that SensorPulse tables exist.
        /// </summary>
        public static DatabaseProbeResult Probe(DatabaseProviderConfig config, bool requireSchema)
        {
            // This check is outside the try, so a null config throws instead of returning a Failed
            // result.
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            // Any exception from creating, opening or querying the connection becomes a Failed
            // result carrying the exception message.
            try
            {
                using (DbConnection connection = CreateConnection(config))
                {
                    connection.Open();
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // Oracle needs a FROM clause, so it selects from DUAL. SQL Server and
                        // SQLite accept a bare SELECT 1.
                        command.CommandText = config.Provider == DatabaseProviderKind.Oracle
                            ? "SELECT 1 FROM DUAL"
                            : "SELECT 1";
                        command.ExecuteScalar();
                    }

                    // SQLite is never checked table by table.
                    if (!requireSchema || config.Provider == DatabaseProviderKind.Sqlite)
                    {
                        // Every path into this branch makes the argument true, so SchemaReady is
                        // reported as true.
                        return DatabaseProbeResult.Ok(config.Provider == DatabaseProviderKind.Sqlite
                            || !requireSchema);
                    }

                    // Each table is tried separately so that the result lists all missing tables,
                    // not just the first one.
                    var missing = new System.Collections.Generic.List<string>();
                    foreach (string table in GetProbeTableNames())
                    {
                        if (!TryProbeTable(connection, config.Provider, table))
                        {
                            missing.Add(table);
                        }
                    }

                    if (missing.Count > 0)
                    {
                        return DatabaseProbeResult.SchemaMissing(missing);
                    }

                    // Reached only on a remote engine with the schema required and every listed
                    // table readable.
                    return DatabaseProbeResult.Ok(true);
                }
            }
            catch (Exception ex)
            {
                return DatabaseProbeResult.Failed(ex.Message);
            }
        }

        /// <summary>
        /// The table counts as present when a one-row select succeeds. A DbException or
        /// InvalidOperationException from the query counts as missing. The name passes through
        /// SqlSafe.RequireTable outside the try, so an exception from that call is not caught here.
        /// </summary>
        private static bool TryProbeTable(DbConnection connection, DatabaseProviderKind provider, string table)
        {
            string safeTable = SqlSafe.RequireTable(table);
            try
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    // The non-Oracle form uses SQL Server's TOP syntax. SQLite never reaches this
                    // method because Probe returns early for it.
                    command.CommandText = provider == DatabaseProviderKind.Oracle
                        ? "SELECT 1 FROM " + safeTable + " WHERE ROWNUM <= 1"
                        : "SELECT TOP 1 1 FROM " + safeTable;
                    command.ExecuteScalar();
                    return true;
                }
            }
            catch (DbException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private static System.Collections.Generic.IEnumerable<string> GetProbeTableNames()
        {
            // Probing the same list that transfers use keeps the two in step.
            return RemoteSchemaInstaller.GetTransferTableNames();
        }

        /// <summary>
        /// Returns the trimmed configured path, or the app default when the config is null or the
        /// path is blank. The file is neither checked nor created.
        /// </summary>
        public static string ResolveSqlitePath(DatabaseProviderConfig config)
        {
            if (config != null && !string.IsNullOrWhiteSpace(config.SqlitePath))
            {
                return config.SqlitePath.Trim();
            }

            return AppPaths.ResolveDatabasePath(null);
        }

        private static string BuildSqlServerConnectionString(DatabaseProviderConfig c)
        {
            // A blank database name falls back to SensorPulse, and the connect timeout is fixed at
            // 15 seconds.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
            {
                InitialCatalog = string.IsNullOrWhiteSpace(c.SqlServerDatabase) ? "SensorPulse" : c.SqlServerDatabase.Trim(),
                IntegratedSecurity = c.SqlServerIntegratedSecurity,
                Encrypt = c.SqlServerEncrypt,
                TrustServerCertificate = c.SqlServerTrustServerCertificate,
                ConnectTimeout = 15
            };

            // A blank host becomes localhost.
            string host = string.IsNullOrWhiteSpace(c.SqlServerHost) ? "localhost" : c.SqlServerHost.Trim();
            // A named instance takes precedence, and the port is ignored. With host db1 and
            // instance SQLEXPRESS the data source is db1\SQLEXPRESS.
            if (!string.IsNullOrWhiteSpace(c.SqlServerInstance))
            {
                builder.DataSource = host + "\\" + c.SqlServerInstance.Trim();
            }
            else if (c.SqlServerPort > 0 && c.SqlServerPort != 1433)
            {
                // The port is written only when it is positive and not 1433. With host db1 and
                // port 1500 the data source is db1,1500, while ports 0 and 1433 give plain db1.
                builder.DataSource = host + "," + c.SqlServerPort.ToString();
            }
            else
            {
                builder.DataSource = host;
            }

            // The user and password are set only for SQL authentication, and null values become
            // empty strings.
            if (!c.SqlServerIntegratedSecurity)
            {
                builder.UserID = c.SqlServerUser ?? string.Empty;
                builder.Password = c.SqlServerPassword ?? string.Empty;
            }

            return builder.ConnectionString;
        }

        private static string BuildOracleConnectionString(DatabaseProviderConfig c)
        {
            // A blank data source falls back to localhost/XEPDB1, and null credentials become
            // empty strings.
            OracleConnectionStringBuilder builder = new OracleConnectionStringBuilder
            {
                DataSource = string.IsNullOrWhiteSpace(c.OracleDataSource) ? "localhost/XEPDB1" : c.OracleDataSource.Trim(),
                UserID = c.OracleUser ?? string.Empty,
                Password = c.OraclePassword ?? string.Empty
            };

            return builder.ConnectionString;
        }
    }

    /// <summary>
    /// Connection probe for setup wizard validation (connect, per-table access).
    /// </summary>
    public sealed class DatabaseProbeResult
    {
        /// <summary>
        /// False only for results built by Failed.
        /// </summary>
        public bool ConnectionOk { get; private set; }
        /// <summary>
        /// Reflects the schema check only when the caller asked for one, and is false whenever
        /// ConnectionOk is false.
        /// </summary>
        public bool SchemaReady { get; private set; }
        /// <summary>
        /// Never null from any of the three factory methods.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> MissingTables { get; private set; }
        /// <summary>
        /// Set only by Failed.
        /// </summary>
        public string Error { get; private set; }

        public static DatabaseProbeResult Ok(bool schemaReady)
        {
            return new DatabaseProbeResult
            {
                ConnectionOk = true,
                SchemaReady = schemaReady,
                MissingTables = Array.Empty<string>()
            };
        }

        public static DatabaseProbeResult SchemaMissing(System.Collections.Generic.IReadOnlyList<string> missing)
        {
            return new DatabaseProbeResult
            {
                ConnectionOk = true,
                SchemaReady = false,
                MissingTables = missing ?? Array.Empty<string>()
            };
        }

        public static DatabaseProbeResult Failed(string error)
        {
            return new DatabaseProbeResult
            {
                ConnectionOk = false,
                SchemaReady = false,
                MissingTables = Array.Empty<string>(),
                Error = error
            };
        }
    }

    /// <summary>
    /// Provider-safe parameter and SQL construction shared by remote engines.
    /// </summary>
    public static class DatabaseSqlHelper
    {
        /// <summary>
        /// A null value is stored as DBNull.Value, because ADO.NET providers do not send a C# null
        /// as SQL NULL.
        /// </summary>
        public static void AddParameter(DbCommand command, string name, object value)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = NormalizeParameterName(command, name);
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>Oracle uses :name; other providers use @name.</summary>
        public static string NormalizeParameterName(DbCommand command, string name)
        {
            // Null or empty names are returned unchanged without any prefix.
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }

            // Strips any leading @ or : so callers may pass iid, @iid or :iid. Oracle gets the
            // bare name, iid, and other providers get @iid.
            string trimmed = name.TrimStart('@', ':');
            if (command is OracleCommand)
            {
                return trimmed;
            }

            return "@" + trimmed;
        }

        /// <summary>
        /// Blank names are returned as given. Otherwise the closing delimiter is doubled inside the
        /// name so it cannot end the identifier early.
        /// </summary>
        public static string QuoteIdentifier(DatabaseProviderKind provider, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            switch (provider)
            {
                case DatabaseProviderKind.SqlServer:
                    // For example, a]b becomes [a]]b].
                    return "[" + name.Replace("]", "]]") + "]";
                case DatabaseProviderKind.Oracle:
                    // Oracle and SQLite both use ANSI double quotes. Case matters in Oracle once a
                    // name is quoted.
                    return "\"" + name.Replace("\"", "\"\"") + "\"";
                default:
                    return "\"" + name.Replace("\"", "\"\"") + "\"";
            }
        }

        /// <summary>
        /// A limit of zero or below returns the SQL exactly as passed, with no trimming.
        /// </summary>
        public static string ApplyLimit(DatabaseProviderKind provider, string selectSql, int limit)
        {
            if (limit <= 0)
            {
                return selectSql;
            }

            // The trailing semicolon is removed so the Oracle wrapper and the SQLite LIMIT suffix
            // stay inside one statement.
            string trimmed = selectSql.Trim().TrimEnd(';');
            switch (provider)
            {
                case DatabaseProviderKind.SqlServer:
                    // The query is rewritten only for a single simple SELECT with no TOP already
                    // present. Text containing " SELECT " or "TOP " anywhere, such as a subquery,
                    // comes back unchanged and unlimited.
                    if (trimmed.StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase)
                        && trimmed.IndexOf(" SELECT ", StringComparison.OrdinalIgnoreCase) < 0
                        && trimmed.IndexOf("TOP ", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        // Substring(7) drops the leading "SELECT ". For example, "SELECT a FROM
                        // t;" with a limit of 5 becomes "SELECT TOP (5) a FROM t".
                        return "SELECT TOP (" + limit.ToString() + ") " + trimmed.Substring(7);
                    }
                    return trimmed;
                case DatabaseProviderKind.Oracle:
                    // The query is wrapped so that ROWNUM applies after any ORDER BY inside it.
                    // For example, a limit of 5 gives "SELECT * FROM (...) WHERE ROWNUM <= 5".
                    return "SELECT * FROM (" + trimmed + ") WHERE ROWNUM <= " + limit.ToString();
                default:
                    return trimmed + " LIMIT " + limit.ToString();
            }
        }

        /// <summary>
        /// Both arguments are inserted as raw SQL text, so they must already be valid expressions
        /// for the engine.
        /// </summary>
        public static string Coalesce(DatabaseProviderKind provider, string expression, string fallbackSql)
        {
            if (provider == DatabaseProviderKind.Sqlite)
            {
                return "IFNULL(" + expression + ", " + fallbackSql + ")";
            }

            return "COALESCE(" + expression + ", " + fallbackSql + ")";
        }

        /// <summary>
        /// Each variant inserts the setting, or updates its value when the same InstallationId and
        /// Key pair already exists. The pair is the primary key in every schema created below.
        /// </summary>
        public static string BuildUpsertSettingsSql(DatabaseProviderKind provider)
        {
            switch (provider)
            {
                case DatabaseProviderKind.SqlServer:
                    // Key and Value are bracketed because they are reserved words in SQL Server.
                    return "MERGE INTO settings AS target USING (SELECT @iid AS InstallationId, @key AS [Key], @value AS [Value]) AS source "
                        + "ON target.InstallationId = source.InstallationId AND target.[Key] = source.[Key] "
                        + "WHEN MATCHED THEN UPDATE SET [Value] = source.[Value] "
                        + "WHEN NOT MATCHED THEN INSERT (InstallationId, [Key], [Value]) VALUES (source.InstallationId, source.[Key], source.[Value]);";
                case DatabaseProviderKind.Oracle:
                    // Oracle's MERGE selects its source row from dual and uses quoted column names
                    // to match the quoted columns created by the installer.
                    return "MERGE INTO settings target USING (SELECT :iid AS iid_col, :key AS key_col, :value AS value_col FROM dual) source "
                        + "ON (target.\"InstallationId\" = source.iid_col AND target.\"Key\" = source.key_col) "
                        + "WHEN MATCHED THEN UPDATE SET target.\"Value\" = source.value_col "
                        + "WHEN NOT MATCHED THEN INSERT (\"InstallationId\", \"Key\", \"Value\") VALUES (source.iid_col, source.key_col, source.value_col)";
                default:
                    // ON CONFLICT needs a unique constraint on (InstallationId, Key) in the SQLite
                    // table, and excluded refers to the row that failed to insert.
                    return "INSERT INTO settings (InstallationId, Key, Value) VALUES (@iid, @key, @value) "
                        + "ON CONFLICT(InstallationId, Key) DO UPDATE SET Value = excluded.Value;";
            }
        }

        /// <summary>
        /// Returns null for a database NULL and otherwise the value converted to a string, such as
        /// a number as its text. The return type is object, not string.
        /// </summary>
        public static object ReadScalarString(IDataRecord reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal))
            {
                return null;
            }

            object raw = reader.GetValue(ordinal);
            if (raw == null || raw == DBNull.Value)
            {
                return null;
            }

            return Convert.ToString(raw);
        }
    }

    /// <summary>
    /// Creates SensorPulse tables on remote engines.
    /// </summary>
    public static class RemoteSchemaInstaller
    {
        public static void EnsureSchema(DbConnection connection, DatabaseProviderKind provider)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            // An already open connection is reused. A closed one is opened here and left open for
            // the caller.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            // Statements run one by one, and any that fail are skipped, so calling this again on
            // an existing schema is harmless. The version row is written after the loop.
            foreach (string sql in GetSchemaStatements(provider))
            {
                ExecuteIgnoreExists(connection, sql);
            }

            EnsureSchemaVersion(connection, provider);
        }

        /// <summary>
        /// The reading tables come first, in HardwareReadingTables.All order, followed by the five
        /// fixed tables. Probe and transfers both rely on this list.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> GetTransferTableNames()
        {
            foreach (string t in HardwareReadingTables.All)
            {
                yield return t;
            }

            yield return "alerts";
            yield return "settings";
            yield return "installed_apps";
            yield return "benchmark_runs";
            yield return "benchmark_score_snapshots";
        }

        /// <summary>
        /// Writes version 13 under key DbSchemaVersion for installation "system", replacing any
        /// earlier value through the upsert.
        /// </summary>
        private static void EnsureSchemaVersion(DbConnection connection, DatabaseProviderKind provider)
        {
            string version = 13.ToString();
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = DatabaseSqlHelper.BuildUpsertSettingsSql(provider);
                // Both branches give the same final parameter names, because AddParameter strips
                // any prefix and adds the right one for the command type.
                if (provider == DatabaseProviderKind.Oracle)
                {
                    DatabaseSqlHelper.AddParameter(command, "iid", "system");
                    DatabaseSqlHelper.AddParameter(command, "key", "DbSchemaVersion");
                    DatabaseSqlHelper.AddParameter(command, "value", version);
                }
                else
                {
                    DatabaseSqlHelper.AddParameter(command, "@iid", "system");
                    DatabaseSqlHelper.AddParameter(command, "@key", "DbSchemaVersion");
                    DatabaseSqlHelper.AddParameter(command, "@value", version);
                }

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Every DbException is swallowed, not only "already exists" errors, so a statement that
        /// fails for another reason is silently skipped.
        /// </summary>
        private static void ExecuteIgnoreExists(DbConnection connection, string sql)
        {
            try
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            }
            catch (DbException)
            {
                // Table/index already exists
            }
        }

        /// <summary>
        /// Yields nothing for SQLite, so EnsureSchema on a SQLite connection only writes the
        /// version row.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> GetSchemaStatements(DatabaseProviderKind provider)
        {
            if (provider == DatabaseProviderKind.SqlServer)
            {
                foreach (string table in HardwareReadingTables.All)
                {
                    yield return BuildSqlServerReadingTable(table);
                    // Each reading table gets two indexes: one by installation, sensor and time,
                    // and one by installation and time.
                    yield return "CREATE INDEX ix_" + table + "_sensor_time ON " + table + " (InstallationId, SensorIdentifier, Timestamp);";
                    yield return "CREATE INDEX ix_" + table + "_timestamp ON " + table + " (InstallationId, Timestamp);";
                }

                yield return "CREATE TABLE alerts (Id BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY, InstallationId NVARCHAR(64) NOT NULL, SensorIdentifier NVARCHAR(512) NOT NULL, SensorName NVARCHAR(512) NULL, HardwareName NVARCHAR(512) NULL, Value FLOAT NOT NULL, Unit NVARCHAR(64) NULL, Severity INT NOT NULL, Message NVARCHAR(MAX) NULL, Timestamp NVARCHAR(64) NOT NULL);";
                yield return "CREATE INDEX ix_alerts_time ON alerts (InstallationId, Timestamp DESC);";
                yield return "CREATE INDEX ix_alerts_sensor_time ON alerts (InstallationId, SensorIdentifier, Timestamp DESC);";
                yield return "CREATE TABLE settings (InstallationId NVARCHAR(64) NOT NULL, [Key] NVARCHAR(256) NOT NULL, [Value] NVARCHAR(MAX) NULL, CONSTRAINT PK_settings PRIMARY KEY (InstallationId, [Key]));";
                yield return "CREATE TABLE installed_apps (Id BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY, InstallationId NVARCHAR(64) NOT NULL, Name NVARCHAR(512) NOT NULL, LaunchPath NVARCHAR(1024) NULL, ExePath NVARCHAR(1024) NULL, CategoryKey NVARCHAR(128) NULL, IsGame INT NOT NULL CONSTRAINT DF_installed_apps_IsGame DEFAULT(0), Publisher NVARCHAR(512) NULL, Version NVARCHAR(128) NULL, InstallDate NVARCHAR(64) NULL, DiskBytes BIGINT NULL, ScannedAt NVARCHAR(64) NOT NULL);";
                yield return "CREATE TABLE benchmark_runs (Id BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY, InstallationId NVARCHAR(64) NOT NULL, TestType NVARCHAR(128) NOT NULL, Score FLOAT NOT NULL, DurationSeconds FLOAT NOT NULL, PeakTempC FLOAT NULL, SecondaryMetric FLOAT NULL, PeakCpuTempC FLOAT NULL, PeakGpuLoad FLOAT NULL, Profile NVARCHAR(256) NULL, Timestamp NVARCHAR(64) NOT NULL);";
                yield return "CREATE TABLE benchmark_score_snapshots (Id BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY, InstallationId NVARCHAR(64) NOT NULL, Label NVARCHAR(256) NULL, CpuScore FLOAT NULL, GpuScore FLOAT NULL, MemoryScore FLOAT NULL, DiskScore FLOAT NULL, NetworkScore FLOAT NULL, OverallScore FLOAT NULL, CpuHardware NVARCHAR(512) NULL, MemoryHardware NVARCHAR(512) NULL, DiskHardware NVARCHAR(512) NULL, NetworkHardware NVARCHAR(512) NULL, GpuHardware NVARCHAR(512) NULL, Timestamp NVARCHAR(64) NOT NULL);";
                // yield break stops the iterator here so the Oracle block is not run for SQL
                // Server.
                yield break;
            }

            if (provider == DatabaseProviderKind.Oracle)
            {
                foreach (string table in HardwareReadingTables.All)
                {
                    yield return BuildOracleReadingTable(table);
                    // Oracle column names are quoted so they keep their mixed case, which the
                    // quoted names in the upsert and probe SQL depend on.
                    yield return "CREATE INDEX ix_" + table + "_st ON " + table + " (\"InstallationId\", \"SensorIdentifier\", \"Timestamp\")";
                    yield return "CREATE INDEX ix_" + table + "_ts ON " + table + " (\"InstallationId\", \"Timestamp\")";
                }

                yield return "CREATE TABLE alerts (\"Id\" NUMBER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY, \"InstallationId\" NVARCHAR2(64) NOT NULL, \"SensorIdentifier\" NVARCHAR2(512) NOT NULL, \"SensorName\" NVARCHAR2(512), \"HardwareName\" NVARCHAR2(512), \"Value\" BINARY_DOUBLE NOT NULL, \"Unit\" NVARCHAR2(64), \"Severity\" NUMBER(10) NOT NULL, \"Message\" NCLOB, \"Timestamp\" NVARCHAR2(64) NOT NULL)";
                yield return "CREATE TABLE settings (\"InstallationId\" NVARCHAR2(64) NOT NULL, \"Key\" NVARCHAR2(256) NOT NULL, \"Value\" NCLOB, CONSTRAINT pk_settings PRIMARY KEY (\"InstallationId\", \"Key\"))";
                yield return "CREATE TABLE installed_apps (\"Id\" NUMBER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY, \"InstallationId\" NVARCHAR2(64) NOT NULL, \"Name\" NVARCHAR2(512) NOT NULL, \"LaunchPath\" NVARCHAR2(1024), \"ExePath\" NVARCHAR2(1024), \"CategoryKey\" NVARCHAR2(128), \"IsGame\" NUMBER(1) DEFAULT 0 NOT NULL, \"Publisher\" NVARCHAR2(512), \"Version\" NVARCHAR2(128), \"InstallDate\" NVARCHAR2(64), \"DiskBytes\" NUMBER(19), \"ScannedAt\" NVARCHAR2(64) NOT NULL)";
                yield return "CREATE TABLE benchmark_runs (\"Id\" NUMBER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY, \"InstallationId\" NVARCHAR2(64) NOT NULL, \"TestType\" NVARCHAR2(128) NOT NULL, \"Score\" BINARY_DOUBLE NOT NULL, \"DurationSeconds\" BINARY_DOUBLE NOT NULL, \"PeakTempC\" BINARY_DOUBLE, \"SecondaryMetric\" BINARY_DOUBLE, \"PeakCpuTempC\" BINARY_DOUBLE, \"PeakGpuLoad\" BINARY_DOUBLE, \"Profile\" NVARCHAR2(256), \"Timestamp\" NVARCHAR2(64) NOT NULL)";
                yield return "CREATE TABLE benchmark_score_snapshots (\"Id\" NUMBER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY, \"InstallationId\" NVARCHAR2(64) NOT NULL, \"Label\" NVARCHAR2(256), \"CpuScore\" BINARY_DOUBLE, \"GpuScore\" BINARY_DOUBLE, \"MemoryScore\" BINARY_DOUBLE, \"DiskScore\" BINARY_DOUBLE, \"NetworkScore\" BINARY_DOUBLE, \"OverallScore\" BINARY_DOUBLE, \"CpuHardware\" NVARCHAR2(512), \"MemoryHardware\" NVARCHAR2(512), \"DiskHardware\" NVARCHAR2(512), \"NetworkHardware\" NVARCHAR2(512), \"GpuHardware\" NVARCHAR2(512), \"Timestamp\" NVARCHAR2(64) NOT NULL)";
            }
        }

        /// <summary>
        /// All hardware reading tables share one column layout, and only the table name changes.
        /// The name is concatenated without quoting.
        /// </summary>
        private static string BuildSqlServerReadingTable(string tableName)
        {
            return "CREATE TABLE " + tableName + " (Id BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY, InstallationId NVARCHAR(64) NOT NULL, SensorIdentifier NVARCHAR(512) NOT NULL, SensorName NVARCHAR(512) NULL, TileTitle NVARCHAR(512) NULL, HardwareName NVARCHAR(512) NULL, SensorType NVARCHAR(128) NULL, Unit NVARCHAR(64) NULL, Value FLOAT NOT NULL, DisplayValue NVARCHAR(256) NULL, Severity INT NOT NULL, Timestamp NVARCHAR(64) NOT NULL);";
        }

        private static string BuildOracleReadingTable(string tableName)
        {
            // Same columns as the SQL Server layout, with BINARY_DOUBLE for FLOAT and quoted
            // mixed-case column names.
            return "CREATE TABLE " + tableName + " (\"Id\" NUMBER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY, \"InstallationId\" NVARCHAR2(64) NOT NULL, \"SensorIdentifier\" NVARCHAR2(512) NOT NULL, \"SensorName\" NVARCHAR2(512), \"TileTitle\" NVARCHAR2(512), \"HardwareName\" NVARCHAR2(512), \"SensorType\" NVARCHAR2(128), \"Unit\" NVARCHAR2(64), \"Value\" BINARY_DOUBLE NOT NULL, \"DisplayValue\" NVARCHAR2(256), \"Severity\" NUMBER(10) NOT NULL, \"Timestamp\" NVARCHAR2(64) NOT NULL)";
        }
    }
}

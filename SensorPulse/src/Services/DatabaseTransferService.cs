/*
 * Copies every table listed by RemoteSchemaInstaller.GetTransferTableNames from one database
 * configuration to another, across SQLite, SQL Server and Oracle. Transfer opens both connections,
 * prepares the schema on each, and then works through the tables one at a time. For each table it
 * checks that the table exists, optionally empties the target, and copies rows with SELECT * and a
 * parameterized insert built from the source's column names. Progress is reported before and after
 * each table, and the return value is the total number of rows copied.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace SensorPulse.Services
{
    /// <summary>
    /// Copies all SensorPulse tables between SQLite / SQL Server / Oracle connections.
    /// </summary>
    public sealed class DatabaseTransferService
    {
        /// <summary>
        /// Before a table is copied, TablesCompleted is its zero-based index and RowsCopied is left
        /// at 0. After the table is copied, TablesCompleted is index + 1 and RowsCopied is the
        /// running total for all tables so far.
        /// </summary>
        public sealed class ProgressUpdate
        {
            public string TableName { get; set; }
            public int TablesCompleted { get; set; }
            public int TablesTotal { get; set; }
            public long RowsCopied { get; set; }
            public string Message { get; set; }
        }

        public long Transfer(
            DatabaseProviderConfig source,
            DatabaseProviderConfig target,
            Action<ProgressUpdate> progress = null,
            bool clearTargetFirst = true)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (target == null) throw new ArgumentNullException(nameof(target));

            // The table list is materialized once, so its count stays fixed for the progress
            // reports.
            var tables = RemoteSchemaInstaller.GetTransferTableNames().ToList();
            long totalRows = 0;

            using (var sourceConn = DatabaseConnectionFactory.CreateConnection(source))
            using (var targetConn = DatabaseConnectionFactory.CreateConnection(target))
            {
                sourceConn.Open();
                targetConn.Open();

                // The schema is ensured on the source as well as the target, so tables the source
                // lacks can still appear empty and copy cleanly.
                PrepareSchema(source, sourceConn);
                PrepareSchema(target, targetConn);

                for (var i = 0; i < tables.Count; i++)
                {
                    var table = tables[i];
                    progress?.Invoke(new ProgressUpdate
                    {
                        TableName = table,
                        TablesCompleted = i,
                        TablesTotal = tables.Count,
                        Message = Helpers.Loc.Format("Main.Settings.Database.Transfer.Progress", table, i + 1, tables.Count)
                    });

                    // Tables missing from the source are skipped without a second progress update.
                    if (!TableExists(sourceConn, source.Provider, table))
                        continue;

                    // With clearTargetFirst set to false, the copied rows are added to whatever
                    // the target table already holds.
                    if (clearTargetFirst && TableExists(targetConn, target.Provider, table))
                        ClearTable(targetConn, target.Provider, table);

                    // Each table commits on its own, so a failure partway through leaves the
                    // earlier tables copied in the target.
                    var copied = CopyTable(sourceConn, source.Provider, targetConn, target.Provider, table);
                    totalRows += copied;
                    progress?.Invoke(new ProgressUpdate
                    {
                        TableName = table,
                        TablesCompleted = i + 1,
                        TablesTotal = tables.Count,
                        RowsCopied = totalRows,
                        Message = Helpers.Loc.Format("Main.Settings.Database.Transfer.TableDone", table, copied)
                    });
                }
            }

            return totalRows;
        }

        /// <summary>
        /// SQLite schemas are created through a temporary DatabaseService on the resolved file
        /// path, using a connection separate from the one passed in. SQL Server and Oracle schemas
        /// are created on the given open connection.
        /// </summary>
        private static void PrepareSchema(DatabaseProviderConfig config, DbConnection connection)
        {
            if (config.Provider == DatabaseProviderKind.Sqlite)
            {
                using (var svc = new DatabaseService(DatabaseConnectionFactory.ResolveSqlitePath(config)))
                    svc.Initialize();
                return;
            }

            RemoteSchemaInstaller.EnsureSchema(connection, config.Provider);
        }

        /// <summary>
        /// Checks the provider's catalog for a table with this name and returns true when any row
        /// comes back.
        /// </summary>
        private static bool TableExists(DbConnection connection, DatabaseProviderKind provider, string table)
        {
            using (var command = connection.CreateCommand())
            {
                switch (provider)
                {
                    case DatabaseProviderKind.SqlServer:
                        command.CommandText = "SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @name";
                        DatabaseSqlHelper.AddParameter(command, "@name", table);
                        break;
                    case DatabaseProviderKind.Oracle:
                        command.CommandText = "SELECT 1 FROM USER_TABLES WHERE TABLE_NAME = :name";
                        // The name is upper-cased because Oracle stores unquoted table names in
                        // USER_TABLES in upper case.
                        DatabaseSqlHelper.AddParameter(command, "name", table.ToUpperInvariant());
                        break;
                    default:
                        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @name LIMIT 1";
                        DatabaseSqlHelper.AddParameter(command, "@name", table);
                        break;
                }

                var result = command.ExecuteScalar();
                return result != null && result != DBNull.Value;
            }
        }

        private static void ClearTable(DbConnection connection, DatabaseProviderKind provider, string table)
        {
            using (var command = connection.CreateCommand())
            {
                // Removes every row of the table without a transaction and without an installation
                // filter.
                command.CommandText = $"DELETE FROM {FormatTable(provider, table)}";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Copies all rows of one table and returns how many were inserted. The target must have
        /// columns with the same names as the source.
        /// </summary>
        private static long CopyTable(
            DbConnection sourceConnection,
            DatabaseProviderKind sourceProvider,
            DbConnection targetConnection,
            DatabaseProviderKind targetProvider,
            string table)
        {
            using (var selectCommand = sourceConnection.CreateCommand())
            {
                selectCommand.CommandText = $"SELECT * FROM {FormatTable(sourceProvider, table)}";
                using (var reader = selectCommand.ExecuteReader())
                {
                    var columns = new List<string>();
                    for (var i = 0; i < reader.FieldCount; i++)
                        columns.Add(reader.GetName(i));

                    // A result set with no columns copies nothing.
                    if (columns.Count == 0) return 0;

                    // A SQL Server target rejects explicit values for an identity column unless
                    // IDENTITY_INSERT is on, so it is switched on whenever an Id column is present
                    // to keep the source Id values.
                    var useIdentityInsert = targetProvider == DatabaseProviderKind.SqlServer &&
                                           columns.Any(c => string.Equals(c, "Id", StringComparison.OrdinalIgnoreCase));

                    try
                    {
                        if (useIdentityInsert)
                            ExecuteNonQuery(targetConnection, $"SET IDENTITY_INSERT {FormatTable(targetProvider, table)} ON");

                        var insertSql = BuildInsertSql(targetProvider, table, columns);
                        long count = 0;
                        using (var tx = targetConnection.BeginTransaction())
                        using (var insert = targetConnection.CreateCommand())
                        {
                            insert.Transaction = tx;
                            insert.CommandText = insertSql;
                            foreach (var col in columns)
                                DatabaseSqlHelper.AddParameter(insert, ParamName(targetProvider, col), DBNull.Value);

                            while (reader.Read())
                            {
                                for (var i = 0; i < columns.Count; i++)
                                {
                                    var value = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);

                                    // SQL NULLs, and any null a provider returns, are sent as
                                    // DBNull.Value.
                                    insert.Parameters[i].Value = value ?? DBNull.Value;
                                }

                                insert.ExecuteNonQuery();
                                count++;
                            }

                            tx.Commit();
                        }

                        return count;
                    }
                    finally
                    {
                        // IDENTITY_INSERT is switched off in every case. Any error from doing so
                        // is ignored so it cannot replace the copy's own result or exception.
                        if (useIdentityInsert)
                        {
                            try
                            {
                                ExecuteNonQuery(targetConnection, $"SET IDENTITY_INSERT {FormatTable(targetProvider, table)} OFF");
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        private static string BuildInsertSql(DatabaseProviderKind provider, string table, IList<string> columns)
        {
            var columnList = string.Join(", ", columns.Select(c => QuoteColumn(provider, c)));
            var valueList = string.Join(", ", columns.Select(c =>
                provider == DatabaseProviderKind.Oracle ? ":" + SanitizeParam(c)
                : "@" + SanitizeParam(c)));
            return $"INSERT INTO {FormatTable(provider, table)} ({columnList}) VALUES ({valueList})";
        }

        /// <summary>
        /// Replaces spaces so a column name can be used as a parameter name, turning "Sensor Name"
        /// into "Sensor_Name".
        /// </summary>
        private static string SanitizeParam(string column) => column.Replace(" ", "_");

        /// <summary>
        /// Oracle parameters are added without the ':' used in the SQL text, while the other
        /// providers use '@'. This matches the pattern AdoSensorDatabase uses when adding
        /// parameters.
        /// </summary>
        private static string ParamName(DatabaseProviderKind provider, string column)
        {
            var name = SanitizeParam(column);
            return provider == DatabaseProviderKind.Oracle ? name : "@" + name;
        }

        private static string FormatTable(DatabaseProviderKind provider, string table)
        {
            return table;
        }

        /// <summary>
        /// Only Key and Value are quoted, using brackets on SQL Server and double quotes on Oracle,
        /// as in the settings queries in AdoSensorDatabase. SQLite and every other column are left
        /// unquoted.
        /// </summary>
        private static string QuoteColumn(DatabaseProviderKind provider, string column)
        {
            if (provider == DatabaseProviderKind.SqlServer && 
                (string.Equals(column, "Key", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(column, "Value", StringComparison.OrdinalIgnoreCase)))
                return "[" + column + "]";
            if (provider == DatabaseProviderKind.Oracle && 
                (string.Equals(column, "Key", StringComparison.OrdinalIgnoreCase) 
                 || string.Equals(column, "Value", StringComparison.OrdinalIgnoreCase)))
                return "\"" + column + "\"";
            return column;
        }

        /// <summary>
        /// Runs a single statement outside any transaction.
        /// </summary>
        private static void ExecuteNonQuery(DbConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }
}

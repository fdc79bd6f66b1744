// Plain stand-in for Oracle.ManagedDataAccess.Client.OracleConnection (the .NET Framework package is
// not served here). No Oracle server exists on this machine: Open always fails, so every caller takes
// its "cannot connect" path.
using System;
using System.Data;
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleConnection : DbConnection
    {
        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }

        public override string Database => string.Empty;

        public override string DataSource => new OracleConnectionStringBuilder { ConnectionString = ConnectionString ?? string.Empty }.DataSource;

        public override string ServerVersion => throw NotOpen();

        public override ConnectionState State => ConnectionState.Closed;

        public override void Open()
        {
            throw new InvalidOperationException("Oracle client is not available: no connection to '" + DataSource + "' can be opened.");
        }

        public override void Close()
        {
        }

        public override void ChangeDatabase(string databaseName) => throw NotOpen();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw NotOpen();

        protected override DbCommand CreateDbCommand() => throw NotOpen();

        private static InvalidOperationException NotOpen() => new InvalidOperationException("The Oracle connection is not open.");
    }
}

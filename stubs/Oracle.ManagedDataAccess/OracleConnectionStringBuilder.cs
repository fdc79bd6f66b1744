// Plain stand-in for Oracle.ManagedDataAccess.Client.OracleConnectionStringBuilder: the three keys
// SensorPulse sets, kept in the ordinary connection-string dictionary.
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// Models only three keys, unlike the library's builder; an absent or non-string value reads as
    /// an empty string.
    /// </summary>
    public sealed class OracleConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource
        {
            get => Get("Data Source");
            set => this["Data Source"] = value;
        }

        public string UserID
        {
            get => Get("User Id");
            set => this["User Id"] = value;
        }

        public string Password
        {
            get => Get("Password");
            set => this["Password"] = value;
        }

        private string Get(string key) => TryGetValue(key, out var value) ? value as string ?? string.Empty : string.Empty;
    }
}

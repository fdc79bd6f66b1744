using System;
using System.Collections.Generic;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Guards table names that are spliced into SQL text: only the program's own tables pass.
    /// </summary>
    internal static class SqlSafe
    {
        private static readonly HashSet<string> KnownTables = new HashSet<string>(
            HardwareReadingTables.All,
            StringComparer.Ordinal)
        {
            HardwareReadingTables.Alerts,
            HardwareReadingTables.Settings,
            HardwareReadingTables.InstalledApps,
            "benchmark_runs",
            "benchmark_score_snapshots"
        };

        /// <summary>Returns the name unchanged, or throws when it is not a known table.</summary>
        public static string RequireTable(string tableName)
        {
            if (tableName == null || !KnownTables.Contains(tableName))
                throw new ArgumentException("Unknown table name: " + tableName, nameof(tableName));

            return tableName;
        }
    }
}

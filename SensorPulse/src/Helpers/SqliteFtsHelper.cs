using System.Data.Common;
using System.Data.SQLite;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Runtime detection of which FTS engine the bundled <c>sqlite3</c> library was built with.
    /// The native library varies by build flags, so a quick virtual-table probe decides.
    ///
    /// Caches the result in a static — the sqlite build is a per-process property we don't want
    /// to re-probe on every connection open.
    /// </summary>
    internal static class SqliteFtsHelper
    {
        /// <summary>
        /// Shared by all connections for the process lifetime, and not synchronized, so concurrent
        /// first calls may each run the probe.
        /// </summary>
        private static AlertFtsEngine? _cachedEngine;

        /// <summary>
        /// Picks the highest-fidelity FTS engine the connected sqlite3 supports. The probe creates a
        /// throwaway virtual table, then drops it; the result is cached after the first call.
        /// </summary>
        public static AlertFtsEngine DetectAlertFtsEngine(SQLiteConnection connection)
        {
            if (_cachedEngine is not null)
            {
                return _cachedEngine.Value;
            }

            var engine = AlertFtsEngine.None;
            // FTS5 is preferred and FTS4 is tried only when FTS5 fails; if both fail, None is
            // cached too, so no later probe runs.
            if (CanCreateModule(connection, "fts5"))
            {
                engine = AlertFtsEngine.Fts5;
            }
            else if (CanCreateModule(connection, "fts4"))
            {
                engine = AlertFtsEngine.Fts4;
            }

            _cachedEngine = engine;
            return engine;
        }

        private static bool CanCreateModule(SQLiteConnection connection, string module)
        {
            var probeTable = $"__sp_fts_probe_{module}";
            try
            {
                // Drops any probe table left over from an earlier interrupted run, so the CREATE
                // cannot fail just because the table exists.
                Execute(connection, $"DROP TABLE IF EXISTS {probeTable};");
                Execute(connection, $"CREATE VIRTUAL TABLE {probeTable} USING {module}(x);");
                Execute(connection, $"DROP TABLE {probeTable};");
                return true;
            }
            catch (SQLiteException)
            {
                // Treat any SQLite failure as "module unavailable" and fall through to the next
                // preference level. FTS is optional, so nothing is rethrown.
                try { Execute(connection, $"DROP TABLE IF EXISTS {probeTable};"); }
                catch { /* ignore */ }
                return false;
            }
        }

        private static void Execute(SQLiteConnection connection, string sql)
        {
            using var cmd = new SQLiteCommand(sql, connection);
            cmd.ExecuteNonQuery();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Physical SQLite tables for v4 normalized reading storage.
    /// Schema v13: all logged sensors.
    /// Informational rows use Severity=3; alert-eligible rows use 0–2 like the live overlay.
    /// SensorPulse.sqlite: Normal=0, Warning=1, Critical=2, Informational=3.
    /// </summary>
    internal static class HardwareReadingTables
    {
        /// <summary>
        /// Hardware-class reading tables. <see cref="GetTableName"/> and
        /// <see cref="ResolveTableForIdentifier"/> map sensors onto them.
        /// </summary>
        public const string Cpu = "readings_cpu";
        /// <summary>
        /// The remaining constants are likewise used verbatim as SQL identifiers in the DDL below,
        /// so each must stay a plain identifier with no quoting needed.
        /// </summary>
        public const string Gpu = "readings_gpu";
        public const string Motherboard = "readings_motherboard";
        public const string Memory = "readings_memory";
        public const string Storage = "readings_storage";
        public const string Network = "readings_network";
        public const string Controller = "readings_controller";
        public const string Battery = "readings_battery";
        public const string Psu = "readings_psu";
        public const string Power = "readings_power";
        public const string Thermal = "readings_thermal";
        public const string Other = "readings_other";

        /// <summary>
        /// Support tables (alerts, settings, installed_apps).
        /// </summary>
        public const string Alerts = "alerts";
        public const string Settings = "settings";
        public const string InstalledApps = "installed_apps";

        /// <summary>
        /// Convenience read surfaces; the readings_* tables remain the writer target.
        /// </summary>
        public const string ViewSensorReadings = "v_sensor_readings";
        public const string ViewInstalledApps = "v_installed_apps";
        public const string ViewAlertsReadable = "v_alerts_readable";
        public const string ViewBenchmarkRunsReadable = "v_benchmark_runs_readable";

        /// <summary>
        /// Optional FTS side-table for alert-history full-text search; engine selection via
        /// <see cref="SqliteFtsHelper.DetectAlertFtsEngine"/>.
        /// </summary>
        public const string AlertsFts = "alerts_fts";

        /// <summary>
        /// Marker embedded by <see cref="BuildAllSensorReadingsAdminSql"/> and recognised by
        /// <see cref="TryParseAllSensorReadingsAdminQuery"/>.
        /// </summary>
        public const string AllSensorReadingsAdminMarker = "@SensorPulse AllSensorReadings";

        /// <summary>
        /// Matches the Schema v13 named in the class summary; raising it implies new DDL or
        /// migration steps elsewhere.
        /// </summary>
        public const int CurrentSchemaVersion = 13;

        /// <summary>
        /// Returns the readings_* table name for <paramref name="hardwareType"/>.
        /// Blank input (empty / whitespace) and unknown hardware types map to readings_other.
        /// </summary>
        public static string GetTableName(string hardwareType)
        {
            if (string.IsNullOrWhiteSpace(hardwareType))
            {
                return Other;
            }

            // Matching is ordinal and case-sensitive after trimming, so "cpu" falls through to
            // readings_other while " Cpu " resolves to readings_cpu.
            switch (hardwareType.Trim())
            {
                case "Cpu":
                    return Cpu;
                case "Gpu":
                case "GpuNvidia":
                case "GpuAmd":
                case "GpuIntel":
                    return Gpu;
                case "Motherboard":
                case "SuperIo":
                case "EmbeddedController":
                    return Motherboard;
                case "Memory":
                    return Memory;
                case "Storage":
                    return Storage;
                case "Network":
                    return Network;
                case "Cooler":
                case "Controller":
                    return Controller;
                case "Battery":
                    return Battery;
                case "Psu":
                    return Psu;
                case "Power":
                case "PowerMonitor":
                    return Power;
                // EnergyCost is listed explicitly so it stays in readings_other even if the
                // default branch changes.
                case "EnergyCost":
                    return Other;
                case "Thermal":
                    return Thermal;
                default:
                    return Other;
            }
        }

        public static string ResolveTableForIdentifier(string sensorIdentifier)
        {
            if (string.IsNullOrWhiteSpace(sensorIdentifier))
            {
                return Other;
            }

            var id = sensorIdentifier;
            // Order matters: the specific prefixes are tested before the looser substring checks,
            // so "/gpu-direct/..." never reaches the "/gpu-" test and "/energycost/..." cannot
            // match "/power" or any other fragment later on.
            if (id.StartsWith("/energycost/", StringComparison.OrdinalIgnoreCase))
            {
                return Other;
            }

            if (id.StartsWith("/wmi-thermal", StringComparison.OrdinalIgnoreCase))
            {
                return Thermal;
            }

            if (id.StartsWith("/cpu-direct/", StringComparison.OrdinalIgnoreCase))
            {
                return Cpu;
            }

            if (id.StartsWith("/gpu-direct/", StringComparison.OrdinalIgnoreCase))
            {
                return Gpu;
            }

            // CPU identifiers: /amdcpu/..., /intelcpu/..., /cpu/...
            if (id.IndexOf("/amdcpu", StringComparison.OrdinalIgnoreCase) >= 0
                || id.IndexOf("/intelcpu", StringComparison.OrdinalIgnoreCase) >= 0
                || id.IndexOf("/cpu/", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Cpu;
            }

            // /gpu-... and plain /gpu/ prefixes all resolve to readings_gpu.
            if (id.IndexOf("/gpu-", StringComparison.OrdinalIgnoreCase) >= 0
                || id.IndexOf("/gpu/", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Gpu;
            }
            if (id.IndexOf("/motherboard", StringComparison.OrdinalIgnoreCase) >= 0
                || id.IndexOf("/lpc/", StringComparison.OrdinalIgnoreCase) >= 0
                || id.IndexOf("/chipset", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Motherboard;
            }

            // "/ram" also matches any identifier with a segment that starts with "ram", so this
            // group has to stay after the CPU, GPU and motherboard checks.
            if (id.IndexOf("/ram", StringComparison.OrdinalIgnoreCase) >= 0
                || id.IndexOf("/memory", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Memory;
            }
            if (id.IndexOf("/nvme", StringComparison.OrdinalIgnoreCase) >= 0
                || id.IndexOf("/hdd", StringComparison.OrdinalIgnoreCase) >= 0
                || id.IndexOf("/ssd", StringComparison.OrdinalIgnoreCase) >= 0
                || id.IndexOf("/storage", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Storage;
            }
            if (id.IndexOf("/nic", StringComparison.OrdinalIgnoreCase) >= 0
                || id.IndexOf("/network", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Network;
            }

            // "/psu" and "/battery" are tested before the broader "/power" so identifiers
            // containing both resolve to the more specific table.
            if (id.IndexOf("/psu", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Psu;
            }
            if (id.IndexOf("/battery", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Battery;
            }
            if (id.IndexOf("/power", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Power;
            }

            return Other;
        }

        /// <summary>
        /// A real hardware type takes precedence; the identifier is consulted only when the type is
        /// blank or "Unknown" in any case.
        /// </summary>
        public static string ResolveTable(string hardwareType, string sensorIdentifier)
        {
            if (!string.IsNullOrWhiteSpace(hardwareType) &&
                !string.Equals(hardwareType, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                return GetTableName(hardwareType);
            }

            return ResolveTableForIdentifier(sensorIdentifier);
        }

        /// <summary>
        /// v4 reading-table DDL (also used for migration / rebuild).
        /// </summary>
        public static string GetCreateReadingTableSql(string tableName) =>
            $@"
CREATE TABLE IF NOT EXISTS {tableName} (
    Id               INTEGER PRIMARY KEY AUTOINCREMENT,
    InstallationId   TEXT    NOT NULL,
    SensorIdentifier TEXT    NOT NULL,
    SensorName       TEXT,
    TileTitle        TEXT,
    HardwareName     TEXT,
    SensorType       TEXT,
    Unit             TEXT,
    Value            REAL    NOT NULL,
    DisplayValue     TEXT,
    Severity         INTEGER NOT NULL,
    Timestamp        TEXT    NOT NULL
);";

        /// <summary>
        /// Every index is led by InstallationId, so queries are expected to filter by installation
        /// first; index names embed the table name to stay unique across the twelve tables.
        /// </summary>
        public static IEnumerable<string> GetCreateReadingIndexStatements(string tableName)
        {
            yield return $"CREATE INDEX IF NOT EXISTS ix_{tableName}_sensor_time ON {tableName} (InstallationId, SensorIdentifier, Timestamp);";
            yield return $"CREATE INDEX IF NOT EXISTS ix_{tableName}_timestamp ON {tableName} (InstallationId, Timestamp);";
            yield return $"CREATE INDEX IF NOT EXISTS ix_{tableName}_install ON {tableName} (InstallationId);";
        }

        public static IEnumerable<string> GetCreateTableStatements(string tableName)
        {
            yield return GetCreateReadingTableSql(tableName);
            foreach (var stmt in GetCreateReadingIndexStatements(tableName))
            {
                yield return stmt;
            }
        }

        public static string GetCreateInstalledAppsTableSql() =>
            @"
CREATE TABLE IF NOT EXISTS installed_apps (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    InstallationId TEXT NOT NULL,
    Name          TEXT    NOT NULL,
    LaunchPath    TEXT,
    ExePath       TEXT,
    CategoryKey   TEXT,
    IsGame        INTEGER NOT NULL DEFAULT 0,
    Publisher     TEXT,
    Version       TEXT,
    InstallDate   TEXT,
    DiskBytes     INTEGER,
    ScannedAt     TEXT    NOT NULL
);";

        public static IEnumerable<string> GetCreateInstalledAppsIndexStatements()
        {
            // Unique per installation and launch path; SQLite treats NULLs as distinct, so many
            // rows with a NULL LaunchPath are still allowed.
            yield return "CREATE UNIQUE INDEX IF NOT EXISTS ix_installed_apps_launch ON installed_apps (InstallationId, LaunchPath);";
            yield return "CREATE INDEX IF NOT EXISTS ix_installed_apps_name ON installed_apps (InstallationId, Name);";
            yield return "CREATE INDEX IF NOT EXISTS ix_installed_apps_category ON installed_apps (InstallationId, CategoryKey, Name);";
            yield return "CREATE INDEX IF NOT EXISTS ix_installed_apps_game ON installed_apps (InstallationId, IsGame, Name);";
        }

        public static IEnumerable<string> GetAlertsIndexStatements()
        {
            yield return "CREATE INDEX IF NOT EXISTS ix_alerts_time ON alerts (InstallationId, Timestamp DESC);";
            yield return "CREATE INDEX IF NOT EXISTS ix_alerts_sensor_time ON alerts (InstallationId, SensorIdentifier, Timestamp DESC);";
            yield return "CREATE INDEX IF NOT EXISTS ix_alerts_severity_time ON alerts (InstallationId, Severity, Timestamp DESC);";
        }

        public static IEnumerable<string> GetBenchmarkRunsIndexStatements()
        {
            yield return "CREATE INDEX IF NOT EXISTS IX_benchmark_runs_Timestamp ON benchmark_runs (Timestamp DESC);";
            yield return "CREATE INDEX IF NOT EXISTS ix_benchmark_runs_type_time ON benchmark_runs (TestType, Timestamp DESC);";
        }

        public static IEnumerable<string> GetInstalledAppsCreateStatements()
        {
            yield return GetCreateInstalledAppsTableSql();
            foreach (var stmt in GetCreateInstalledAppsIndexStatements())
            {
                yield return stmt;
            }
        }

        /// <summary>
        /// Convenience view layer: per-component reading views plus readable views over
        /// installed_apps, alerts and benchmark_runs. The readings_* tables remain the writer targets.
        /// </summary>
        public static IEnumerable<string> GetViewCreateStatements()
        {
            foreach (var stmt in GetComponentReadingViewCreateStatements())
            {
                yield return stmt;
            }

            yield return @"
CREATE VIEW IF NOT EXISTS v_installed_apps AS
SELECT
    Id,
    Name,
    CategoryKey,
    CASE WHEN IsGame = 1 THEN 'Game' ELSE 'Program' END AS AppType,
    Publisher,
    Version,
    InstallDate,
    DiskBytes,
    ROUND(DiskBytes / 1048576.0, 1) AS DiskMegabytes,
    ExePath,
    LaunchPath,
    ScannedAt AS LastScanned
FROM installed_apps;";

            yield return @"
CREATE VIEW IF NOT EXISTS v_alerts_readable AS
SELECT
    Id,
    SensorIdentifier,
    SensorName,
    HardwareName,
    Value,
    Unit,
    Severity,
    CASE Severity
        WHEN 0 THEN 'Normal'
        WHEN 1 THEN 'Warning'
        WHEN 2 THEN 'Critical'
        ELSE 'Unknown'
    END AS SeverityName,
    Message,
    Timestamp
FROM alerts;";

            yield return @"
CREATE VIEW IF NOT EXISTS v_benchmark_runs_readable AS
SELECT
    Id,
    TestType,
    DurationSeconds,
    Metric,
    Points,
    Timestamp,
    PeakTempC,
    SecondaryMetric,
    PeakCpuTempC,
    PeakGpuLoad,
    Profile
FROM benchmark_runs;";
        }

        /// <summary>
        /// Optional FTS side-table for alerts, purely for search. FTS5 is used when available,
        /// otherwise FTS4; with neither, no statements are produced.
        ///
        /// Design: content-table FTS (`content='alerts'`). Source of truth stays on `alerts`;
        /// the FTS index is derived and kept in sync by triggers.
        ///
        /// Indexed columns: SensorName, HardwareName, Message.
        /// </summary>
        public static IEnumerable<string> GetAlertFtsCreateStatements(AlertFtsEngine engine)
        {
            // Both engines use the same table name, so only one can exist at a time; each engine
            // gets its own sync triggers below.
            if (engine == AlertFtsEngine.Fts5)
            {
                yield return @"
CREATE VIRTUAL TABLE IF NOT EXISTS alerts_fts USING fts5(
    SensorName,
    HardwareName,
    Message,
    content='alerts',
    content_rowid='Id',
    tokenize='unicode61 remove_diacritics 2'
);";
            }
            else if (engine == AlertFtsEngine.Fts4)
            {
                yield return @"
CREATE VIRTUAL TABLE IF NOT EXISTS alerts_fts USING fts4(
    SensorName,
    HardwareName,
    Message,
    content='alerts'
);";
            }
            else
            {
                // Without an FTS engine no triggers are created either, because they would write
                // to a table that does not exist.
                yield break;
            }

            foreach (var stmt in engine == AlertFtsEngine.Fts4 ? GetAlertFts4TriggerStatements() : GetAlertFtsTriggerStatements())
            {
                yield return stmt;
            }
        }

        /// <summary>
        /// FTS4 sync triggers. FTS4 has no 'delete' insert command, so rows are removed with a plain
        /// DELETE before the alerts row changes, while its old content is still readable.
        /// </summary>
        private static IEnumerable<string> GetAlertFts4TriggerStatements()
        {
            yield return "DROP TRIGGER IF EXISTS alerts_fts_ad;";
            yield return "DROP TRIGGER IF EXISTS alerts_fts_au;";
            yield return BuildAlertFtsInsertTriggerSql();
            yield return BuildAlertFts4DeleteTriggerSql();
            yield return @"CREATE TRIGGER IF NOT EXISTS alerts_fts_bu BEFORE UPDATE ON alerts BEGIN
    DELETE FROM alerts_fts WHERE docid = old.Id;
END;";
            yield return @"CREATE TRIGGER IF NOT EXISTS alerts_fts_au AFTER UPDATE ON alerts BEGIN
    INSERT INTO alerts_fts(docid, SensorName, HardwareName, Message)
    VALUES (new.Id, new.SensorName, new.HardwareName, new.Message);
END;";
        }

        /// <summary>FTS4 counterpart of <see cref="BuildAlertFtsDeleteTriggerSql"/>.</summary>
        public static string BuildAlertFts4DeleteTriggerSql() =>
            @"CREATE TRIGGER IF NOT EXISTS alerts_fts_ad BEFORE DELETE ON alerts BEGIN
    DELETE FROM alerts_fts WHERE docid = old.Id;
END;";

        /// <summary>
        /// FTS5 sync triggers. `old` / `new` rows are the before/after states of the row being deleted /
        /// inserted / updated. The FTS table is updated through its delete + insert API.
        /// </summary>
        private static IEnumerable<string> GetAlertFtsTriggerStatements()
        {
            yield return BuildAlertFtsInsertTriggerSql();
            yield return BuildAlertFtsDeleteTriggerSql();
            yield return BuildAlertFtsUpdateTriggerSql();
        }

        /// <summary>
        /// Public, unlike the other trigger builders, so the delete trigger can be created on its
        /// own.
        /// </summary>
        public static string BuildAlertFtsDeleteTriggerSql() =>
            @"CREATE TRIGGER IF NOT EXISTS alerts_fts_ad AFTER DELETE ON alerts BEGIN
    INSERT INTO alerts_fts(alerts_fts, rowid, SensorName, HardwareName, Message)
    VALUES ('delete', old.Id, old.SensorName, old.HardwareName, old.Message);
END;";

        private static string BuildAlertFtsInsertTriggerSql() =>
            @"CREATE TRIGGER IF NOT EXISTS alerts_fts_ai AFTER INSERT ON alerts BEGIN
    INSERT INTO alerts_fts(rowid, SensorName, HardwareName, Message)
    VALUES (new.Id, new.SensorName, new.HardwareName, new.Message);
END;";

        /// <summary>
        /// An update is applied as a delete of the old values followed by an insert of the new
        /// ones, in that order, under the same rowid.
        /// </summary>
        private static string BuildAlertFtsUpdateTriggerSql() =>
            @"CREATE TRIGGER IF NOT EXISTS alerts_fts_au AFTER UPDATE ON alerts BEGIN
    INSERT INTO alerts_fts(alerts_fts, rowid, SensorName, HardwareName, Message)
    VALUES ('delete', old.Id, old.SensorName, old.HardwareName, old.Message);
    INSERT INTO alerts_fts(rowid, SensorName, HardwareName, Message)
    VALUES (new.Id, new.SensorName, new.HardwareName, new.Message);
END;";

        /// <summary>
        /// Most recent alerts, newest first, without going through FTS. The limit is at least 1.
        /// </summary>
        public static string BuildFastRecentAlertsSql(int limit = 500) =>
            $"SELECT Id, SensorIdentifier, SensorName, HardwareName, Value, Unit, Severity, Message, Timestamp " +
            $"FROM alerts ORDER BY Timestamp DESC LIMIT {Math.Max(1, limit)};";

        /// <summary>
        /// Per-component reading view: each <c>readings_*</c> gets a sibling <c>v_readings_*</c>.
        /// </summary>
        public static string GetComponentViewName(string tableName) => $"v_{tableName}";

        /// <summary>
        /// Recognizes per-component reading views (<c>v_readings_*</c>).
        /// </summary>
        public static bool IsComponentReadingView(string? objectName)
        {
            if (string.IsNullOrWhiteSpace(objectName))
            {
                return false;
            }

            return objectName.StartsWith("v_readings_", StringComparison.OrdinalIgnoreCase);
        }

        public static IEnumerable<string> GetComponentReadingViewCreateStatements()
        {
            foreach (var table in All)
            {
                // Relies on every entry in All starting with "readings_"; for example readings_cpu
                // yields the Component value 'cpu' and the view v_readings_cpu.
                var suffix = table.Substring("readings_".Length);
                var viewName = GetComponentViewName(table);
                yield return
                    $"CREATE VIEW IF NOT EXISTS {viewName} AS " +
                    $"SELECT '{suffix}' AS Component, SensorIdentifier, TileTitle, SensorName, HardwareName, " +
                    $"SensorType, Unit, Value, DisplayValue, Severity, Timestamp FROM {table};";
            }
        }

        /// <summary>
        /// "All sensor readings" helper: produces only the marker comment with the requested
        /// limit (at least 1), recognised by <see cref="TryParseAllSensorReadingsAdminQuery"/>.
        /// </summary>
        public static string BuildAllSensorReadingsAdminSql(int limit = 1000)
        {
            // Only a SQL comment is returned; executing it does nothing, so callers must intercept
            // it with TryParseAllSensorReadingsAdminQuery.
            return $"/* {AllSensorReadingsAdminMarker} limit={Math.Max(1, limit)} */";
        }

        /// <summary>
        /// Recognises the marker comment. Returns the requested limit when present.
        /// </summary>
        public static bool TryParseAllSensorReadingsAdminQuery(string? sql, out int limit)
        {
            // 1000 is also the result when the marker is present without a limit, or when the
            // digits do not fit in an int.
            limit = 1000;
            if (string.IsNullOrWhiteSpace(sql))
            {
                return false;
            }

            // The regex hardcodes the marker text instead of using AllSensorReadingsAdminMarker,
            // so a change to that constant must be repeated here.
            var match = System.Text.RegularExpressions.Regex.Match(
                sql,
                @"@SensorPulse\s+AllSensorReadings(?:[^\d]*limit\s*=\s*(\d+))?",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return false;
            }

            if (match.Groups[1].Success && int.TryParse(match.Groups[1].Value, out var parsed))
            {
                // Clamped to 1..3000, so "limit=0" gives 1 and "limit=9999" gives 3000. Note that
                // the builder clamps only the lower bound.
                limit = Math.Max(1, Math.Min(3000, parsed));
            }

            return true;
        }

        /// <summary>
        /// Inverse of <see cref="GetTableName"/>: maps a readings_* table back to its hardware class
        /// label. Unknown tables fall back to "Other".
        /// </summary>
        public static string GetHardwareTypeForTable(string tableName)
        {
            // The prefix check is ordinal and case-sensitive, so legacy "Readings_Cpu" names map
            // to "Other".
            if (string.IsNullOrWhiteSpace(tableName) || !tableName.StartsWith("readings_", StringComparison.Ordinal))
            {
                return "Other";
            }

            var suffix = tableName.Substring("readings_".Length);
            return suffix switch
            {
                "cpu" => "Cpu",
                "gpu" => "Gpu",
                "motherboard" => "Motherboard",
                "memory" => "Memory",
                "storage" => "Storage",
                "network" => "Network",
                "controller" => "Controller",
                "battery" => "Battery",
                "psu" => "Psu",
                "power" => "Power",
                "thermal" => "Thermal",
                _ => "Other"
            };
        }

        /// <summary>
        /// v3 legacy reading-table DDL (TimestampMs epoch column and no hardware/sensor types).
        /// New writes go to the v4 tables created by <see cref="GetCreateReadingTableSql"/>.
        /// </summary>
        public static string GetLegacyV3ReadingTableSql(string tableName) =>
            $@"
CREATE TABLE IF NOT EXISTS {tableName} (
    Id               INTEGER PRIMARY KEY AUTOINCREMENT,
    SensorIdentifier TEXT    NOT NULL,
    Value            REAL    NOT NULL,
    Severity         INTEGER NOT NULL,
    TimestampMs      INTEGER NOT NULL
);";

        /// <summary>
        /// v3 → v4 rename map; new writes go to <see cref="All"/>.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> LegacyTableRenames =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Readings_Cpu"]         = Cpu,
                ["Readings_Gpu"]         = Gpu,
                ["Readings_Motherboard"] = Motherboard,
                ["Readings_Memory"]      = Memory,
                ["Readings_Storage"]     = Storage,
                ["Readings_Network"]     = Network,
                ["Readings_Controller"]  = Controller,
                ["Readings_Battery"]     = Battery,
                ["Readings_Psu"]         = Psu,
                ["Readings_Power"]       = Power,
                ["Readings_Thermal"]     = Thermal,
                ["Readings_Other"]       = Other,
                ["Alerts"]               = Alerts,
                ["Settings"]             = Settings
            };

        /// <summary>
        /// All 12 readings_* tables.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            Cpu,
            Gpu,
            Motherboard,
            Memory,
            Storage,
            Network,
            Controller,
            Battery,
            Psu,
            Power,
            Thermal,
            Other
        };

        /// <summary>
        /// Columns added on top of the v3 layout.
        /// </summary>
        public static readonly IReadOnlyList<string> ReadingColumnNamesV5 = new[]
        {
            "SensorName",
            "HardwareName",
            "SensorType",
            "Unit"
        };

        /// <summary>
        /// Columns added after the V5 set; the v4 DDL already contains both groups.
        /// </summary>
        public static readonly IReadOnlyList<string> ReadingColumnNamesV6 = new[]
        {
            "TileTitle",
            "DisplayValue"
        };
    }
}

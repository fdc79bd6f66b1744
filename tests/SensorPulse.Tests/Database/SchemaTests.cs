/*
 * Checks schema creation and upgrade. On a new file, Initialize writes the current schema and its
 * DbSchemaVersion row under the 'system' installation. On a version-1 file it moves the rows into
 * the per-hardware tables, keeps Theme but not License.Key, tags the rows with this installation
 * and removes the old tables. It still records the version when the legacy Settings table is
 * missing.
 */
using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.Database
{
    public class SchemaTests
    {
        [Fact]
        public void Initialize_CreatesTheCurrentSchemaOnAFreshFile()
        {
            using (TestDatabase.Create(out var path))
            {
                Assert.Equal("13", TestDatabase.Scalar(path, "SELECT Value FROM settings WHERE InstallationId = 'system' AND Key = 'DbSchemaVersion';"));
                // The 17 counts the readings_ tables together with the five named tables, and
                // ESCAPE makes the underscore literal, because LIKE otherwise treats _ as any
                // single character.
                Assert.Equal(17L, TestDatabase.Count(path,
                    "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND (name LIKE 'readings\\_%' ESCAPE '\\' OR name IN ('alerts','settings','installed_apps','benchmark_runs','benchmark_score_snapshots'));"));
                Assert.Equal(1L, TestDatabase.Count(path, "SELECT COUNT(*) FROM sqlite_master WHERE name = 'alerts_fts';"));
            }
        }

        [Fact]
        public void Initialize_UpgradesAVersion1DatabaseWithRows()
        {
            var path = TestDatabase.NewPath();
            LegacyDatabase.CreateVersion1(path);

            using (var db = new DatabaseService(path))
            {
                db.Initialize();

                // A null hardware type still finds the upgraded CPU readings, and the old text
                // timestamp parses back to the same DateTime.
                var cpu = db.GetReadingsRange("/amdcpu/0/temperature/0", null, new System.DateTime(2024, 3, 1), new System.DateTime(2024, 3, 2));
                Assert.Equal(new[] { 61.5, 63.0 }, cpu.Select(r => r.Value));
                Assert.Equal(new System.DateTime(2024, 3, 1, 10, 0, 0), cpu[0].Timestamp);
                Assert.Single(db.GetRecentReadings("/gpu-nvidia/0/load/0", null, 10));
                Assert.Equal("Dark", db.GetSetting("Theme"));
                Assert.Null(db.GetSetting("License.Key"));
                Assert.Equal("CPU Package too hot", db.GetAlerts(new System.DateTime(2024, 1, 1), null, "package").Single().Message);
            }

            Assert.Equal("13", TestDatabase.Scalar(path, "SELECT Value FROM settings WHERE InstallationId = 'system' AND Key = 'DbSchemaVersion';"));
            // Every upgraded CPU row must carry this machine's InstallationIdentity.Id, and none
            // may be left null.
            Assert.Equal(0L, TestDatabase.Count(path, "SELECT COUNT(*) FROM readings_cpu WHERE InstallationId IS NULL OR InstallationId <> '" + InstallationIdentity.Id + "';"));
            Assert.Equal(0L, TestDatabase.Count(path, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('Readings','Sensors','Alerts_v2');"));
        }

        [Fact]
        public void Initialize_RecordsTheVersionOnALegacyDatabaseWithoutSettings()
        {
            var path = TestDatabase.NewPath();
            LegacyDatabase.CreateVersion1(path);
            // With no Settings table at all, the upgrade has to create settings before it can
            // record the version.
            TestDatabase.Execute(path, "DROP TABLE Settings;");

            using (var db = new DatabaseService(path))
                db.Initialize();

            Assert.Equal("13", TestDatabase.Scalar(path, "SELECT Value FROM settings WHERE InstallationId = 'system' AND Key = 'DbSchemaVersion';"));
        }
    }
}

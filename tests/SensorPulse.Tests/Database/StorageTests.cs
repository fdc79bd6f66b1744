/*
 * Covers the remaining storage. Settings are scoped by installation, and benchmark runs and score
 * snapshots come back newest first. The installed-apps snapshot is replaced on each save.
 * ClearAllUserData must empty each table yet leave the full-text triggers in place, and
 * FactoryResetService.Execute clears data and settings and switches the stored elevation
 * preference off.
 */
using System;
using System.IO;
using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.Database
{
    public class StorageTests
    {
        [Fact]
        public void Settings_ArePerInstallation()
        {
            using (var db = TestDatabase.Create(out var path))
            {
                // These rows belong to another installation but share keys with this one, so reads
                // and prefix lookups must ignore them and writes must not overwrite them.
                TestDatabase.Execute(path, "INSERT INTO settings (InstallationId, Key, Value) VALUES ('other-pc', 'Fan.Curve', 'theirs'), ('other-pc', 'Fan.Mode', 'x');");
                db.SetSetting("Fan.Curve", "old");
                // The second set replaces the first value rather than adding a row.
                db.SetSetting("Fan.Curve", "mine");
                db.SetSetting("Theme", null);

                Assert.Equal("mine", db.GetSetting("Fan.Curve"));
                Assert.Equal("fallback", db.GetSetting("Missing", "fallback"));
                // A null value is stored as empty text, so the fallback is not used, unlike a key
                // with no row at all.
                Assert.Equal(string.Empty, db.GetSetting("Theme", "fallback"));
                Assert.Equal(new[] { "Fan.Curve" }, db.GetSettingsWithPrefix("Fan.").Keys);
                Assert.Equal("theirs", TestDatabase.Scalar(path, "SELECT Value FROM settings WHERE InstallationId = 'other-pc' AND Key = 'Fan.Curve';"));
            }
        }

        [Fact]
        public void BenchmarkHistory_KeepsRunsAndSnapshotsNewestFirst()
        {
            using (var db = TestDatabase.Create(out _))
            {
                var history = new BenchmarkHistoryService(db);
                // This zero-metric run is left out of GetRecentRuns: of three runs only two come
                // back, and the later Disk run is first.
                history.InsertRun(PerformanceTestType.Disk, 20, 0, 0, DateTime.Now);
                history.InsertRun(PerformanceTestType.Cpu, 30, 1500, 900, new DateTime(2024, 1, 1));
                history.InsertRun(PerformanceTestType.Disk, 20, 2100, 700, new DateTime(2024, 1, 2), secondaryMetric: 3400, profile: "C:");
                history.InsertScoreSnapshot(new BenchmarkScoreSnapshotEntry { Timestamp = new DateTime(2024, 1, 3), CpuScore = 900, TotalScore = 4200, GpuHardware = "GeForce" });

                var runs = history.GetRecentRuns();
                Assert.Equal(new[] { "Disk", "Cpu" }, runs.Select(r => r.TestType));
                Assert.Equal((3400.0, "C:", new DateTime(2024, 1, 2)), (runs[0].SecondaryMetric, runs[0].Profile, runs[0].Timestamp));
                var snapshot = history.GetRecentScoreSnapshots().Single();
                // CpuHardware was never set and reads back as an empty string, not null.
                Assert.Equal((4200, "GeForce", string.Empty), (snapshot.TotalScore, snapshot.GpuHardware, snapshot.CpuHardware));

                history.DeleteAllRuns();
                history.DeleteAllScoreSnapshots();
                Assert.False(db.HasAnyBenchmarkRuns());
                Assert.False(db.HasAnyBenchmarkScoreSnapshots());
            }
        }

        [Fact]
        public void InstalledApps_SnapshotIsReplacedAndTaggedWithTheInstallation()
        {
            using (var db = TestDatabase.Create(out var path))
            {
                var apps = new[]
                {
                    new InstalledAppEntry { Name = "Editor", LaunchPath = @"C:\Start Menu\Editor.lnk", IsGame = false, DiskBytes = 1024 },
                    new InstalledAppEntry { Name = "Game A", IsGame = true, InstallDate = new DateTime(2023, 5, 1) },
                    new InstalledAppEntry { Name = "Game B", IsGame = true },
                    new InstalledAppEntry { Name = " " }
                };
                db.SaveInstalledApps(apps);
                // Saving the same list twice replaces the snapshot instead of adding to it, and
                // the blank-named entry is skipped, which leaves three rows.
                db.SaveInstalledApps(apps);

                Assert.Equal(3L, TestDatabase.Count(path, "SELECT COUNT(*) FROM installed_apps WHERE InstallationId = '" + InstallationIdentity.Id + "';"));
                // The v_installed_apps view shows AppType Game for an entry saved with IsGame
                // true.
                Assert.Equal("Game", TestDatabase.Scalar(path, "SELECT AppType FROM v_installed_apps WHERE Name = 'Game A';"));

                db.ClearInstalledApps();
                Assert.Equal(0L, TestDatabase.Count(path, "SELECT COUNT(*) FROM installed_apps;"));
            }
        }

        [Fact]
        public void ClearAllUserData_EmptiesEveryTableAndKeepsTheSearchIndexInStep()
        {
            using (var db = TestDatabase.Create(out var path))
            {
                db.SaveReadings(new[] { new SensorReading { SensorIdentifier = "/amdcpu/0/load/0", HardwareType = "Cpu", Value = 5, Timestamp = DateTime.Now } });
                db.SaveAlert(new AlertEntry { SensorIdentifier = "/amdcpu/0/load/0", SensorName = "CPU Total", Message = "busy", Timestamp = DateTime.Now });
                db.InsertBenchmarkRun(PerformanceTestType.Memory, 10, 20000, 500, DateTime.Now);
                db.SaveInstalledApps(new[] { new InstalledAppEntry { Name = "Editor" } });
                db.SetSetting("Theme", "Dark");

                // This one call has to empty readings, alerts, benchmark runs, installed apps and
                // settings, and each is checked below.
                db.ClearAllUserData();

                Assert.False(db.HasAnyStoredReadings() || db.HasAnyAlerts() || db.HasAnyBenchmarkRuns());
                Assert.Null(db.GetSetting("Theme"));
                Assert.Equal(0L, TestDatabase.Count(path, "SELECT COUNT(*) FROM installed_apps;"));
                // A full-text search for the old message returns nothing, so the index was emptied
                // along with alerts.
                Assert.Empty(db.GetAlerts(DateTime.MinValue, null, "busy"));

                // The delete trigger is back, so later deletes keep the index in step.
                db.SaveAlert(new AlertEntry { SensorIdentifier = "/amdcpu/0/load/0", SensorName = "CPU Total", Message = "busy again", Timestamp = DateTime.Now });
                // This clear relies on the restored delete trigger: without it, a stale index row
                // would stay behind and the search below would still find 'busy'.
                db.ClearAllAlerts();
                Assert.Equal(1L, TestDatabase.Count(path, "SELECT COUNT(*) FROM sqlite_master WHERE name = 'alerts_fts_ad';"));
                Assert.Empty(db.GetAlerts(DateTime.MinValue, null, "busy"));
            }
        }


        [Fact]
        public void FactoryReset_ClearsDataAndSettingsAndTurnsElevationOff()
        {
            using (var db = TestDatabase.Create(out _))
            {
                db.SaveAlert(new AlertEntry { SensorIdentifier = "/amdcpu/0/load/0", Message = "busy", Timestamp = DateTime.Now });
                db.SetSetting("Theme", "Dark");
                // The preference is turned on first so that the reset has something to switch off.
                ElevationPreferenceStore.Save(true);

                FactoryResetService.Execute(db);

                Assert.False(db.HasAnyAlerts());
                Assert.Null(db.GetSetting("Theme"));
                Assert.False(ElevationPreferenceStore.Load());
            }
        }
    }
}

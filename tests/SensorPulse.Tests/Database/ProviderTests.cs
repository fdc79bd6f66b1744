/*
 * Checks the database-provider layer. The provider choice round-trips through its JSON store and
 * falls back to SQLite when the file is corrupt. Connection probing tells an openable SQLite file
 * from one whose folder is missing. A transfer between two SQLite files moves every row of an
 * upgraded legacy database while reporting progress, and the Sqlite helper builds the config that
 * each of these calls receives.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.Database
{
    public class ProviderTests
    {
        /// <summary>
        /// Only Provider and SqlitePath are set, and every other field keeps its default.
        /// </summary>
        private static DatabaseProviderConfig Sqlite(string path) =>
            new DatabaseProviderConfig { Provider = DatabaseProviderKind.Sqlite, SqlitePath = path };

        [Fact]
        public void ProviderConfig_IsKeptInDatabaseProviderJson()
        {
            // ConfigPath is a fixed file under AppPaths.DataFolder rather than a per-test path, so
            // the finally block removes it and later Load calls are not affected by what this test
            // wrote.
            try
            {
                DatabaseProviderConfigStore.Save(new DatabaseProviderConfig { Provider = DatabaseProviderKind.SqlServer, SqlServerHost = "db01", SqlServerPort = 1444, SqlServerIntegratedSecurity = false, SqlServerPassword = "pw" });
                Assert.Equal(Path.Combine(AppPaths.DataFolder, "database-provider.json"), DatabaseProviderConfigStore.ConfigPath);

                var loaded = DatabaseProviderConfigStore.Load();
                Assert.Equal((DatabaseProviderKind.SqlServer, "db01", 1444, false, "pw"),
                    (loaded.Provider, loaded.SqlServerHost, loaded.SqlServerPort, loaded.SqlServerIntegratedSecurity, loaded.SqlServerPassword));

                // An unparsable file makes Load return a config whose Provider is Sqlite instead
                // of throwing.
                File.WriteAllText(DatabaseProviderConfigStore.ConfigPath, "{ not json");
                Assert.Equal(DatabaseProviderKind.Sqlite, DatabaseProviderConfigStore.Load().Provider);
            }
            finally
            {
                File.Delete(DatabaseProviderConfigStore.ConfigPath);
            }
        }

        [Fact]
        public void ConnectionTest_OpensASqliteFile_AndReportsOneThatCannotOpen()
        {
            DatabaseConnectionFactory.TestConnection(Sqlite(TestDatabase.NewPath()));

            // The missing folder makes the open fail: Probe reports this through ConnectionOk and
            // Error, while TestConnection throws InvalidOperationException for the same path.
            var probe = DatabaseConnectionFactory.Probe(Sqlite(Path.Combine(TestEnvironment.DataRoot, "no-such-folder", "x.db")), requireSchema: true);
            Assert.False(probe.ConnectionOk);
            Assert.False(string.IsNullOrEmpty(probe.Error));
            Assert.Throws<System.InvalidOperationException>(() =>
                DatabaseConnectionFactory.TestConnection(Sqlite(Path.Combine(TestEnvironment.DataRoot, "no-such-folder", "x.db"))));
        }

        [Fact]
        public void Transfer_CopiesEveryTableFromAnUpgradedFileIntoANewOneWithProgress()
        {
            var source = TestDatabase.NewPath();
            LegacyDatabase.CreateVersion1(source);
            // Initialize upgrades the version-1 file in place, and the added benchmark run means
            // the source holds rows in the readings, alerts, benchmark and settings tables.
            using (var db = new DatabaseService(source))
            {
                db.Initialize();
                new BenchmarkHistoryService(db).InsertRun(PerformanceTestType.Cpu, 30, 1234.5, 870, new System.DateTime(2024, 3, 2));
            }

            var target = TestDatabase.NewPath();
            var updates = new List<DatabaseTransferService.ProgressUpdate>();
            var copied = new DatabaseTransferService().Transfer(Sqlite(source), Sqlite(target), updates.Add);

            using (var db = new DatabaseService(target))
            {
                Assert.Equal(3, db.GetRecentReadings("/amdcpu/0/temperature/0", 10).Count + db.GetRecentReadings("/gpu-nvidia/0/load/0", 10).Count);
                Assert.Equal("CPU Package too hot", db.GetAlerts(new System.DateTime(2024, 1, 1), null, "hot").Single().Message);
                Assert.Equal(1234.5, db.GetRecentBenchmarkRuns().Single().Metric);
                Assert.Equal("Dark", db.GetSetting("Theme"));
            }

            var tables = RemoteSchemaInstaller.GetTransferTableNames().Count();
            // Each table from GetTransferTableNames yields two progress updates, and the last
            // update reports every table done and the same row total that Transfer returns.
            Assert.Equal(2 * tables, updates.Count);
            Assert.Equal(tables, updates.Last().TablesCompleted);
            Assert.Equal(copied, updates.Last().RowsCopied);
        }
    }
}

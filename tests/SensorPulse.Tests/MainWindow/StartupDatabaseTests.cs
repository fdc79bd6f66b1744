/*
 * Tests that a saved remote database provider is not used without a licence.
 * StartupDatabase.Prepare rewrites the saved config to local SQLite, creates the file and returns
 * a message naming it, and DatabaseService.CreateFromConfig opens SQLite even while the config
 * still names a remote provider. Each test saves its own config with a fresh SQLite path and
 * deletes the config file in a finally block.
 */
using System;
using System.IO;
using SensorPulse.Helpers;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.MainWindow
{
    public class StartupDatabaseTests
    {
        [Fact]
        public void Start_SwitchesASavedRemoteProviderToLocalSqlite_WithoutALicence()
        {
            // A new GUID in the file name means the file cannot already exist, so File.Exists
            // afterwards shows that this run created it.
            var sqlitePath = Path.Combine(TestEnvironment.DataRoot, "start-" + Guid.NewGuid().ToString("N") + ".db");
            DatabaseProviderConfigStore.Save(new DatabaseProviderConfig
            {
                Provider = DatabaseProviderKind.SqlServer,
                SqlServerHost = "127.0.0.1",
                SqlitePath = sqlitePath
            });
            try
            {
                // The first Prepare returns the forced-local message formatted with the SQLite
                // path and stores SQLite as the provider.
                Assert.Equal(Loc.Format("Main.Settings.Database.ForcedLocal.Message", sqlitePath), StartupDatabase.Prepare());
                Assert.Equal(DatabaseProviderKind.Sqlite, DatabaseProviderConfigStore.Load().Provider);
                Assert.True(File.Exists(sqlitePath));

                // The next start finds local SQLite and has nothing to announce.
                Assert.Null(StartupDatabase.Prepare());
            }
            finally
            {
                File.Delete(DatabaseProviderConfigStore.ConfigPath);
            }
        }

        [Fact]
        public void CreateFromConfig_OpensLocalSqlite_ForASavedRemoteProviderWithoutALicence()
        {
            // Screenshot mode leaves a saved remote provider in the file; the program still opens SQLite.
            var sqlitePath = Path.Combine(TestEnvironment.DataRoot, "config-" + Guid.NewGuid().ToString("N") + ".db");
            DatabaseProviderConfigStore.Save(new DatabaseProviderConfig
            {
                Provider = DatabaseProviderKind.Oracle,
                SqlitePath = sqlitePath
            });
            try
            {
                using (var db = DatabaseService.CreateFromConfig())
                {
                    db.Initialize();
                    db.SetSetting("StartupDatabaseTests", "local");
                }

                // The SQLite file exists although the config named a remote provider, which shows
                // that local SQLite was the store opened.
                Assert.True(File.Exists(sqlitePath));
            }
            finally
            {
                File.Delete(DatabaseProviderConfigStore.ConfigPath);
            }
        }
    }
}

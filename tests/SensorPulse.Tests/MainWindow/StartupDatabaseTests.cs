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
            var sqlitePath = Path.Combine(TestEnvironment.DataRoot, "start-" + Guid.NewGuid().ToString("N") + ".db");
            DatabaseProviderConfigStore.Save(new DatabaseProviderConfig
            {
                Provider = DatabaseProviderKind.SqlServer,
                SqlServerHost = "127.0.0.1",
                SqlitePath = sqlitePath
            });
            try
            {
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
    }
}

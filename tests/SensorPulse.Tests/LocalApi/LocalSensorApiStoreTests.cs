/*
 * Saves local API settings to a test database through LocalSensorApiStore and loads them back. It
 * checks the token created on save, the browser URL built from it, and the port used when a record
 * has none.
 */
using System;
using System.IO;
using SensorPulse.Helpers;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.LocalApi
{
    public class LocalSensorApiStoreTests
    {
        [Fact]
        public void RemoteAccessIsSavedWithAToken_TheBrowserUrlCarriesIt_AndAMissingPortLoadsAsTheDefault()
        {
            using (var database = new DatabaseService(Path.Combine(TestEnvironment.DataRoot, "api-" + Guid.NewGuid().ToString("N") + ".db")))
            {
                database.Initialize();
                LocalSensorApiStore.Save(database, new LocalSensorApiStore.Settings { Enabled = true, Port = 9100, RemoteAccessEnabled = true });

                var loaded = LocalSensorApiStore.Load(database);
                Assert.Equal(9100, loaded.Port);
                // No token was given on save, yet the loaded settings carry 64 lowercase hex
                // characters.
                Assert.Matches("^[0-9a-f]{64}$", loaded.ApiToken);
                Assert.Equal("http://127.0.0.1:9100/api/sensors?token=" + loaded.ApiToken,
                    LocalSensorApiStore.BuildBrowserEndpointUrl(loaded.Port, loaded.ApiToken));

                // A stored record without a port (older settings) reads as 0 from JSON.
                database.SetSetting(LocalSensorApiStore.SettingKey, "{\"enabled\":true}");
                // The port that reads as 0 is replaced by DefaultPort on load.
                Assert.Equal(LocalSensorApiStore.DefaultPort, LocalSensorApiStore.Load(database).Port);
            }
        }
    }
}

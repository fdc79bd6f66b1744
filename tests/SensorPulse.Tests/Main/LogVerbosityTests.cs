/*
 * Checks that a log verbosity saved with ApplicationLogSettings is read back from the database
 * into the process-wide level. A stored value it does not know loads as Verbose.
 */
using System;
using System.IO;
using SensorPulse.Helpers;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.Main
{
    public class LogVerbosityTests
    {
        [Fact]
        public void SavedVerbosity_IsReadBackAtTheNextStart_AndAnUnknownValueReadsAsVerbose()
        {
            using (var database = new DatabaseService(Path.Combine(TestEnvironment.DataRoot, "log-" + Guid.NewGuid().ToString("N") + ".db")))
            {
                database.Initialize();
                try
                {
                    // Saved from the tools hub, read by the start (StartupDatabase) of a new run.
                    ApplicationLogSettings.Save(ApplicationLogger.Verbosity.Normal, database);
                    // Setting another level first means the following load has to change it.
                    ApplicationLogger.SetVerbosity(ApplicationLogger.Verbosity.Diagnostic);
                    ApplicationLogSettings.LoadFromDatabase(database);
                    Assert.Equal(ApplicationLogger.Verbosity.Normal, ApplicationLogSettings.Current);

                    // "7" is not a level the settings know, so loading falls back to Verbose.
                    database.SetSetting(ApplicationLogSettings.VerbositySettingKey, "7");
                    ApplicationLogSettings.LoadFromDatabase(database);
                    Assert.Equal(ApplicationLogger.Verbosity.Verbose, ApplicationLogSettings.Current);
                }
                finally
                {
                    // The level is static, so it is reset for later tests even when an assert
                    // fails.
                    ApplicationLogger.SetVerbosity(ApplicationLogger.Verbosity.Verbose);
                }
            }
        }
    }
}

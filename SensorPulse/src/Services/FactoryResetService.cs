using System;
using System.IO;
using SensorPulse.Helpers;

namespace SensorPulse.Services
{
    /// <summary>
    /// Puts the program back to its post-install state: readings, alerts, benchmark results,
    /// the programs snapshot and all settings (with them window and grid layouts) are deleted,
    /// and so are the log files and the elevation preference. The installation id and a stored
    /// licence live outside the settings and are kept.
    /// </summary>
    public static class FactoryResetService
    {
        public static void Execute(DatabaseService database)
        {
            if (database == null)
                throw new ArgumentNullException(nameof(database));

            database.ClearAllUserData();
            ElevationPreferenceStore.Save(false);

            ApplicationLogger.FlushPendingEntries();
            try
            {
                if (Directory.Exists(ApplicationLogger.LogFolder))
                {
                    foreach (var file in Directory.GetFiles(ApplicationLogger.LogFolder, "*.log"))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (IOException)
                        {
                            // A log file still held open is left; it is replaced on the next day.
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }
    }
}

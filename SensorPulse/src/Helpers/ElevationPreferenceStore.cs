using System;
using System.IO;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Whether the user prefers to run the program elevated. Kept in a small file in the data
    /// folder, not in the database, because the start-up restart happens before the database opens.
    /// </summary>
    public static class ElevationPreferenceStore
    {
        private const string FileName = "elevation-preference.txt";

        private static string FilePath => Path.Combine(AppPaths.DataFolder, FileName);

        /// <summary>A missing or unreadable file means no preference for elevation.</summary>
        public static bool Load()
        {
            try
            {
                return File.Exists(FilePath)
                       && string.Equals(File.ReadAllText(FilePath).Trim(), "1", StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void Save(bool preferElevated)
        {
            try
            {
                AppPaths.EnsureDataFolder();
                File.WriteAllText(FilePath, preferElevated ? "1" : "0");
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Elevation preference could not be saved: " + ex.Message, nameof(ElevationPreferenceStore));
            }
        }
    }
}

using System;
using System.IO;

namespace SensorPulse.Helpers
{
    /// <summary>Folders and files of the program and of its per-user data.</summary>
    public static class AppPaths
    {
        private const string DatabaseFileName = "sensordata.db";

        /// <summary>Per-user data folder: %LOCALAPPDATA%\SensorPulse.</summary>
        public static string DataFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SensorPulse");

        public static string DefaultBackupFolder => Path.Combine(DataFolder, "Backups");

        /// <summary>The folder the program runs from.</summary>
        public static string PortableBaseDirectory => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>Version of the program as major.minor.build.</summary>
        public static string ApplicationVersion => typeof(AppPaths).Assembly.GetName().Version.ToString(3);

        public static void EnsureDataFolder()
        {
            Directory.CreateDirectory(DataFolder);
        }

        /// <summary>A configured path as given; none means sensordata.db in the data folder.</summary>
        public static string ResolveDatabasePath(string configuredPath)
        {
            return string.IsNullOrWhiteSpace(configuredPath)
                ? Path.Combine(DataFolder, DatabaseFileName)
                : configuredPath.Trim();
        }
    }
}

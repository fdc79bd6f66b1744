using System;
using System.IO;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Stable id of this installation, written into every stored row. It is made once and kept in a
    /// file of the data folder, so clearing the database or settings keeps it.
    /// </summary>
    public static class InstallationIdentity
    {
        private const string FileName = "installation.id";
        private static readonly object Sync = new object();
        private static string _id;

        public static string Id
        {
            get
            {
                lock (Sync)
                {
                    return _id ??= LoadOrCreate();
                }
            }
        }

        private static string LoadOrCreate()
        {
            var path = Path.Combine(AppPaths.DataFolder, FileName);
            try
            {
                if (File.Exists(path))
                {
                    var stored = File.ReadAllText(path).Trim();
                    // "system" is reserved for rows that belong to no installation.
                    if (stored.Length > 0 && !string.Equals(stored, "system", StringComparison.OrdinalIgnoreCase))
                    {
                        return stored;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            var id = Guid.NewGuid().ToString("N");
            try
            {
                AppPaths.EnsureDataFolder();
                File.WriteAllText(path, id);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return id;
        }
    }
}

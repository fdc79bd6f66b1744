using System;
using System.IO;
using System.IO.Compression;

namespace SensorPulse.Setup.Services
{
    internal static class InstallService
    {
        private const string ExecutableFileName = "SensorPulse.exe";

        /// <summary>
        /// Extracts the package into installFolder, overwriting files of an earlier install, and
        /// returns the full path of SensorPulse.exe at the package root. An entry that would land
        /// outside installFolder stops the install with InvalidDataException.
        /// </summary>
        public static string InstallFromZip(string zipPath, string installFolder)
        {
            var root = Path.GetFullPath(installFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    var destination = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("The package entry '" + entry.FullName + "' points outside the installation folder.");
                    }

                    // Directory entries have an empty name; they keep empty folders such as Redist.
                    if (entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    entry.ExtractToFile(destination, true);
                }
            }

            var executablePath = root + ExecutableFileName;
            if (!File.Exists(executablePath))
            {
                throw new InvalidOperationException(ExecutableFileName + " was not found in the package.");
            }

            return executablePath;
        }
    }
}

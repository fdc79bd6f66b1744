using System;
using System.IO;
using System.Security;
using System.Security.Principal;

namespace SensorPulse.Setup.Helpers
{
    internal static class InstallPaths
    {
        private const string ProductFolderName = "SensorPulse";

        /// <summary>
        /// %LocalAppData%\Programs\SensorPulse: a per-user install that needs no administrator rights.
        /// </summary>
        public static string DefaultUserProgramsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            ProductFolderName);

        /// <summary>
        /// ProgramW6432 is read first, so a 32-bit setup process still gets the 64-bit Program Files
        /// rather than "Program Files (x86)".
        /// </summary>
        public static string DefaultProgramFilesPath
        {
            get
            {
                var programFiles = Environment.GetEnvironmentVariable("ProgramW6432");
                if (string.IsNullOrWhiteSpace(programFiles))
                {
                    programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                }

                return Path.Combine(programFiles, ProductFolderName);
            }
        }

        /// <summary>
        /// Program Files when the setup runs elevated, otherwise the per-user folder.
        /// </summary>
        public static string GetRecommendedDefault()
        {
            return IsRunningElevated() ? DefaultProgramFilesPath : DefaultUserProgramsPath;
        }

        public static bool IsRunningElevated()
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                // Without a readable token the setup behaves as not elevated.
                return false;
            }
        }

        /// <summary>
        /// Called on every command requery, so it stays cheap and leaves nothing behind: the target
        /// usually doesn't exist yet and is never created; a probe file in its nearest existing
        /// folder is created and deleted on close instead.
        /// </summary>
        public static bool CanWriteToFolder(string folder)
        {
            var existingFolder = FindExistingFolder(folder);
            if (existingFolder == null)
            {
                return false;
            }

            var probePath = Path.Combine(existingFolder, ".sp-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                }

                return true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException || ex is SecurityException)
            {
                return false;
            }
        }

        /// <summary>
        /// The folder itself or its nearest existing parent; null for a blank, relative or invalid
        /// path.
        /// </summary>
        public static string FindExistingFolder(string folder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathRooted(folder.Trim()))
                {
                    return null;
                }

                var current = Path.GetFullPath(folder.Trim());
                while (!string.IsNullOrEmpty(current) && !Directory.Exists(current))
                {
                    current = Path.GetDirectoryName(current);
                }

                return string.IsNullOrEmpty(current) ? null : current;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is IOException || ex is SecurityException)
            {
                return null;
            }
        }
    }
}

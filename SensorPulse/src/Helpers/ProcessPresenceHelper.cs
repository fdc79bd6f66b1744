using System;
using System.Diagnostics;
using System.IO;

namespace SensorPulse.Helpers
{
    /// <summary>Tells whether a process with a given image name is running.</summary>
    public static class ProcessPresenceHelper
    {
        /// <summary>
        /// The name may carry a path and the ".exe" extension; both are ignored, and the match
        /// ignores case. A blank name is never running.
        /// </summary>
        public static bool IsProcessRunning(string imageName)
        {
            var name = NormalizeImageName(imageName);
            if (name.Length == 0)
                return false;

            Process[] processes;
            try
            {
                processes = Process.GetProcesses();
            }
            catch (Exception)
            {
                return false;
            }

            var found = false;
            foreach (var process in processes)
            {
                try
                {
                    if (!found && string.Equals(process.ProcessName, name, StringComparison.OrdinalIgnoreCase))
                        found = true;
                }
                catch (Exception)
                {
                    // The process may have exited while the list was read.
                }
                finally
                {
                    process.Dispose();
                }
            }

            return found;
        }

        internal static string NormalizeImageName(string imageName)
        {
            if (string.IsNullOrWhiteSpace(imageName))
                return string.Empty;

            var name = imageName.Trim().Trim('"');
            try
            {
                name = Path.GetFileName(name);
            }
            catch (ArgumentException)
            {
            }

            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 4);
            return name.Trim();
        }
    }
}

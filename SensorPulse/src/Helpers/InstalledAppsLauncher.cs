using System;
using System.Diagnostics;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Starts a program of the Programs section through the Windows shell: a shortcut (.lnk) or
    /// executable path, or a Store app given as "appx:&lt;AUMID&gt;", which is opened from
    /// shell:AppsFolder. Errors reach the caller.
    /// </summary>
    public static class InstalledAppsLauncher
    {
        private const string StoreAppPrefix = "appx:";

        public static void Launch(string launchPath)
        {
            if (string.IsNullOrWhiteSpace(launchPath))
                throw new ArgumentException("Launch path is required.", nameof(launchPath));

            var path = launchPath.Trim();
            if (path.StartsWith(StoreAppPrefix, StringComparison.OrdinalIgnoreCase))
                path = "shell:AppsFolder\\" + path.Substring(StoreAppPrefix.Length);

            // The shell opens the path like a double click, which also resolves shortcuts.
            using (Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }))
            {
            }
        }
    }
}

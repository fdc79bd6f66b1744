using System;
using System.Diagnostics;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Starts a program of the Programs section through the Windows shell: a shortcut (.lnk), an
    /// executable or a Store app ("shell:AppsFolder\…"). Errors reach the caller.
    /// </summary>
    public static class InstalledAppsLauncher
    {
        public static void Launch(string launchPath)
        {
            if (string.IsNullOrWhiteSpace(launchPath))
                throw new ArgumentException("Launch path is required.", nameof(launchPath));

            // The shell opens the path like a double click, which also resolves shortcuts and
            // AppsFolder entries.
            using (Process.Start(new ProcessStartInfo(launchPath.Trim()) { UseShellExecute = true }))
            {
            }
        }
    }
}

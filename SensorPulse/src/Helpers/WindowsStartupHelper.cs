/*
 * Adds or removes a per-user autostart entry under the current user's Run registry key. The entry
 * points at the running executable followed by the autostart argument. IsEnabled and SetEnabled
 * swallow every exception, reporting false or doing nothing. AutostartMode.TryActivate scans the
 * command line case-insensitively and latches IsActive once the argument is found.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace SensorPulse.Helpers
{
    public static class WindowsStartupHelper
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "SensorPulse";

        public static bool IsEnabled()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false))
                    return !string.IsNullOrWhiteSpace(key?.GetValue(ValueName) as string);
            }
            catch
            {
                return false;
            }
        }

        public static void SetEnabled(bool enabled)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true))
                {
                    // A missing Run key is not created, so enabling silently does nothing.
                    if (key == null)
                        return;

                    if (enabled)
                    {
                        string exePath = Process.GetCurrentProcess().MainModule?.FileName;
                        if (string.IsNullOrWhiteSpace(exePath))
                            return;

                        // Stores the quoted path plus the argument; C:\Tools\Sensor Pulse\app.exe
                        // becomes "C:\Tools\Sensor Pulse\app.exe" --autostart.
                        key.SetValue(ValueName, Quote(exePath) + " " + AutostartMode.Argument);
                    }
                    else
                    {
                        key.DeleteValue(ValueName, throwOnMissingValue: false);
                    }
                }
            }
            catch
            {
            }
        }

        private static string Quote(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            // Paths without spaces are stored unquoted.
            if (path.IndexOf(' ') < 0)
                return path;
            return "\"" + path + "\"";
        }
    }

    public static class AutostartMode
    {
        public const string Argument = "--autostart";

        public static bool IsActive { get; private set; }

        public static bool TryActivate(string[] args)
        {
            if (args == null || args.Length == 0)
                return false;

            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], Argument, StringComparison.OrdinalIgnoreCase))
                {
                    // IsActive is only ever set to true, so a later call without the argument
                    // leaves it set.
                    IsActive = true;
                    return true;
                }
            }

            return false;
        }
    }
}

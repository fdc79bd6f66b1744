using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Administrator rights of this process and restarts of the program with or without them. The
    /// new instance gets "--replace-pid &lt;id&gt;" naming the process it replaces.
    /// </summary>
    public static class ProcessElevationHelper
    {
        public const string ReplacePidArgument = "--replace-pid";
        private const int ErrorCancelled = 1223;

        public static bool IsElevated()
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Starts the program elevated (UAC prompt); false when the user declines or it fails.</summary>
        public static bool TryRestartAsAdministrator(int currentPid)
        {
            return TryStart(new ProcessStartInfo(ExecutablePath, ReplaceArguments(currentPid))
            {
                UseShellExecute = true,
                Verb = "runas",
            });
        }

        /// <summary>
        /// Starts the program without elevation: Explorer runs with the user's normal token and
        /// launches the program for it.
        /// </summary>
        public static bool TryRestartAsNormalUser(int currentPid)
        {
            return TryStart(new ProcessStartInfo("explorer.exe", "\"" + ExecutablePath + "\"")
            {
                UseShellExecute = false,
            });
        }

        /// <summary>Starts a new instance with the same rights.</summary>
        public static bool TryRestartApplication(int currentPid)
        {
            return TryStart(new ProcessStartInfo(ExecutablePath, ReplaceArguments(currentPid))
            {
                UseShellExecute = true,
            });
        }

        private static string ExecutablePath => Process.GetCurrentProcess().MainModule.FileName;

        private static string ReplaceArguments(int currentPid) => ReplacePidArgument + " " + currentPid;

        private static bool TryStart(ProcessStartInfo startInfo)
        {
            try
            {
                using (Process.Start(startInfo))
                {
                    return true;
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
            {
                return false;
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError(ex, "Restart of the application failed.", nameof(ProcessElevationHelper));
                return false;
            }
        }
    }
}

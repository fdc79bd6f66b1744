using System;
using System.Diagnostics;
using System.IO;

namespace SensorPulse.Shared
{
    /// <summary>
    /// Runs PawnIO's own setup silently. One source file compiled into both programs: the setup
    /// runs it from the freshly extracted Redist folder, the app from its bundled copy.
    /// </summary>
    internal static class PawnIoSilentInstall
    {
        /// <summary>
        /// True only when the installer ran and exited with 0 within timeoutMs. A missing
        /// installer, a refused UAC prompt, a timeout (the driver install is left running) or any
        /// other error gives false; it never throws, because the driver is optional.
        /// </summary>
        public static bool TryRun(string installerPath, bool allowElevation, int timeoutMs)
        {
            if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
            {
                return false;
            }

            try
            {
                // With allowElevation the shell's "runas" verb shows the UAC prompt when the
                // process is not elevated yet; without it the installer inherits this process's
                // rights.
                var startInfo = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "-install -silent",
                    WorkingDirectory = Path.GetDirectoryName(installerPath),
                    UseShellExecute = allowElevation,
                    CreateNoWindow = !allowElevation,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                if (allowElevation)
                {
                    startInfo.Verb = "runas";
                }

                using (var process = Process.Start(startInfo))
                {
                    return process != null && process.WaitForExit(timeoutMs) && process.ExitCode == 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

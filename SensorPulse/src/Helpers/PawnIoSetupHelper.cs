/*
 * Installs the PawnIO driver from an installer shipped beside the executable under Redist, unless
 * the app is a packaged distribution. TryEnsureInstalled is the automatic path: it proceeds only
 * when the process is already elevated and no install was tried earlier in this run, and it never
 * requests elevation. TryInstallBundled is the explicit path and may request elevation.
 */
using System;
using System.IO;
using SensorPulse.Shared;

namespace SensorPulse.Helpers
{
    internal static class PawnIoSetupHelper
    {
        /// <summary>
        /// Set before the installer runs, so a failed or unfinished install is not retried
        /// automatically in this process; TryInstallBundled itself ignores the flag.
        /// </summary>
        private static bool _installAttempted;

        public static string BundledInstallerPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Redist", "PawnIO_setup.exe");

        public static bool IsBundledInstallerAvailable =>
            !DistributionChannel.IsPackaged && File.Exists(BundledInstallerPath);

        /// <summary>Installs PawnIO from the bundled setup when running elevated.</summary>
        public static bool TryEnsureInstalled(bool elevated)
        {
            if (LibreHardwareMonitor.PawnIo.PawnIo.IsInstalled)
            {
                return true;
            }

            if (!elevated || _installAttempted || !IsBundledInstallerAvailable)
            {
                return false;
            }

            return TryInstallBundled(allowElevation: false);
        }

        public static bool TryInstallBundled(bool allowElevation = true)
        {
            if (LibreHardwareMonitor.PawnIo.PawnIo.IsInstalled)
            {
                return true;
            }

            if (DistributionChannel.IsPackaged)
            {
                return false;
            }

            if (!IsBundledInstallerAvailable)
            {
                return false;
            }

            _installAttempted = true;
            try
            {
                // The installer's own result is not inspected; success is judged only by
                // re-checking IsInstalled, and the run is given a two-minute timeout.
                PawnIoSilentInstall.TryRun(BundledInstallerPath, allowElevation, timeoutMs: 120000);
                if (LibreHardwareMonitor.PawnIo.PawnIo.IsInstalled)
                {
                    ApplicationLogger.LogAutomation("PawnIO driver installed from bundled Redist/PawnIO_setup.exe.",
                        nameof(PawnIoSetupHelper));
                    return true;
                }

                ApplicationLogger.LogWarning(
                    "Bundled PawnIO setup finished but the driver is still not available (reboot may be required).",
                    nameof(PawnIoSetupHelper));
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Bundled PawnIO install failed: " + ex.Message, nameof(PawnIoSetupHelper));
            }

            return false;
        }
    }
}

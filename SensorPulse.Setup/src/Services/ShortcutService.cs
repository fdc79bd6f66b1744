using System;
using System.IO;
using SensorPulse.Setup.Helpers;

namespace SensorPulse.Setup.Services
{
    internal static class ShortcutService
    {
        private const string ShortcutFileName = "SensorPulse.lnk";

        public static void CreateStartMenuShortcut(string exePath, string installFolder)
        {
            CreateShortcut(Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.Programs, exePath, installFolder);
        }

        public static void CreateDesktopShortcut(string exePath, string installFolder)
        {
            CreateShortcut(Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.DesktopDirectory, exePath, installFolder);
        }

        /// <summary>
        /// An elevated install into Program Files is for all users, so its shortcuts are too.
        /// </summary>
        private static bool IsAllUsersInstall(string installFolder)
        {
            var programFiles = Path.GetDirectoryName(InstallPaths.DefaultProgramFilesPath);
            return InstallPaths.IsRunningElevated()
                && !string.IsNullOrEmpty(programFiles)
                && Path.GetFullPath(installFolder).StartsWith(programFiles + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Best effort through the WScript.Shell automation object: a shortcut that can't be written
        /// must not turn a finished extraction into a failed install, so every error is swallowed.
        /// </summary>
        private static void CreateShortcut(
            Environment.SpecialFolder allUsersFolder,
            Environment.SpecialFolder userFolder,
            string exePath,
            string installFolder)
        {
            if (string.IsNullOrWhiteSpace(exePath))
            {
                return;
            }

            try
            {
                var shortcutFolder = Environment.GetFolderPath(IsAllUsersInstall(installFolder) ? allUsersFolder : userFolder);
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (string.IsNullOrEmpty(shortcutFolder) || shellType == null)
                {
                    return;
                }

                Directory.CreateDirectory(shortcutFolder);
                dynamic shell = Activator.CreateInstance(shellType);
                // CreateShortcut opens an existing link as well, so Save overwrites it.
                dynamic shortcut = shell.CreateShortcut(Path.Combine(shortcutFolder, ShortcutFileName));
                shortcut.TargetPath = exePath;
                shortcut.WorkingDirectory = installFolder;
                shortcut.IconLocation = exePath + ",0";
                shortcut.Description = "SensorPulse";
                shortcut.Save();
            }
            catch
            {
                // Ignore – the install itself is complete.
            }
        }
    }
}

/*
 * Reads .lnk shortcut files through the WScript.Shell COM object and derives an AppUserModelID
 * from them for packaged apps. TryGetAppUserModelId reads the shortcut once, then tries three
 * sources in turn. These are an ID inside the arguments, an ID inside the target path, and a guess
 * built from a WindowsApps folder name. Failures come back as false or null rather than as
 * exceptions.
 */
using System;
using System.IO;

namespace SensorPulse.Helpers
{
    internal static class StartMenuShortcutHelper
    {
        /// <summary>
        /// Holds the three shortcut fields read by TryReadShortcut, each trimmed and possibly null.
        /// </summary>
        internal sealed class ShortcutInfo
        {
            public string TargetPath { get; set; }
            public string Arguments { get; set; }
            public string WorkingDirectory { get; set; }
        }

        /// <summary>Parse .lnk via WScript.Shell automation (available on Windows).</summary>
        public static bool TryReadShortcut(string shortcutPath, out ShortcutInfo info)
        {
            // info stays null on every false return; it is assigned only after all three
            // properties have been read.
            info = null;
            if (string.IsNullOrWhiteSpace(shortcutPath) || !File.Exists(shortcutPath))
                return false;

            try
            {
                // Late binding through the ProgID needs no interop assembly; a null type means the
                // COM class is not registered.
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                    return false;

                var shell = Activator.CreateInstance(shellType);
                // CreateShortcut on an existing path loads that file's properties; nothing is
                // written because Save is never called.
                dynamic sc = shell.GetType().InvokeMember(
                    "CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    shell,
                    new object[] { shortcutPath });

                info = new ShortcutInfo
                {
                    TargetPath = ((string)sc.TargetPath)?.Trim(),
                    Arguments = ((string)sc.Arguments)?.Trim(),
                    WorkingDirectory = ((string)sc.WorkingDirectory)?.Trim()
                };
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Return AppUserModelID for shell:AppsFolder launch when the shortcut targets a packaged app.
        /// </summary>
        public static bool TryGetAppUserModelId(string shortcutPath, out string appUserModelId)
        {
            appUserModelId = null;
            if (!TryReadShortcut(shortcutPath, out var info))
                return false;

            // Arguments are checked before the target. The folder-name guess runs only when
            // neither gives an ID containing '!' and the target lies under WindowsApps.
            if (TryParseAppUserModelId(info.Arguments, out appUserModelId))
                return true;

            if (TryParseAppUserModelId(info.TargetPath, out appUserModelId))
                return true;

            if (IsWindowsAppsPath(info.TargetPath))
            {
                appUserModelId = GuessAppUserModelIdFromWindowsAppsPath(info.TargetPath);
                return !string.IsNullOrWhiteSpace(appUserModelId);
            }

            return false;
        }

        internal static bool IsWindowsAppsPath(string path)
        {
            return !string.IsNullOrWhiteSpace(path)
                && path.IndexOf("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Text containing '!' is an ID candidate. After shell:AppsFolder\ the ID is the rest of
        /// the text, otherwise the last backslash-separated segment. Quotes, spaces and tabs are
        /// trimmed and the result must still contain '!'. Example: "shell:AppsFolder\Pkg_abc!App"
        /// gives Pkg_abc!App.
        /// </summary>
        private static bool TryParseAppUserModelId(string value, out string appUserModelId)
        {
            appUserModelId = null;
            if (string.IsNullOrWhiteSpace(value) || !value.Contains("!"))
                return false;

            const string prefix = "shell:AppsFolder\\";
            int idx = value.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                appUserModelId = value.Substring(idx + prefix.Length).Trim('"', ' ', '\t');
                return appUserModelId.Contains("!");
            }

            idx = value.LastIndexOf('\\') + 1;
            // No backslash gives idx 0 and a trailing backslash gives idx equal to the length;
            // both leave no segment to use.
            if (idx <= 0 || idx >= value.Length)
                return false;

            appUserModelId = value.Substring(idx).Trim('"', ' ', '\t');
            return appUserModelId.Contains("!");
        }

        /// <summary>
        /// Builds name_publisher!exe from the folder holding the target. Example:
        /// ...\WindowsApps\Name_1.0_pub\App.exe has folder Name_1.0_pub. The text after its first
        /// underscore is 1.0_pub and after the next one pub, so the result is Name_pub!App. With a
        /// single underscore, everything after it is the publisher.
        /// </summary>
        private static string GuessAppUserModelIdFromWindowsAppsPath(string targetPath)
        {
            try
            {
                string packageDir = Path.GetDirectoryName(targetPath);
                if (string.IsNullOrWhiteSpace(packageDir))
                    return null;

                string packageFolder = Path.GetFileName(packageDir);
                if (string.IsNullOrWhiteSpace(packageFolder))
                    return null;

                int firstU = packageFolder.IndexOf('_');
                if (firstU <= 0)
                    return null;

                string publisher = packageFolder.Substring(firstU + 1);
                int secondU = publisher.IndexOf('_');
                if (secondU > 0)
                    publisher = publisher.Substring(secondU + 1);

                string exeName = Path.GetFileNameWithoutExtension(targetPath);
                if (string.IsNullOrWhiteSpace(exeName))
                    return null;

                string packageName = packageFolder.Substring(0, firstU);
                return packageName + "_" + publisher + "!" + exeName;
            }
            catch
            {
                return null;
            }
        }
    }
}

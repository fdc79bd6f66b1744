/*
 * Fills in an installed-app entry found through a shortcut, using the Windows uninstall registry
 * keys and the file system. Enrich resolves the shortcut target. TryFindRegistryEntry then scans
 * the uninstall keys of the machine hive and then the user hive, letting MatchScore rate each key
 * against the entry's name and executable and keeping the highest scorer. Values from the winning
 * key only fill gaps in the entry, except the display name, which replaces it. A missing
 * executable and size are then guessed from the install folder or files on disk.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using SensorPulse.Models;

namespace SensorPulse.Helpers
{
    internal static class InstalledAppsRegistryHelper
    {
        /// <summary>
        /// Read under HKEY_LOCAL_MACHINE; the second path is the 32-bit registry view on 64-bit
        /// Windows.
        /// </summary>
        private static readonly string[] UninstallRoots =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        /// <summary>
        /// The same two paths, read under HKEY_CURRENT_USER after the machine-wide ones.
        /// </summary>
        private static readonly string[] CurrentUserUninstallRoots =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        /// <summary>
        /// Changes the entry in place and ignores a null entry. ScannedAt is stamped on every call,
        /// even when no registry key matches.
        /// </summary>
        public static void Enrich(InstalledAppEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            entry.ScannedAt = DateTime.Now;

            // ExePath is assigned whatever the resolution returns, so a shortcut that can't be
            // resolved sets it to null.
            if (!string.IsNullOrWhiteSpace(entry.LaunchPath))
            {
                entry.ExePath = ResolveShortcutTarget(entry.LaunchPath);
            }

            RegistryAppInfo registryInfo;
            // The first search may also use the executable; if no key passes the threshold, the
            // search is repeated by name alone. registryInfo stays null when both searches fail.
            if (!TryFindRegistryEntry(entry.Name, entry.ExePath, out registryInfo))
            {
                TryFindRegistryEntry(entry.Name, null, out registryInfo);
            }

            if (registryInfo != null)
            {
                // The registry display name overrides the shortcut's file name; every other field
                // below only fills a value the entry lacks.
                if (!string.IsNullOrWhiteSpace(registryInfo.DisplayName))
                {
                    entry.Name = registryInfo.DisplayName;
                }

                entry.Publisher = FirstNonEmpty(entry.Publisher, registryInfo.Publisher);
                entry.Version = FirstNonEmpty(entry.Version, registryInfo.Version);
                entry.InstallDate = entry.InstallDate ?? registryInfo.InstallDate;
                // An existing positive size is kept; otherwise the registry's EstimatedSize is
                // used if it is positive.
                entry.DiskBytes = PreferPositive(entry.DiskBytes, registryInfo.DiskBytes);

                // An install-folder guess is only tried when no executable is known yet, so a
                // resolved shortcut target is never replaced.
                if (string.IsNullOrWhiteSpace(entry.ExePath)
                    && !string.IsNullOrWhiteSpace(registryInfo.InstallLocation))
                {
                    var guessedExe = GuessExecutable(registryInfo.InstallLocation, entry.Name);
                    if (!string.IsNullOrWhiteSpace(guessedExe))
                    {
                        entry.ExePath = guessedExe;
                    }
                }
            }

            // Zero counts as missing here, so a size of 0 from either source still triggers the
            // file-system estimate.
            if (!entry.DiskBytes.HasValue || entry.DiskBytes.Value <= 0)
            {
                entry.DiskBytes = EstimateDiskBytes(
                    entry.ExePath,
                    entry.LaunchPath,
                    registryInfo?.InstallLocation);
            }
        }

        /// <summary>
        /// Returns the best-scoring uninstall key across both hives, or false when both arguments
        /// are blank or nothing matches.
        /// </summary>
        private static bool TryFindRegistryEntry(
            string shortcutName,
            string exePath,
            out RegistryAppInfo info)
        {
            info = null;
            if (string.IsNullOrWhiteSpace(shortcutName) && string.IsNullOrWhiteSpace(exePath))
            {
                return false;
            }

            // best and bestScore are passed by ref through every root, so the winner is chosen
            // over all four root paths together.
            RegistryAppInfo best = null;
            var bestScore = 0;

            foreach (var root in UninstallRoots)
            {
                TryFindInRegistryRoot(Registry.LocalMachine, root, shortcutName, exePath, ref best, ref bestScore);
            }

            foreach (var root in CurrentUserUninstallRoots)
            {
                TryFindInRegistryRoot(Registry.CurrentUser, root, shortcutName, exePath, ref best, ref bestScore);
            }

            // Only strictly higher scores replace best, so it stays null unless some key scored
            // above zero; MatchScore's nonzero scores all lie between 75 and 100.
            if (best == null || bestScore < 60)
            {
                return false;
            }

            info = best;
            return true;
        }

        /// <summary>
        /// Scans every subkey of one uninstall path and updates best and bestScore in place. A
        /// score equal to the current best does not replace it, so on ties the key seen first wins,
        /// which favours the machine hive over the user hive.
        /// </summary>
        private static void TryFindInRegistryRoot(
            RegistryKey hive,
            string root,
            string shortcutName,
            string exePath,
            ref RegistryAppInfo best,
            ref int bestScore)
        {
            using (var uninstallRoot = hive.OpenSubKey(root))
            {
                // A root path that does not exist contributes nothing.
                if (uninstallRoot == null)
                {
                    return;
                }

                foreach (var subKeyName in uninstallRoot.GetSubKeyNames())
                {
                    using (var subKey = uninstallRoot.OpenSubKey(subKeyName))
                    {
                        if (subKey == null)
                        {
                            continue;
                        }

                        var displayName = subKey.GetValue("DisplayName") as string;
                        // Keys without a display name are skipped before any scoring.
                        if (string.IsNullOrWhiteSpace(displayName))
                        {
                            continue;
                        }

                        var score = MatchScore(shortcutName, displayName, exePath, subKey);
                        // Values are only read for a key that beats the current best, so losing
                        // keys cost just the scoring lookups.
                        if (score <= bestScore)
                        {
                            continue;
                        }

                        var candidate = ReadRegistryInfo(subKey, displayName);
                        if (candidate == null)
                        {
                            continue;
                        }

                        best = candidate;
                        bestScore = score;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the uninstall values of one key into a RegistryAppInfo. String values that are
        /// absent or stored as another type come back null through the as-cast.
        /// </summary>
        private static RegistryAppInfo ReadRegistryInfo(RegistryKey key, string displayName)
        {
            long? estimatedSize = null;
            var estimatedKb = key.GetValue("EstimatedSize");
            // EstimatedSize is taken as kilobytes and used only when it is stored as a positive
            // integer; 2048 becomes 2097152 bytes. The long literal keeps the multiplication from
            // overflowing int.
            if (estimatedKb is int kb && kb > 0)
            {
                estimatedSize = kb * 1024L;
            }

            return new RegistryAppInfo
            {
                DisplayName = displayName,
                Publisher = key.GetValue("Publisher") as string,
                Version = key.GetValue("DisplayVersion") as string,
                InstallLocation = key.GetValue("InstallLocation") as string,
                InstallDate = ParseInstallDate(key.GetValue("InstallDate") as string),
                DiskBytes = estimatedSize
            };
        }

        /// <summary>
        /// Rates how well one uninstall key fits the shortcut and returns the first rule that
        /// matches, in this order: 100 for an exact case-insensitive name, 95 for names equal after
        /// NormalizeName, 80 when either normalized name contains the other, then the executable
        /// rules 90, 85 and 75, else 0. Because the name rules are checked first, a key that
        /// matches by containment returns 80 even when its executable would have scored 90.
        /// </summary>
        private static int MatchScore(string shortcutName, string displayName, string exePath, RegistryKey key)
        {
            if (!string.IsNullOrWhiteSpace(shortcutName)
                && string.Equals(shortcutName, displayName, StringComparison.OrdinalIgnoreCase))
            {
                return 100;
            }

            var normalizedShortcut = NormalizeName(shortcutName);
            var normalizedDisplay = NormalizeName(displayName);

            if (!string.IsNullOrEmpty(normalizedShortcut) && !string.IsNullOrEmpty(normalizedDisplay))
            {
                if (string.Equals(normalizedShortcut, normalizedDisplay, StringComparison.OrdinalIgnoreCase))
                {
                    return 95;
                }

                // Containment works both ways: shortcut "Editor" against display name "Editor Pro
                // Suite" scores 80.
                if (normalizedShortcut.IndexOf(normalizedDisplay, StringComparison.OrdinalIgnoreCase) >= 0
                    || normalizedDisplay.IndexOf(normalizedShortcut, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return 80;
                }
            }

            if (!string.IsNullOrWhiteSpace(exePath))
            {
                var exeName = NormalizeName(Path.GetFileNameWithoutExtension(exePath));
                if (!string.IsNullOrEmpty(exeName))
                {
                    // The executable's base name is compared with the normalized display name:
                    // "editor.exe" gives "editor", which equals "Editor" case-insensitively for
                    // 90.
                    if (string.Equals(exeName, normalizedDisplay, StringComparison.OrdinalIgnoreCase))
                    {
                        return 90;
                    }

                    // DisplayIcon and then InstallLocation are searched as plain substrings for
                    // the executable's base name.
                    var displayIcon = key.GetValue("DisplayIcon") as string;
                    if (!string.IsNullOrWhiteSpace(displayIcon)
                        && displayIcon.IndexOf(exeName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return 85;
                    }

                    var installLocation = key.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrWhiteSpace(installLocation)
                        && installLocation.IndexOf(exeName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return 75;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Trims outer whitespace and strips the ™ and ® signs; inner spaces stay, and null or
        /// blank input gives an empty string.
        /// </summary>
        private static string NormalizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value.Trim()
                .Replace("™", string.Empty)
                .Replace("®", string.Empty);
        }

        /// <summary>
        /// Reads the yyyyMMdd form from the first eight characters and ignores anything after them;
        /// shorter, blank or unparsable values give null.
        /// </summary>
        private static DateTime? ParseInstallDate(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw) || raw.Length < 8)
            {
                return null;
            }

            if (DateTime.TryParseExact(
                raw.Substring(0, 8),
                "yyyyMMdd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed))
            {
                return parsed;
            }

            return null;
        }

        /// <summary>
        /// Reads a .lnk file's target through the WScript.Shell COM object with late binding;
        /// CreateShortcut on an existing path loads that shortcut. Any failure, including a missing
        /// COM class, and an empty target both give null.
        /// </summary>
        private static string ResolveShortcutTarget(string shortcutPath)
        {
            try
            {
                var type = Type.GetTypeFromProgID("WScript.Shell");
                if (type == null)
                {
                    return null;
                }

                dynamic shell = Activator.CreateInstance(type);
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                string target = shortcut.TargetPath;
                return string.IsNullOrWhiteSpace(target) ? null : target;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Picks an .exe from the top level of the install folder: the first one whose base name
        /// contains the normalized app name or is contained in it. Subfolders are not searched, an
        /// empty app name matches the first file, and any I/O error gives null.
        /// </summary>
        private static string GuessExecutable(string installLocation, string appName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(installLocation)
                    || !Directory.Exists(installLocation))
                {
                    return null;
                }

                var files = Directory.GetFiles(installLocation, "*.exe", SearchOption.TopDirectoryOnly);
                if (files.Length == 0)
                {
                    return null;
                }

                var normalizedApp = NormalizeName(appName);
                foreach (var file in files)
                {
                    var fileName = Path.GetFileNameWithoutExtension(file);
                    if (fileName.IndexOf(normalizedApp, StringComparison.OrdinalIgnoreCase) >= 0
                        || normalizedApp.IndexOf(fileName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return file;
                    }
                }

                // With no name match, this falls back to the first file in the order GetFiles
                // returned.
                return files[0];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries sources in order: the summed install folder, then the executable's own size, then
        /// the size of the launch path file itself. Errors at each step are swallowed so that the
        /// next source is still tried.
        /// </summary>
        private static long? EstimateDiskBytes(string exePath, string launchPath, string installLocation)
        {
            var folderBytes = EstimateFolderBytes(installLocation);
            if (folderBytes.HasValue && folderBytes.Value > 0)
            {
                return folderBytes;
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath))
                {
                    return new FileInfo(exePath).Length;
                }
            }
            catch
            {
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(launchPath) && File.Exists(launchPath))
                {
                    return new FileInfo(launchPath).Length;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Sums only the files directly inside the install folder, not subfolders, so the result
        /// can be smaller than the folder's full contents. Files that can't be read are skipped,
        /// and a total of zero gives null.
        /// </summary>
        private static long? EstimateFolderBytes(string installLocation)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(installLocation) || !Directory.Exists(installLocation))
                {
                    return null;
                }

                long total = 0;
                foreach (var file in Directory.EnumerateFiles(installLocation, "*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        total += new FileInfo(file).Length;
                    }
                    catch
                    {
                    }
                }

                return total <= 0 ? (long?)null : total;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps the current value unless it is null or whitespace; in that case the candidate is
        /// returned, which may itself be null.
        /// </summary>
        private static string FirstNonEmpty(string current, string candidate)
        {
            return string.IsNullOrWhiteSpace(current) ? candidate : current;
        }

        /// <summary>
        /// Returns the first positive value of current and candidate. When neither is positive it
        /// returns current unchanged, so current 0 with candidate null gives 0.
        /// </summary>
        private static long? PreferPositive(long? current, long? candidate)
        {
            if (current.HasValue && current.Value > 0)
            {
                return current;
            }

            return candidate.HasValue && candidate.Value > 0 ? candidate : current;
        }

        /// <summary>
        /// Values read from one matched uninstall key; DiskBytes is already converted from
        /// kilobytes to bytes.
        /// </summary>
        private sealed class RegistryAppInfo
        {
            public string DisplayName { get; set; }

            public string Publisher { get; set; }

            public string Version { get; set; }

            public string InstallLocation { get; set; }

            public DateTime? InstallDate { get; set; }

            public long? DiskBytes { get; set; }
        }
    }
}

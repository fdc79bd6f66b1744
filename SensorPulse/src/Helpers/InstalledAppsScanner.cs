/*
 * Builds the list of installed apps by walking the user and all-users Start Menu folders for
 * shortcuts, then adding Store apps reported by InstalledStoreAppsScanner. Shortcut entries are
 * deduplicated by file name, given a category and game flag from their folder, and enriched from
 * the registry as they are found. AppUserModelIDs already produced from shortcuts are passed to
 * the Store scanner so the same app is not listed twice. The combined list is sorted by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SensorPulse.Models;

namespace SensorPulse.Helpers
{
    internal static class InstalledAppsScanner
    {
        /// <summary>
        /// GetFolderPath can return an empty string, which Scan skips.
        /// </summary>
        private static readonly string[] StartMenuRoots =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)
        };

        public static List<InstalledAppEntry> Scan()
        {
            // Shared across both roots and the whole recursion, so a shortcut name seen under the
            // user Start Menu hides one with the same name, compared case-insensitively, under the
            // all-users menu.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var results = new List<InstalledAppEntry>();
            foreach (var root in StartMenuRoots)
            {
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                {
                    continue;
                }

                ScanDirectory(root, root, seen, results);
            }

            // Only entries whose LaunchPath carries the appx: prefix yield an ID; plain shortcuts
            // give null and are skipped.
            var knownAppUserModelIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var existing in results)
            {
                var aumid = InstalledStoreAppsScanner.GetAppUserModelId(existing?.LaunchPath);
                if (!string.IsNullOrWhiteSpace(aumid))
                {
                    knownAppUserModelIds.Add(aumid);
                }
            }

            results.AddRange(InstalledStoreAppsScanner.Scan(knownAppUserModelIds));
            // Sorting happens last, so Store apps are merged into name order with the shortcuts
            // rather than left at the end.
            results.Sort(CompareEntries);
            return results;
        }

        private static int CompareEntries(InstalledAppEntry a, InstalledAppEntry b)
        {
            // Compares by name in the current culture, ignoring case; string.Compare orders a null
            // name before any string.
            return string.Compare(a?.Name, b?.Name, StringComparison.CurrentCultureIgnoreCase);
        }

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
        /// Depth-first walk: the shortcuts in a directory are processed before its subdirectories,
        /// so a duplicate name keeps the copy nearer the top of the first root.
        /// </summary>
        private static void ScanDirectory(
            string root,
            string directory,
            ISet<string> seen,
            ICollection<InstalledAppEntry> results)
        {
            // An access or I/O error ends the walk of this directory and its subdirectories, but
            // entries added so far stay, and the parent's loop over sibling directories continues
            // because each level has its own try.
            try
            {
                foreach (var shortcutPath in Directory.EnumerateFiles(directory, "*.lnk"))
                {
                    var name = Path.GetFileNameWithoutExtension(shortcutPath);
                    // seen.Add returns false when the name was already taken by an earlier
                    // shortcut.
                    if (string.IsNullOrWhiteSpace(name) || !seen.Add(name))
                    {
                        continue;
                    }

                    var categoryKey = ResolveCategoryKey(root, directory);
                    var entry = new InstalledAppEntry
                    {
                        Name = name,
                        LaunchPath = shortcutPath,
                        CategoryKey = categoryKey,
                        IsGame = IsGameCategory(categoryKey, directory)
                    };

                    string appUserModelId;
                    // Shortcuts that carry an AppUserModelID become app entries launched through
                    // the appx: form, the prefix that InstalledStoreAppsScanner.GetAppUserModelId
                    // parses back. IsGame keeps the value computed from the folder.
                    if (StartMenuShortcutHelper.TryGetAppUserModelId(shortcutPath, out appUserModelId))
                    {
                        entry.SourceKind = InstalledAppSourceKind.App;
                        entry.CategoryKey = "Apps";
                        entry.LaunchPath = "appx:" + appUserModelId;
                    }

                    // Enrich runs for every kept entry before it is added, so entries reach the
                    // list already filled in.
                    InstalledAppsRegistryHelper.Enrich(entry);
                    results.Add(entry);
                }

                foreach (var subDirectory in Directory.EnumerateDirectories(directory))
                {
                    ScanDirectory(root, subDirectory, seen, results);
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Only the first folder below the root's Programs folder names the category. For example,
        /// "Programs\Games\Arcade" gives "Games", and "Programs\Tools\Extra" gives "Tools".
        /// Shortcuts directly under the root or under Programs get "General".
        /// </summary>
        private static string ResolveCategoryKey(string root, string directory)
        {
            // Paths are made relative to root\Programs; a directory outside that folder, including
            // the root itself, yields an empty string and so "General".
            var relative = GetRelativePath(Path.Combine(root, "Programs"), directory);
            if (string.IsNullOrWhiteSpace(relative))
            {
                return "General";
            }

            var parts = relative.Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return "General";
            }

            var folder = parts[0];
            // Localized game folder names collapse to one key, so "Programs\Spiele" gives "Games".
            if (IsGameFolderName(folder))
            {
                return "Games";
            }

            return folder;
        }

        /// <summary>
        /// True for the Games category, or when any segment of the full directory path is a game
        /// folder name, so "Programs\Tools\Games" counts as a game even though its category is
        /// Tools.
        /// </summary>
        private static bool IsGameCategory(string categoryKey, string directory)
        {
            if (string.Equals(categoryKey, "Games", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return ContainsGameFolder(directory);
        }

        private static bool ContainsGameFolder(string directory)
        {
            var parts = directory.Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                if (IsGameFolderName(part))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whole-segment, case-insensitive match against three fixed names; "Games2" does not
        /// match.
        /// </summary>
        private static bool IsGameFolderName(string name)
        {
            return name.Equals("Games", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Spiele", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Giochi", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive string prefix test; the leading separators are then trimmed, so
        /// "...\Programs" and "...\Programs\Games\Arcade" give "Games\Arcade".
        /// </summary>
        private static string GetRelativePath(string root, string path)
        {
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            var start = root.Length;
            return path.Substring(start).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}

/*
 * Lists Start Menu apps known by AppUserModelID by running a PowerShell script that calls
 * Get-StartApps and prints one tab-separated name and ID per line. RunPowerShellScript chooses a
 * bundled script file or writes the embedded one to a temp file. RunPowerShellFile runs it with a
 * timeout and captures the output, and QueryStartApps parses the lines. Scan drops rows with blank
 * fields, IDs the caller already knows and system entries, and turns the rest into app entries
 * whose launch path is the ID behind an appx: prefix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using SensorPulse.Models;

namespace SensorPulse.Helpers
{
    internal static class InstalledStoreAppsScanner
    {
        /// <summary>
        /// Marks a LaunchPath as an AppUserModelID. It must match the "appx:" literal that
        /// InstalledAppsScanner writes for app shortcuts, or those entries would not be recognized
        /// and Store results would repeat them.
        /// </summary>
        private const string LaunchPrefix = "appx:";
        /// <summary>
        /// Any AUMID containing one of these fragments, compared case-insensitively, is left out of
        /// the results.
        /// </summary>
        private static readonly string[] SkipAppIdFragments =
        {
            "FilePicker",
            "AppResolverUX",
            "AppInstaller",
            "Microsoft.Windows.FileExplorer",
            "Microsoft.Windows.AddSuggestedFoldersToLibraryDialog"
        };

        // Matches Start Menu UWP/Store entries. Excludes UNC AUMIDs (\\\\{GUID}\\...).
        private static readonly string PowerShellScript = @"
$ErrorActionPreference = 'SilentlyContinue'
foreach ($entry in Get-StartApps) {
    if ($null -eq $entry -or [string]::IsNullOrWhiteSpace($entry.AppID)) { continue }
    if ($entry.AppID -notmatch '!') { continue }
    if ($entry.AppID -like '\\*') { continue }
    $name = ([string]$entry.Name).Trim()
    $aumid = ([string]$entry.AppID).Trim()
    if ([string]::IsNullOrWhiteSpace($name) -or [string]::IsNullOrWhiteSpace($aumid)) { continue }
    $line = $name.Replace(""`t"", ' ') + ""`t"" + $aumid
    Write-Output $line
}
";

        /// <summary>
        /// Returns new entries only. The caller's set is copied into a fresh case-insensitive set,
        /// so the caller's set is not modified and a null set is treated as empty.
        /// </summary>
        public static List<InstalledAppEntry> Scan(ISet<string> existingAppUserModelIds)
        {
            var results = new List<InstalledAppEntry>();
            var known = new HashSet<string>(
                existingAppUserModelIds ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);

            foreach (var item in QueryStartApps())
            {
                if (item == null
                    || string.IsNullOrWhiteSpace(item.Name)
                    || string.IsNullOrWhiteSpace(item.Aumid))
                {
                    continue;
                }

                // Add doubles as the duplicate check, covering both IDs from shortcuts and repeats
                // within the query output. It runs before the skip test, so a skipped ID is
                // recorded too.
                if (!known.Add(item.Aumid))
                {
                    continue;
                }

                if (ShouldSkipApp(item))
                {
                    continue;
                }

                // Store entries are not passed through the registry helper, so only name, launch
                // path, kind, category and scan time are set.
                results.Add(new InstalledAppEntry
                {
                    Name = item.Name.Trim(),
                    LaunchPath = LaunchPrefix + item.Aumid,
                    SourceKind = InstalledAppSourceKind.App,
                    CategoryKey = "Apps",
                    ScannedAt = DateTime.Now
                });
            }

            return results;
        }

        /// <summary>
        /// Case-insensitive check for the appx: prefix; null or blank paths are not app paths.
        /// </summary>
        internal static bool IsAppLaunchPath(string launchPath)
        {
            return !string.IsNullOrWhiteSpace(launchPath)
                && launchPath.StartsWith(LaunchPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the text after the prefix, so "appx:Pkg_abc!App" gives "Pkg_abc!App"; any other
        /// path gives null.
        /// </summary>
        internal static string GetAppUserModelId(string launchPath)
        {
            if (!IsAppLaunchPath(launchPath))
            {
                return null;
            }

            return launchPath.Substring(LaunchPrefix.Length);
        }

        /// <summary>
        /// Any exception from running the script, including a timeout or a non-zero exit with no
        /// output, is logged as a warning and becomes an empty list, so a scan still completes
        /// without Store apps.
        /// </summary>
        private static IEnumerable<StartAppRow> QueryStartApps()
        {
            string raw;
            try
            {
                raw = RunPowerShellScript(PowerShellScript);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning(
                    "Store app enumeration failed: " + ex.Message,
                    "InstalledStoreAppsScanner");
                return Array.Empty<StartAppRow>();
            }

            if (string.IsNullOrWhiteSpace(raw))
            {
                return Array.Empty<StartAppRow>();
            }

            var results = new List<StartAppRow>();
            // Splitting on both carriage return and line feed, with empty entries removed, handles
            // CRLF and LF output alike.
            var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }

                // The last tab splits name from ID, so "Notes<tab>Pkg_abc!App" gives Name "Notes"
                // and Aumid "Pkg_abc!App". Lines without a tab are dropped; because the line is
                // already trimmed, a tab cannot sit at either end.
                var tab = trimmed.LastIndexOf('\t');
                if (tab <= 0 || tab >= trimmed.Length - 1)
                {
                    continue;
                }

                results.Add(new StartAppRow
                {
                    Name = trimmed.Substring(0, tab).Trim(),
                    Aumid = trimmed.Substring(tab + 1).Trim()
                });
            }

            return results;
        }

        /// <summary>
        /// The bundled script file takes precedence over the embedded script when it exists.
        /// Otherwise the embedded script is written to a uniquely named temp file, because it is
        /// run from a file, and the file is removed afterwards even if the run throws.
        /// </summary>
        private static string RunPowerShellScript(string script)
        {
            // Prefer bundled script file.
            var bundledPath = Path.Combine(
                AppPaths.PortableBaseDirectory,
                "Tools",
                "Enumerate-StartApps.ps1");
            if (File.Exists(bundledPath))
            {
                return RunPowerShellFile(bundledPath);
            }

            // A GUID in N format makes the file name unique, so concurrent scans don't overwrite
            // each other's script.
            var tempPath = Path.Combine(
                Path.GetTempPath(),
                "sensorpulse-startapps-" + Guid.NewGuid().ToString("N") + ".ps1");
            try
            {
                // The script is written as UTF-8 without a byte-order mark.
                File.WriteAllText(tempPath, script, new UTF8Encoding(false));
                return RunPowerShellFile(tempPath);
            }
            finally
            {
                // A failed delete is ignored so that it cannot replace the script's result or its
                // exception.
                try
                {
                    File.Delete(tempPath);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs powershell.exe hidden, with no profile and the execution policy bypassed. It first
        /// switches console output to UTF-8 to match the UTF-8 decoding of the redirected streams.
        /// The path sits inside a single-quoted PowerShell string, so each single quote is doubled:
        /// it's becomes it''s.
        /// </summary>
        private static string RunPowerShellFile(string scriptPath)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \""
                            + "[Console]::OutputEncoding = (New-Object System.Text.UTF8Encoding $false); & '"
                            + scriptPath.Replace("'", "''")
                            + "'\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            using (var process = Process.Start(startInfo))
            {
                // A null process yields an empty string, which QueryStartApps treats as no apps.
                if (process == null)
                {
                    return string.Empty;
                }

                // Both streams are read concurrently, so neither pipe can fill and block the child.
                var stdoutTask = process.StandardOutput.ReadToEndAsync();
                var stderrTask = process.StandardError.ReadToEndAsync();
                // The 120-second wait bounds the whole run of the script.
                if (!process.WaitForExit(120000))
                {
                    // Kill failures are ignored; the TimeoutException still reaches
                    // QueryStartApps, which logs it.
                    try
                    {
                        process.Kill();
                    }
                    catch
                    {
                    }

                    throw new TimeoutException("Get-StartApps timed out.");
                }

                // The process has already exited, so blocking on Result only waits for the pipes
                // to drain.
                var stdout = stdoutTask.Result;
                var stderr = stderrTask.Result;

                // A non-zero exit counts as failure only when nothing was printed, so partial
                // output is still used. The message uses the stderr text if there is any,
                // otherwise the exit code.
                if (process.ExitCode != 0 && string.IsNullOrWhiteSpace(stdout))
                {
                    throw new InvalidOperationException(
                        string.IsNullOrWhiteSpace(stderr)
                            ? "Get-StartApps failed with exit code " + process.ExitCode
                            : stderr.Trim());
                }

                return stdout?.Trim();
            }
        }

        /// <summary>
        /// Skips IDs containing any listed fragment, and rows whose display name itself parses as a
        /// GUID in any format Guid.TryParse accepts.
        /// </summary>
        private static bool ShouldSkipApp(StartAppRow item)
        {
            var aumid = item.Aumid ?? string.Empty;
            foreach (var fragment in SkipAppIdFragments)
            {
                if (aumid.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            if (Guid.TryParse(item.Name, out _))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// One parsed output line, holding the trimmed text before and after its last tab.
        /// </summary>
        private sealed class StartAppRow
        {
            public string Name { get; set; }

            public string Aumid { get; set; }
        }
    }
}

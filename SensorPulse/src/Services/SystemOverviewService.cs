/*
 * Builds the label-value rows for the system view and report, mostly from WMI queries made through
 * WmiQueryCache, with Environment values as fallbacks. Each row goes through Add, so a source that
 * yields nothing simply leaves its row out. PreferFastSources drops the graphics, power-plan and
 * disk rows. Warmup runs the full set once, ahead of the first visit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services
{
    [Flags]
    public enum SystemOverviewQueryOptions
    {
        None = 0,
        /// <summary>Skips the slow WMI sources (graphics, power plan, disk health), as the diagnostic export does.</summary>
        PreferFastSources = 1
    }

    /// <summary>
    /// The rows of Tools → System and of the system report: operating system, processor, memory,
    /// computer, graphics, uptime, power and disk health (labels "System.Row.*").
    /// </summary>
    public static class SystemOverviewService
    {
        /// <summary>
        /// Every WMI query here is given this five-minute lifetime for WmiQueryCache.
        /// </summary>
        private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);

        /// <summary>Fills the WMI cache ahead of the first visit.</summary>
        public static void Warmup()
        {
            // Runs with no options, so the slow sources are queried as well; the rows are
            // discarded.
            Collect();
        }

        public static IReadOnlyList<ToolsKeyValueRow> Collect(SystemOverviewQueryOptions options = SystemOverviewQueryOptions.None)
        {
            var fast = (options & SystemOverviewQueryOptions.PreferFastSources) != 0;
            var rows = new List<ToolsKeyValueRow>();
            // Either query can return no row; the lines below then fall back to Environment values
            // or leave the row out.
            var os = First("SELECT Caption, Version, BuildNumber, OSArchitecture, LastBootUpTime FROM Win32_OperatingSystem");
            var computer = First("SELECT Manufacturer, Model FROM Win32_ComputerSystem");

            Add(rows, "System.Row.Os", os?.GetString("Caption") ?? Environment.OSVersion.Platform.ToString());
            Add(rows, "System.Row.OsVersion", os?.GetString("Version") ?? Environment.OSVersion.VersionString);
            Add(rows, "System.Row.Architecture", os?.GetString("OSArchitecture") ?? (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"));
            // The LastBoot row appears only when the WMI date parses.
            var lastBoot = ParseWmiDate(os?.GetString("LastBootUpTime"));
            if (lastBoot.HasValue)
                Add(rows, "System.Row.LastBoot", lastBoot.Value.ToString("g", CultureInfo.CurrentCulture));

            Add(rows, "System.Row.Cpu", CpuIdentityHelper.Detect()?.Name);
            // Physical cores are summed over all processor rows, so a two-socket machine counts
            // both, while Environment.ProcessorCount gives the logical count.
            var physical = WmiQueryCache.Query("SELECT NumberOfCores FROM Win32_Processor", Ttl).Sum(r => r.GetInt32("NumberOfCores"));
            // A sum of zero, for example when the query returned nothing, is shown as "?".
            Add(rows, "System.Row.Cores", Loc.Format("System.CoresFormat", physical > 0 ? physical.ToString(CultureInfo.CurrentCulture) : "?", Environment.ProcessorCount));

            // A positive total is required, which also keeps the percentage divisions below from
            // dividing by zero. 16384 MB total with 4096 MB available shows "12.0 GB" of "16.0 GB"
            // at 75.
            if (TaskManagerSystemMemory.TryGetSnapshot(out var memory) && memory.TotalMb > 0)
            {
                var total = FormatMb(memory.TotalMb);
                var usedMb = memory.TotalMb - memory.AvailableMb;
                Add(rows, "System.Row.Memory", Loc.Format("System.PercentFormat", Loc.Format("System.MemoryFormat", FormatMb(usedMb), total), usedMb * 100 / memory.TotalMb));
                Add(rows, "System.Row.MemoryFree", Loc.Format("System.PercentFormat", FormatMb(memory.AvailableMb), memory.AvailableMb * 100 / memory.TotalMb));
            }

            Add(rows, "System.Row.Computer", Environment.MachineName);
            Add(rows, "System.Row.User", Environment.UserName);
            // Blank manufacturer or model parts are dropped before joining, so only one of them
            // can make up the row.
            var model = string.Join(" ", new[] { computer?.GetString("Manufacturer"), computer?.GetString("Model") }.Where(s => !string.IsNullOrWhiteSpace(s)));
            Add(rows, "System.Row.Model", model);

            if (!fast)
            {
                // Several adapters with the same name, in any case, show once.
                var gpus = WmiQueryCache.Query("SELECT Name FROM Win32_VideoController", Ttl)
                    .Select(r => r.GetString("Name"))
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase);
                Add(rows, "System.Row.Gpu", string.Join(", ", gpus));
            }

            // The mask keeps the milliseconds non-negative after Environment.TickCount turns
            // negative.
            Add(rows, "System.Row.Uptime", FormatUptime(TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue)));
            Add(rows, "System.Row.Power", DescribePower());

            if (!fast)
            {
                // The active plan lives in the root\cimv2\power namespace, not the default one.
                Add(rows, "System.Row.PowerPlan", First(@"root\cimv2\power", "SELECT ElementName FROM Win32_PowerPlan WHERE IsActive = TRUE")?.GetString("ElementName"));
                var disks = WmiQueryCache.Query("SELECT Model, Status FROM Win32_DiskDrive", Ttl);
                for (var i = 0; i < disks.Count; i++)
                {
                    var value = disks[i].GetString("Model") + " · " + disks[i].GetString("Status");
                    // One disk uses the plain label; with several, each gets a numbered label
                    // starting at 1.
                    if (disks.Count == 1)
                        Add(rows, "System.Row.DiskHealth", value);
                    else
                        rows.Add(new ToolsKeyValueRow(Loc.Format("System.Row.DiskHealthN", i + 1), value));
                }
            }

            return rows;
        }

        /// <summary>
        /// 1 day 3 h 20 min uses the Days format with 1 and 3; 2 h 5 min uses Hours with 2 and 5;
        /// anything under an hour shows whole minutes.
        /// </summary>
        internal static string FormatUptime(TimeSpan uptime)
        {
            if (uptime.TotalDays >= 1)
                return Loc.Format("System.Uptime.Days", (int)uptime.TotalDays, uptime.Hours);
            if (uptime.TotalHours >= 1)
                return Loc.Format("System.Uptime.Hours", (int)uptime.TotalHours, uptime.Minutes);
            return Loc.Format("System.Uptime.Minutes", (int)uptime.TotalMinutes);
        }

        /// <summary>Battery status codes of Win32_Battery; no battery means mains power or unknown.</summary>
        private static string DescribePower()
        {
            var battery = First("SELECT BatteryStatus, EstimatedChargeRemaining FROM Win32_Battery");
            if (battery == null)
                return Loc.Get("System.Power.Ac");

            string state;
            switch (battery.GetInt32("BatteryStatus"))
            {
                case 1:
                    state = Loc.Get("System.Power.Discharging");
                    break;
                case 2:
                    state = Loc.Get("System.Power.Ac");
                    break;
                case 3:
                    state = Loc.Get("System.Power.FullyCharged");
                    break;
                case 4:
                    state = Loc.Get("System.Power.Low");
                    break;
                case 5:
                    state = Loc.Get("System.Power.Critical");
                    break;
                case 6:
                // Codes 6 to 9 are all charging states and are shown alike.
                case 7:
                case 8:
                case 9:
                    state = Loc.Get("System.Power.Charging");
                    break;
                default:
                    state = Loc.Get("System.Power.Unknown");
                    break;
            }

            // With no charge value, -1 comes back and the percentage is left off.
            var charge = battery.GetInt32("EstimatedChargeRemaining", -1);
            return charge >= 0 ? state + " · " + charge.ToString(CultureInfo.CurrentCulture) + " %" : state;
        }

        private static WmiQueryCache.WmiRow First(string wql) => WmiQueryCache.Query(wql, Ttl).FirstOrDefault();

        private static WmiQueryCache.WmiRow First(string scope, string wql) => WmiQueryCache.Query(scope, wql, Ttl).FirstOrDefault();

        /// <summary>
        /// Blank values add no row; the label key is localised and the value trimmed.
        /// </summary>
        private static void Add(List<ToolsKeyValueRow> rows, string labelKey, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                rows.Add(new ToolsKeyValueRow(Loc.Get(labelKey), value.Trim()));
        }

        /// <summary>
        /// 1536 MB gives "1.5 GB" and 512 MB gives "512 MB".
        /// </summary>
        private static string FormatMb(double mb)
        {
            return mb >= 1024
                ? (mb / 1024).ToString("0.0", CultureInfo.CurrentCulture) + " GB"
                : mb.ToString("0", CultureInfo.CurrentCulture) + " MB";
        }

        /// <summary>WMI dates look like "20260102030405.000000+060".</summary>
        private static DateTime? ParseWmiDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length < 14)
                return null;
            // Only the first 14 characters are read, as local time; the offset after them is
            // ignored.
            return DateTime.TryParseExact(value.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var date)
                ? date
                : (DateTime?)null;
        }
    }
}

/*
 * Builds per-processor display panels, each a dictionary from a localized field label to a display
 * string, out of a WMI Win32_Processor query. It falls back to a lighter panel built from identity
 * detection and the process environment when the query returns no rows or the caller asks for
 * speed. Full panels are kept in a static cache for 45 seconds behind a lock. GetCpuPanels reads
 * that cache unless its options skip it or force a refresh, and it stores only results that were
 * not built in fast mode. Missing or non-positive values show as an em dash. Summed physical and
 * logical core counts are also provided, with fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SensorPulse.Helpers;

namespace SensorPulse.Services
{
    public static class CpuInfoService
    {
        /// <summary>
        /// BuildPanel reads these columns by name. This same string is passed to
        /// WmiQueryCache.Query and, on a forced refresh, to WmiQueryCache.Invalidate.
        /// </summary>
        private const string Wql =
            "SELECT Name, Manufacturer, Description, Caption, Family, Architecture, ProcessorType, ProcessorId, SocketDesignation, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, CurrentClockSpeed, L2CacheSize, L3CacheSize, Stepping, Revision, ExtClock, VoltageCaps FROM Win32_Processor";

        /// <summary>
        /// One lock covers both CachedPanels and CachedPanelsUtc, so a reader never pairs a list
        /// with another list's timestamp.
        /// </summary>
        private static readonly object PanelCacheGate = new object();
        private static readonly TimeSpan PanelCacheTtl = TimeSpan.FromSeconds(45);
        /// <summary>
        /// Null means nothing is cached. StorePanelCache is the only writer of a value, and it
        /// rejects null or empty lists.
        /// </summary>
        private static IReadOnlyList<IReadOnlyDictionary<string, string>> CachedPanels;
        /// <summary>
        /// MinValue makes any age check treat the entry as expired.
        /// </summary>
        private static DateTime CachedPanelsUtc = DateTime.MinValue;

        /// <summary>
        /// After this, the next GetCpuPanels call that reads the cache finds nothing and rebuilds.
        /// </summary>
        public static void InvalidatePanelCache()
        {
            lock (PanelCacheGate)
            {
                CachedPanels = null;
                CachedPanelsUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// SkipPanelCache bypasses only the cache read, not the store, so this full build fills the
        /// cache for GetCpuPanels calls in the next 45 seconds. Any exception is swallowed so
        /// warm-up cannot fail its caller.
        /// </summary>
        public static void Warmup()
        {
            try
            {
                GetCpuPanels(CpuInfoQueryOptions.SkipPanelCache);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null when nothing is cached or the entry's age is at least the TTL. An entry
        /// stored 44.9 seconds ago is returned; one stored 45 seconds ago is not.
        /// </summary>
        public static IReadOnlyList<IReadOnlyDictionary<string, string>> TryGetCachedPanels()
        {
            lock (PanelCacheGate)
            {
                if (CachedPanels == null || CachedPanels.Count == 0)
                    return null;
                if (DateTime.UtcNow - CachedPanelsUtc >= PanelCacheTtl)
                    return null;
                return CachedPanels;
            }
        }

        /// <summary>
        /// Sums counts over every Win32_Processor row. Two rows of 8 cores and 16 threads each give
        /// 16 and 32. A row whose column is null adds nothing.
        /// </summary>
        public static bool TryGetProcessorCoreCounts(out int physicalCores, out int logicalProcessors)
        {
            physicalCores = 0;
            logicalProcessors = 0;

            foreach (var row in WmiQueryCache.Query(
                "SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"))
            {
                if (row["NumberOfCores"] != null)
                    physicalCores += row.GetInt32("NumberOfCores", 0);
                if (row["NumberOfLogicalProcessors"] != null)
                    logicalProcessors += row.GetInt32("NumberOfLogicalProcessors", 0);
            }

            // With no usable WMI thread count, this uses Environment.ProcessorCount with a floor
            // of 1.
            if (logicalProcessors <= 0)
                logicalProcessors = Math.Max(1, Environment.ProcessorCount);

            // Without a core count, this assumes one thread per core, so 12 logical processors
            // give 12 physical. After both fallbacks each count is at least 1, so the method
            // returns true.
            if (physicalCores <= 0)
                physicalCores = logicalProcessors;

            return physicalCores > 0 && logicalProcessors > 0;
        }

        public static IReadOnlyList<IReadOnlyDictionary<string, string>> GetCpuPanels()
        {
            return GetCpuPanels(CpuInfoQueryOptions.None);
        }

        /// <summary>
        /// Options are tested as flags. A fresh cached list is returned unless ForceRefresh or
        /// SkipPanelCache is set, even when PreferFastIdentity is set. Fast-mode results are never
        /// stored, so a single fast panel never replaces full WMI panels in the cache.
        /// </summary>
        public static IReadOnlyList<IReadOnlyDictionary<string, string>> GetCpuPanels(CpuInfoQueryOptions options)
        {
            var skipCache = (options & CpuInfoQueryOptions.SkipPanelCache) != 0;
            var forceRefresh = (options & CpuInfoQueryOptions.ForceRefresh) != 0;

            if (!forceRefresh && !skipCache)
            {
                var cached = TryGetCachedPanels();
                if (cached != null)
                    return cached;
            }

            var panels = BuildCpuPanels(options);
            if ((options & CpuInfoQueryOptions.PreferFastIdentity) == 0)
                StorePanelCache(panels);
            return panels;
        }

        /// <summary>
        /// Null or empty results are not cached, so the next call builds again.
        /// </summary>
        private static void StorePanelCache(IReadOnlyList<IReadOnlyDictionary<string, string>> panels)
        {
            if (panels == null || panels.Count == 0)
                return;
            lock (PanelCacheGate)
            {
                CachedPanels = panels;
                CachedPanelsUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// PreferFastIdentity is checked first and returns before ForceRefresh can invalidate
        /// anything.
        /// </summary>
        private static IReadOnlyList<IReadOnlyDictionary<string, string>> BuildCpuPanels(CpuInfoQueryOptions options)
        {
            if ((options & CpuInfoQueryOptions.PreferFastIdentity) != 0)
                return new List<IReadOnlyDictionary<string, string>> { BuildFastPanel(0) };

            if ((options & CpuInfoQueryOptions.ForceRefresh) != 0)
            {
                // Both the panel cache and the cached result for Wql are invalidated before the
                // query below runs.
                InvalidatePanelCache();
                WmiQueryCache.Invalidate(Wql);
            }

            var panels = new List<IReadOnlyDictionary<string, string>>();
            // The index passed is the count so far, so LogicalIndex reads 1, 2, 3 in row order.
            foreach (var row in WmiQueryCache.Query(Wql))
                panels.Add(BuildPanel(row, panels.Count));

            // An empty WMI result still yields exactly one panel.
            if (panels.Count == 0)
                panels.Add(BuildFastPanel(0));

            return panels;
        }

        /// <summary>
        /// Cores is always a dash here. Threads is the process-visible logical processor count.
        /// Architecture reflects the operating system's bitness, not the chip.
        /// </summary>
        private static Dictionary<string, string> BuildFastPanel(int index)
        {
            var identity = CpuIdentityHelper.Detect();
            var panel = new Dictionary<string, string>(StringComparer.Ordinal);
            var nameKey = Loc.Get("Cpu.Field.Name");
            panel[nameKey] = FirstNonEmpty(identity?.Name,
                Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));
            var coresKey = Loc.Get("Cpu.Field.Cores");
            panel[coresKey] = "—";
            var threadsKey = Loc.Get("Cpu.Field.Threads");
            panel[threadsKey] = Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture);
            var archKey = Loc.Get("Cpu.Field.Architecture");
            panel[archKey] = Environment.Is64BitOperatingSystem
                ? Loc.Get("Cpu.Architecture.X64")
                : Loc.Get("Cpu.Architecture.X86");
            var idxKey = Loc.Get("Cpu.Field.LogicalIndex");
            panel[idxKey] = (index + 1).ToString(CultureInfo.InvariantCulture);

            // Family and Model are written only when positive. Manufacturer is written only for
            // AMD or Intel, so these keys can be absent from a fast panel.
            if (identity != null)
            {
                if (identity.Family > 0)
                    panel[Loc.Get("Cpu.Field.Family")] = identity.Family.ToString(CultureInfo.InvariantCulture);
                if (identity.Model > 0)
                    panel[Loc.Get("Cpu.Field.Model")] = identity.Model.ToString(CultureInfo.InvariantCulture);
                if (identity.IsAmd)
                    panel[Loc.Get("Cpu.Field.Manufacturer")] = "AMD";
                else if (identity.IsIntel)
                    panel[Loc.Get("Cpu.Field.Manufacturer")] = "Intel";
            }

            return panel;
        }

        /// <summary>
        /// The detected family and model win when they are positive. Otherwise WMI Family and
        /// Revision fill those fields.
        /// </summary>
        private static Dictionary<string, string> BuildPanel(WmiQueryCache.WmiRow row, int index)
        {
            // Detection runs once for each row.
            var identity = CpuIdentityHelper.Detect();
            var panel = new Dictionary<string, string>(StringComparer.Ordinal);

            var nameKey = Loc.Get("Cpu.Field.Name");
            panel[nameKey] = FirstNonEmpty(ReadString(row, "Name"), identity?.Name);
            var mfgKey = Loc.Get("Cpu.Field.Manufacturer");
            panel[mfgKey] = ReadString(row, "Manufacturer");
            var codeKey = Loc.Get("Cpu.Field.CodeName");
            panel[codeKey] = ReadString(row, "Description");
            var packageKey = Loc.Get("Cpu.Field.Package");
            panel[packageKey] = ReadString(row, "SocketDesignation");
            var specKey = Loc.Get("Cpu.Field.Specification");
            panel[specKey] = ReadString(row, "Caption");
            var familyKey = Loc.Get("Cpu.Field.Family");
            panel[familyKey] = identity != null && identity.Family > 0
                ? identity.Family.ToString(CultureInfo.InvariantCulture)
                : FormatFamily(row);
            var modelKey = Loc.Get("Cpu.Field.Model");
            panel[modelKey] = identity != null && identity.Model > 0
                ? identity.Model.ToString(CultureInfo.InvariantCulture)
                : ReadString(row, "Revision");
            var stepKey = Loc.Get("Cpu.Field.Stepping");
            panel[stepKey] = ReadString(row, "Stepping");
            var idKey = Loc.Get("Cpu.Field.ProcessorId");
            panel[idKey] = ReadString(row, "ProcessorId");
            var coresKey = Loc.Get("Cpu.Field.Cores");
            panel[coresKey] = ReadInt(row, "NumberOfCores");
            var threadsKey = Loc.Get("Cpu.Field.Threads");
            panel[threadsKey] = ReadInt(row, "NumberOfLogicalProcessors");
            var maxClkKey = Loc.Get("Cpu.Field.MaxClock");
            panel[maxClkKey] = FormatMhz(row, "MaxClockSpeed");
            var curClkKey = Loc.Get("Cpu.Field.CurrentClock");
            panel[curClkKey] = FormatMhz(row, "CurrentClockSpeed");
            var busKey = Loc.Get("Cpu.Field.BusSpeed");
            panel[busKey] = FormatMhz(row, "ExtClock");
            var l2Key = Loc.Get("Cpu.Field.L2Cache");
            panel[l2Key] = FormatKilobytes(row, "L2CacheSize");
            var l3Key = Loc.Get("Cpu.Field.L3Cache");
            panel[l3Key] = FormatKilobytes(row, "L3CacheSize");
            var archKey = Loc.Get("Cpu.Field.Architecture");
            panel[archKey] = FormatArchitecture(row);
            var idxKey = Loc.Get("Cpu.Field.LogicalIndex");
            panel[idxKey] = (index + 1).ToString(CultureInfo.InvariantCulture);

            return panel;
        }

        /// <summary>
        /// A dash counts as empty for primary, so a dash from ReadString for a missing Name falls
        /// through to the detected name. A whitespace-only fallback also yields a dash.
        /// </summary>
        private static string FirstNonEmpty(string primary, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(primary) && primary != "—")
                return primary;
            if (!string.IsNullOrWhiteSpace(fallback))
                return fallback;
            return "—";
        }

        private static string ReadString(WmiQueryCache.WmiRow row, string property)
        {
            var v = row.GetString(property);
            return string.IsNullOrWhiteSpace(v) ? "—" : v;
        }

        /// <summary>
        /// Only a null column shows as a dash. Unlike FormatMhz, a value of zero shows as "0".
        /// </summary>
        private static string ReadInt(WmiQueryCache.WmiRow row, string property)
        {
            if (row[property] == null)
                return "—";
            return row.GetInt32(property, 0).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 3600 shows as "3600 MHz", and 2593.5 shows with the current culture's decimal separator.
        /// Zero or a negative value shows as a dash.
        /// </summary>
        private static string FormatMhz(WmiQueryCache.WmiRow row, string property)
        {
            if (row[property] == null)
                return "—";
            var mhz = row.GetDouble(property, 0d);
            return mhz <= 0 ? "—" : mhz.ToString("0.##", CultureInfo.CurrentCulture) + " MHz";
        }

        /// <summary>
        /// Values are in KB. 512 shows as "512 KB", 1024 as "1 MB", 1536 as "1.5 MB" and 36864 as
        /// "36 MB".
        /// </summary>
        private static string FormatKilobytes(WmiQueryCache.WmiRow row, string property)
        {
            if (row[property] == null)
                return "—";
            var kb = row.GetDouble(property, 0d);
            if (kb <= 0)
                return "—";
            if (kb >= 1024)
                return (kb / 1024).ToString("0.##", CultureInfo.CurrentCulture) + " MB";
            return kb.ToString("0", CultureInfo.CurrentCulture) + " KB";
        }

        private static string FormatFamily(WmiQueryCache.WmiRow row)
        {
            if (row["Family"] == null)
                return "—";
            return row.GetInt32("Family", 0).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A missing value falls back to the localized OS bitness label. Listed codes map to fixed
        /// names, and any other code is shown as its number, so 7 shows as "7".
        /// </summary>
        private static string FormatArchitecture(WmiQueryCache.WmiRow row)
        {
            if (row["Architecture"] == null)
                return Environment.Is64BitOperatingSystem
                    ? Loc.Get("Cpu.Architecture.X64")
                    : Loc.Get("Cpu.Architecture.X86");

            switch (row.GetInt32("Architecture", 0))
            {
                case 0: return "x86";
                case 1: return "MIPS";
                case 2: return "Alpha";
                case 3: return "PowerPC";
                case 5: return "ARM";
                case 6: return "ia64";
                case 9: return "x64";
                case 12: return "ARM64";
                default: return row.GetInt32("Architecture", 0).ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}

/*
 * Builds one panel per detected GPU for display: a dictionary from localized field labels to text.
 * GetGpuPanels first tries a 45-second panel cache; otherwise BuildGpuPanels takes a memory
 * snapshot from GpuVideoMemoryResolver, turns its WMI, registry and DXGI data into static panels,
 * and then adds live clock and used-memory readings from engine sensors grouped per GPU, which
 * have their own 3-second cache. Within a panel a field is only added when it is still missing, so
 * the order of the fill steps decides which source wins. Both caches are static, shared by every
 * instance and guarded by separate locks, and a forced refresh clears them before collecting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SensorPulse.Helpers;

namespace SensorPulse.Services
{
    public sealed class GpuInfoService
    {
        /// <summary>
        /// Guards CachedPanels and CachedPanelsUtc together, so a reader never pairs one list with
        /// another list's timestamp.
        /// </summary>
        private static readonly object PanelCacheGate = new object();
        /// <summary>
        /// Static panels are reused for 45 seconds but engine sensor groups only for 3, so live
        /// readings are re-read far more often than the static fields.
        /// </summary>
        private static readonly TimeSpan PanelCacheTtl = TimeSpan.FromSeconds(45);
        private static readonly TimeSpan EngineGroupsCacheTtl = TimeSpan.FromSeconds(3);
        /// <summary>
        /// MinValue makes every age check treat the cache as stale until the first store.
        /// </summary>
        private static DateTime CachedPanelsUtc = DateTime.MinValue;
        private static DateTime CachedEngineGroupsUtc = DateTime.MinValue;

        /// <summary>
        /// Kept apart from PanelCacheGate, so a slow engine sensor read does not block readers of
        /// the panel cache.
        /// </summary>
        private static readonly object EngineCacheGate = new object();
        private static IReadOnlyList<IReadOnlyDictionary<string, string>> CachedPanels;
        private static List<IReadOnlyList<SensorPulse.Services.SensorSample>> CachedEngineGroups;

        /// <summary>
        /// Clearing both fields makes the next uncached GetGpuPanels call rebuild the panels; the
        /// engine cache is left as it is.
        /// </summary>
        public static void InvalidatePanelCache()
        {
            lock (PanelCacheGate)
            {
                CachedPanels = null;
                CachedPanelsUtc = DateTime.MinValue;
            }
        }

        public static void WarmupSnapshot()
        {
            GpuVideoMemoryResolver.WarmupSnapshot();
        }

        /// <summary>
        /// Judges freshness against the caller's maxAge rather than PanelCacheTtl, so a caller may
        /// accept older panels or demand newer ones than TryGetCachedPanels would; a null or empty
        /// cache is never fresh.
        /// </summary>
        public static bool IsPanelCacheFresh(TimeSpan maxAge)
        {
            lock (PanelCacheGate)
            {
                if (CachedPanels == null || CachedPanels.Count == 0)
                    return false;
                return DateTime.UtcNow - CachedPanelsUtc < maxAge;
            }
        }

        /// <summary>
        /// Returns the shared cached list itself, or null when it is empty or at least 45 seconds
        /// old; for example, a list stored 44.9 s ago is returned and one stored 45 s ago is not.
        /// </summary>
        public IReadOnlyList<IReadOnlyDictionary<string, string>> TryGetCachedPanels()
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
        /// False maps to GpuInfoQueryOptions.None, so the cache is consulted.
        /// </summary>
        public IReadOnlyList<IReadOnlyDictionary<string, string>> GetGpuPanels(bool forceRefresh = false)
        {
            return GetGpuPanels(forceRefresh ? GpuInfoQueryOptions.ForceRefresh : GpuInfoQueryOptions.None);
        }

        public IReadOnlyList<IReadOnlyDictionary<string, string>> GetGpuPanels(GpuInfoQueryOptions options)
        {
            // ForceRefresh and SkipPanelCache both bypass the cache read, but only ForceRefresh
            // also clears the caches, inside BuildGpuPanels.
            var forceRefresh = (options & GpuInfoQueryOptions.ForceRefresh) != 0;
            var skipCache = (options & GpuInfoQueryOptions.SkipPanelCache) != 0;
            if (!forceRefresh && !skipCache)
            {
                var cached = TryGetCachedPanels();
                if (cached != null)
                    return cached;
            }

            var panels = BuildGpuPanels(options);
            // A result built from the instant snapshot without live sensors is not stored, so
            // later cache reads keep the set stored before; with ForceRefresh also set, that set
            // was already cleared and the cache stays empty. SkipPanelCache on its own still
            // stores.
            var skipPanelCache = (options & GpuInfoQueryOptions.SkipLiveSensors) != 0
                && (options & GpuInfoQueryOptions.PreferFastSnapshot) != 0;
            if (!skipPanelCache)
                StorePanelCache(panels);
            return panels;
        }

        /// <summary>
        /// Null or empty results are ignored, leaving any earlier cached panels in place.
        /// </summary>
        private void StorePanelCache(IReadOnlyList<IReadOnlyDictionary<string, string>> panels)
        {
            if (panels == null || panels.Count == 0)
                return;

            lock (PanelCacheGate)
            {
                CachedPanels = panels;
                CachedPanelsUtc = DateTime.UtcNow;
            }
        }

        private IReadOnlyList<IReadOnlyDictionary<string, string>> BuildGpuPanels(GpuInfoQueryOptions options)
        {
            var forceRefresh = (options & GpuInfoQueryOptions.ForceRefresh) != 0;
            var preferFast = (options & GpuInfoQueryOptions.PreferFastSnapshot) != 0;
            var skipLive = (options & GpuInfoQueryOptions.SkipLiveSensors) != 0;

            // Clears both caches of this class and asks the resolver to drop its snapshot cache
            // before collecting, so nothing this class cached earlier is reused.
            if (forceRefresh)
            {
                GpuVideoMemoryResolver.InvalidateSnapshotCache();
                InvalidatePanelCache();
                InvalidateEngineCache();
            }

            GpuVideoMemoryResolver.GpuMemorySnapshot snapshot;
            // The instant snapshot is taken only when PreferFastSnapshot and SkipLiveSensors are
            // both set; PreferFastSnapshot alone takes the fast snapshot, and otherwise the full
            // one is taken.
            if (preferFast && skipLive)
                snapshot = GpuVideoMemoryResolver.CollectInstantSnapshot();
            else if (preferFast)
                snapshot = GpuVideoMemoryResolver.CollectFastSnapshot();
            else
                snapshot = GpuVideoMemoryResolver.CollectSnapshot();

            // With SkipLiveSensors the groups stay null, SelectEngineGpuGroup returns null, and no
            // live fields are added.
            var engineGroups = skipLive ? null : BuildEngineGpuGroupsCached();
            var rawPanels = BuildFallbackPanels(snapshot);
            var results = new List<IReadOnlyDictionary<string, string>>(rawPanels.Count);

            for (var i = 0; i < rawPanels.Count; i++)
            {
                var raw = rawPanels[i];
                // Engine fields are written into this copy, leaving the static panel as built.
                var copy = new Dictionary<string, string>(raw.Count, StringComparer.Ordinal);
                foreach (var pair in raw)
                    copy[pair.Key] = pair.Value;

                // Panel keys are localized labels, so lookups must use the same Loc.Get key; the
                // name found here, which may be a DXGI description or the not-detected label,
                // picks the engine group.
                copy.TryGetValue(Loc.Get("Gpu.Field.Name"), out var hardwareName);
                ApplyEngineGpuSensors(copy, i, hardwareName, engineGroups);

                results.Add(copy);
            }

            return results;
        }

        private static IReadOnlyList<IReadOnlyDictionary<string, string>> BuildFallbackPanels(
            GpuVideoMemoryResolver.GpuMemorySnapshot snapshot)
        {
            var results = new List<IReadOnlyDictionary<string, string>>();
            // The panel count is the largest of the three source counts; for example, 2 WMI
            // controllers, 3 registry entries and 1 DXGI adapter give 3 panels, and the third has
            // no WMI entry at its index.
            var gpuCount = Math.Max(snapshot.WmiControllers.Count,
                Math.Max(snapshot.RegistryEntries.Count, snapshot.DxgiAdapters.Count));

            // With no source at all one panel is still returned, so this method never returns an
            // empty list.
            if (gpuCount == 0)
            {
                results.Add(BuildStaticPanel(null, null, 0, snapshot));
                return results;
            }

            for (var i = 0; i < gpuCount; i++)
            {
                var wmi = i < snapshot.WmiControllers.Count ? snapshot.WmiControllers[i] : null;
                // Registry data is not taken by index but chosen by FindBestRegistryMatch from the
                // WMI name and the ordinal.
                var registry = GpuVideoMemoryResolver.FindBestRegistryMatch(
                    snapshot.RegistryEntries, wmi?.Name, i);
                results.Add(BuildStaticPanel(wmi, registry, i, snapshot));
            }

            return results;
        }

        private static Dictionary<string, string> BuildStaticPanel(
            GpuVideoMemoryResolver.WmiGpuInfo wmi,
            GpuVideoMemoryResolver.RegistryGpuInfo registry,
            int gpuOrdinal,
            GpuVideoMemoryResolver.GpuMemorySnapshot snapshot)
        {
            var panel = new Dictionary<string, string>(StringComparer.Ordinal);
            // Lookups run here only when the caller passed null; the WMI lookup gets no name, only
            // the ordinal.
            wmi = wmi ?? GpuVideoMemoryResolver.FindBestWmiMatch(snapshot.WmiControllers, null, gpuOrdinal);
            registry = registry ?? GpuVideoMemoryResolver.FindBestRegistryMatch(
                snapshot.RegistryEntries, wmi?.Name, gpuOrdinal);

            // The name comes from WMI first, then the registry, then the DXGI description at the
            // same ordinal, and finally the not-detected label; in the last two cases hardwareName
            // stays null, so the vendor and VRAM lookups below get no name.
            var hardwareName = wmi?.Name ?? registry?.Name;
            if (!string.IsNullOrWhiteSpace(hardwareName))
                panel[Loc.Get("Gpu.Field.Name")] = hardwareName;
            else if (gpuOrdinal < snapshot.DxgiAdapters.Count)
                panel[Loc.Get("Gpu.Field.Name")] = snapshot.DxgiAdapters[gpuOrdinal].Description;
            else
                panel[Loc.Get("Gpu.Field.Name")] = Loc.Get("Gpu.NotDetected");

            var vramBytes = GpuVideoMemoryResolver.ResolveDedicatedBytes(
                hardwareName,
                GpuVendorHelper.InferFromName(hardwareName),
                gpuOrdinal,
                snapshot);

            // The resolver's figure wins and the registry memory size is the fallback; with
            // neither, the VRAM field is left out.
            if (vramBytes > 0)
                panel[Loc.Get("Gpu.Field.Vram")] = FormatBytes(vramBytes);
            else if (registry != null && registry.MemoryBytes > 0)
                panel[Loc.Get("Gpu.Field.Vram")] = FormatBytes(registry.MemoryBytes);

            panel[Loc.Get("Gpu.Field.Type")] = GpuVendorHelper.DisplayHardwareType(
                GpuVendorHelper.InferFromName(hardwareName));

            // Both steps use SetIfMissing, so values set above are kept, and WMI fields are
            // written before registry ones: a driver version present in both comes from WMI.
            MergeExternalFields(panel, wmi, registry);
            ApplyExtendedGpuDetails(panel, gpuOrdinal, snapshot, hardwareName);
            return panel;
        }

        private static void MergeExternalFields(
            IDictionary<string, string> panel,
            GpuVideoMemoryResolver.WmiGpuInfo wmi,
            GpuVideoMemoryResolver.RegistryGpuInfo registry)
        {
            if (wmi != null)
            {
                SetIfMissing(panel, Loc.Get("Gpu.Field.Driver"), wmi.DriverVersion);
                SetIfMissing(panel, Loc.Get("Gpu.Field.Processor"), wmi.VideoProcessor);
                SetIfMissing(panel, Loc.Get("Gpu.Field.Bus"), wmi.PnpDeviceId);
                SetIfMissing(panel, Loc.Get("Gpu.Field.DriverDate"), FormatWmiDate(wmi.DriverDate));
                SetIfMissing(panel, Loc.Get("Gpu.Field.MemoryType"), FormatVideoMemoryType(wmi.VideoMemoryType));
                SetIfMissing(panel, Loc.Get("Gpu.Field.Resolution"), FormatResolution(wmi));
                SetIfMissing(panel, Loc.Get("Gpu.Field.DirectX"), FormatVideoArchitecture(wmi.VideoArchitecture));
            }

            if (registry != null)
            {
                SetIfMissing(panel, Loc.Get("Gpu.Field.Driver"), registry.DriverVersion);
                SetIfMissing(panel, Loc.Get("Gpu.Field.Bios"), registry.BiosString);
                if (registry.MemoryBytes > 0)
                    SetIfMissing(panel, Loc.Get("Gpu.Field.Vram"), FormatBytes(registry.MemoryBytes));
            }
        }

        private static void ApplyExtendedGpuDetails(
            IDictionary<string, string> panel,
            int gpuOrdinal,
            GpuVideoMemoryResolver.GpuMemorySnapshot snapshot,
            string hardwareName)
        {
            // A blank hardwareName is replaced by the panel name, so a DXGI description or the
            // not-detected label drives vendor inference and the matching below.
            if (string.IsNullOrWhiteSpace(hardwareName) && panel.TryGetValue(Loc.Get("Gpu.Field.Name"), out var nameFromPanel))
                hardwareName = nameFromPanel;

            var vendor = GpuVendorHelper.InferFromName(hardwareName);
            // Matches are looked up afresh here, keyed by this name and ordinal, instead of
            // reusing the ones from BuildStaticPanel.
            var dxgi = GpuVideoMemoryResolver.FindBestDxgiMatch(snapshot.DxgiAdapters, hardwareName, vendor, gpuOrdinal);
            var wmi = GpuVideoMemoryResolver.FindBestWmiMatch(snapshot.WmiControllers, hardwareName, gpuOrdinal);
            var registry = GpuVideoMemoryResolver.FindBestRegistryMatch(snapshot.RegistryEntries, hardwareName, gpuOrdinal);

            // Any DXGI match decides the vendor label, even one whose ID is unknown and prints as
            // hex; WMI AdapterCompatibility is used only when there is no DXGI match, and the
            // inferred vendor name only when the label is still blank.
            var vendorLabel = dxgi != null ? FormatVendorId(dxgi.VendorId) : wmi?.AdapterCompatibility;
            if (string.IsNullOrWhiteSpace(vendorLabel))
                vendorLabel = GpuVendorHelper.DisplayVendorName(vendor);

            SetIfMissing(panel, Loc.Get("Gpu.Field.Vendor"), vendorLabel);
            // The chip value comes from the WMI video processor, then the DXGI description, then
            // the name; an empty but non-null value stops the ?? chain, and SetIfMissing then
            // leaves the field unset.
            SetIfMissing(panel, Loc.Get("Gpu.Field.Chip"), wmi?.VideoProcessor ?? dxgi?.Description ?? hardwareName);

            if (dxgi != null)
            {
                // The widths give zero-padded IDs of 4, 8 and 2 hex digits.
                SetIfMissing(panel, Loc.Get("Gpu.Field.DeviceId"), FormatHexId(dxgi.DeviceId, 4));
                SetIfMissing(panel, Loc.Get("Gpu.Field.Subsystem"), FormatHexId(dxgi.SubSysId, 8));
                SetIfMissing(panel, Loc.Get("Gpu.Field.Revision"), FormatHexId(dxgi.Revision, 2));
            }

            if (registry != null && !string.IsNullOrWhiteSpace(registry.MatchingDeviceId))
                SetIfMissing(panel, Loc.Get("Gpu.Field.MatchingDevice"), registry.MatchingDeviceId);
        }

        private static void InvalidateEngineCache()
        {
            lock (EngineCacheGate)
            {
                CachedEngineGroups = null;
                CachedEngineGroupsUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// The sensor read runs inside the lock, so callers arriving within the 3-second window
        /// wait and then share one list instance; an empty result is cached as well, because only
        /// null counts as missing.
        /// </summary>
        private static List<IReadOnlyList<SensorSample>> BuildEngineGpuGroupsCached()
        {
            lock (EngineCacheGate)
            {
                if (CachedEngineGroups != null
                    && DateTime.UtcNow - CachedEngineGroupsUtc < EngineGroupsCacheTtl)
                    return CachedEngineGroups;

                CachedEngineGroups = BuildEngineGpuGroups();
                CachedEngineGroupsUtc = DateTime.UtcNow;
                return CachedEngineGroups;
            }
        }

        /// <summary>
        /// Keeps samples whose HardwareType is exactly "Gpu" (case-sensitive), then groups them by
        /// hardware name ignoring case, with a null name grouped under the empty string. Groups
        /// keep the order in which their first sample appears, and the ordinal fallback in
        /// SelectEngineGpuGroup indexes that order.
        /// </summary>
        private static List<IReadOnlyList<SensorSample>> BuildEngineGpuGroups()
        {
            return EngineSensorProvider.ReadAll(DateTime.Now)
                .Where(s => string.Equals(s.Info?.HardwareType, "Gpu", StringComparison.Ordinal))
                .GroupBy(s => s.Info?.HardwareName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(g => (IReadOnlyList<SensorSample>)g.ToList())
                .ToList();
        }

        private static void ApplyEngineGpuSensors(
            IDictionary<string, string> panel,
            int gpuOrdinal,
            string hardwareName,
            List<IReadOnlyList<SensorSample>> groups)
        {
            // A missing or empty group leaves the panel without live fields.
            var group = SelectEngineGpuGroup(groups, gpuOrdinal, hardwareName);
            if (group == null || group.Count == 0)
                return;

            var vramUsedKey = Loc.Get("Gpu.Field.VramUsed");
            var coreClockKey = Loc.Get("Gpu.Field.CoreClock");
            var memClockKey = Loc.Get("Gpu.Field.MemoryClock");

            foreach (var row in group)
            {
                // NaN and infinite readings are skipped so they never reach the formatted text.
                if (double.IsNaN(row.Value) || double.IsInfinity(row.Value))
                    continue;

                var name = row.Info?.Name ?? string.Empty;
                var type = row.Info?.SensorType ?? string.Empty;

                // Sensor types are compared exactly, so types spelled or cased differently add
                // nothing.
                if (type == "Clock")
                {
                    // The first matching clock wins because of SetIfMissing; a name that holds
                    // both "gpu" and "memory" counts as a memory clock, since that test comes first.
                    if (name.IndexOf("memory", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("vram", StringComparison.OrdinalIgnoreCase) >= 0)
                        SetIfMissing(panel, memClockKey, FormatClock((float)row.Value));
                    else if (name.IndexOf("core", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("gpu", StringComparison.OrdinalIgnoreCase) >= 0)
                        SetIfMissing(panel, coreClockKey, FormatClock((float)row.Value));
                }
                else if (type == "Data" || type == "SmallData")
                {
                    // Names with "load" or "utilization" also pass this test, so whichever
                    // matching data sensor comes first fills the used-memory field.
                    if (IsMemorySensorName(name) && IsUsedMemorySensorName(name))
                        SetIfMissing(panel, vramUsedKey, FormatEngineDataValue(row.Value, type));
                }
            }
        }

        /// <summary>
        /// Prefers the first group whose hardware name contains the panel name or is contained in
        /// it, ignoring case; for example, panel "Card X" matches group "Vendor Card X". A group
        /// with an empty name matches any panel name, since every string contains the empty string.
        /// </summary>
        private static IReadOnlyList<SensorSample> SelectEngineGpuGroup(
            List<IReadOnlyList<SensorSample>> groups,
            int gpuOrdinal,
            string hardwareName)
        {
            if (groups == null || groups.Count == 0)
                return null;

            if (!string.IsNullOrWhiteSpace(hardwareName))
            {
                for (var i = 0; i < groups.Count; i++)
                {
                    var group = groups[i];
                    if (group.Count == 0)
                        continue;
                    var name = group[0].Info?.HardwareName ?? string.Empty;
                    if (name.IndexOf(hardwareName, StringComparison.OrdinalIgnoreCase) >= 0
                        || hardwareName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        return group;
                }
            }

            // Without a name match, the group at the panel's ordinal is used; past the end, a lone
            // group is shared by every panel, and with several groups the result is null.
            if (gpuOrdinal >= 0 && gpuOrdinal < groups.Count)
                return groups[gpuOrdinal];

            return groups.Count == 1 ? groups[0] : null;
        }

        /// <summary>
        /// SmallData values are treated as megabytes, so 1536 gives "1.5 GB" and 512 gives "512
        /// MB"; other values are treated as bytes and shown in GB only from 1 GiB up, so 1048576
        /// prints as "1048576 B".
        /// </summary>
        private static string FormatEngineDataValue(double value, string sensorType)
        {
            if (sensorType == "SmallData")
            {
                if (value >= 1024)
                    return (value / 1024.0).ToString("0.##", CultureInfo.InvariantCulture) + " GB";
                return value.ToString("0.#", CultureInfo.InvariantCulture) + " MB";
            }

            if (value >= 1024.0 * 1024 * 1024)
                return (value / (1024.0 * 1024 * 1024)).ToString("0.##", CultureInfo.InvariantCulture) + " GB";
            return value.ToString("0.##", CultureInfo.InvariantCulture) + " B";
        }

        /// <summary>
        /// Known IDs map to names; any other ID shows as 0x followed by at least four uppercase hex
        /// digits.
        /// </summary>
        private static string FormatVendorId(uint vendorId)
        {
            switch (vendorId)
            {
                case 0x10DE: return "NVIDIA";
                case 0x1002: return "AMD";
                case 0x8086: return "Intel";
                default: return "0x" + vendorId.ToString("X4", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The digit count is a minimum, not a limit: FormatHexId(5, 4) gives "0x0005", and a wider
        /// value keeps all its digits.
        /// </summary>
        private static string FormatHexId(uint value, int digits)
        {
            return "0x" + value.ToString("X" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        private static string FormatClock(float mhz)
        {
            return mhz.ToString("0.#", CultureInfo.InvariantCulture) + " MHz";
        }

        /// <summary>
        /// Reads the first eight characters of a WMI date-time string as year, month and day and
        /// reorders them as dd.MM.yyyy; blank or shorter input yields an empty string, which
        /// SetIfMissing skips.
        /// </summary>
        private static string FormatWmiDate(string wmiDate)
        {
            if (string.IsNullOrWhiteSpace(wmiDate) || wmiDate.Length < 8)
                return string.Empty;

            try
            {
                var year = wmiDate.Substring(0, 4);
                var month = wmiDate.Substring(4, 2);
                var day = wmiDate.Substring(6, 2);
                return day + "." + month + "." + year;
            }
            catch
            {
                return wmiDate;
            }
        }

        /// <summary>
        /// Turns the numeric text WMI reports for memory type into a label; codes outside the table
        /// are returned unchanged.
        /// </summary>
        private static string FormatVideoMemoryType(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            switch (value)
            {
                case "1": return "Other";
                case "2": return "Unknown";
                case "3": return "VRAM";
                case "4": return "SGRAM";
                case "5": return "WRAM";
                case "6": return "SDRAM";
                case "7": return "DDR SDRAM";
                case "8": return "DDR2 SDRAM";
                case "9": return "DDR3 SDRAM";
                case "10": return "DDR4 SDRAM";
                case "11": return "DDR5 SDRAM";
                default: return value;
            }
        }

        /// <summary>
        /// Both dimensions must be positive, and the refresh rate is appended only when positive;
        /// for example, 1920, 1080 and 60 give "1920 × 1080 @ 60 Hz".
        /// </summary>
        private static string FormatResolution(GpuVideoMemoryResolver.WmiGpuInfo wmi)
        {
            if (wmi == null || wmi.HorizontalResolution <= 0 || wmi.VerticalResolution <= 0)
                return string.Empty;

            var text = wmi.HorizontalResolution + " × " + wmi.VerticalResolution;
            if (wmi.RefreshRate > 0)
                text += " @ " + wmi.RefreshRate + " Hz";
            return text;
        }

        /// <summary>
        /// Uses the same scheme as FormatVideoMemoryType for the architecture code, whose result
        /// goes into the DirectX field; unknown codes pass through unchanged.
        /// </summary>
        private static string FormatVideoArchitecture(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            switch (value)
            {
                case "1": return "Other";
                case "2": return "Unknown";
                case "3": return "CGA";
                case "4": return "EGA";
                case "5": return "VGA";
                case "6": return "SVGA";
                case "7": return "MDA";
                case "8": return "HGC";
                case "9": return "MCGA";
                case "10": return "8514/A";
                case "11": return "XGA";
                case "12": return "Linear Frame Buffer";
                case "13": return "PCIRAM";
                default: return value;
            }
        }

        private static bool IsMemorySensorName(string name)
        {
            return name.IndexOf("memory", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("vram", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// "free" anywhere in the name rejects it even when "used" is present: "Memory Free" and
        /// "Memory Used/Free" fail, while "Memory Used" passes.
        /// </summary>
        private static bool IsUsedMemorySensorName(string name)
        {
            return name.IndexOf("free", StringComparison.OrdinalIgnoreCase) < 0
                && (name.IndexOf("used", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("load", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("utilization", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Blank values are never written and an existing key is never overwritten, so across the
        /// fill steps the first non-blank value for a key wins.
        /// </summary>
        private static void SetIfMissing(IDictionary<string, string> panel, string key, string value)
        {
            if (string.IsNullOrWhiteSpace(value) || panel.ContainsKey(key))
                return;
            panel[key] = value;
        }

        /// <summary>
        /// Uses binary units with up to two decimals: 1610612736 gives "1.5 GB", 3145728 gives "3
        /// MB", and anything under 1 MiB stays in bytes, so 524288 gives "524288 B".
        /// </summary>
        private static string FormatBytes(ulong bytes)
        {
            if (bytes >= 1024UL * 1024 * 1024)
                return (bytes / (1024.0 * 1024 * 1024)).ToString("0.##", CultureInfo.InvariantCulture) + " GB";
            if (bytes >= 1024UL * 1024)
                return (bytes / (1024.0 * 1024)).ToString("0.##", CultureInfo.InvariantCulture) + " MB";
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        }
    }
}

/*
 * Turns sensor readings and storage-health queries into HardwareHealthItem summaries for battery
 * charge and drive wear. HardwareHealthService.Collect joins per-physical-drive wear items with
 * battery items and sorts them. The per-drive wear map is cached for 30 seconds and built from
 * three sources in order: the engine interop, a direct probe (only when the process is elevated),
 * then WMI, where the first source to report a drive index keeps it. Live sensors then fill only
 * the indexes still missing. Each item carries localized text, and its severity comes from the
 * sensor, or from the percentage when the sensor's severity is Unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SensorPulse.Models;
using SensorPulse.ViewModels;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Analyzes hardware sensors to produce actionable battery and storage health summaries.
    /// </summary>
    public static class HardwareHealthAnalyzer
    {
        /// <summary>
        /// Delegates to Collect, so the result holds both storage wear and battery items, already
        /// sorted, not battery items alone.
        /// </summary>
        public static IReadOnlyList<HardwareHealthItem> Analyze(IEnumerable<SensorViewModel>? sensors)
        {
            return HardwareHealthService.Collect(sensors);
        }

        /// <summary>
        /// Keeps one item per battery. A null sequence gives an empty list, and readings of zero or
        /// below are skipped. When two sensors share a key, the later one in the sequence replaces
        /// the earlier one.
        /// </summary>
        public static IReadOnlyList<HardwareHealthItem> AnalyzeBattery(IEnumerable<SensorViewModel>? sensors)
        {
            var items = new List<HardwareHealthItem>();
            if (sensors == null)
                return items;

            var byBattery = new Dictionary<string, SensorViewModel>(StringComparer.OrdinalIgnoreCase);
            foreach (var sensor in sensors.Where(s => s != null && s.IsMonitoringEnabled && s.HasReading))
            {
                if (!HardwareSensorHealthHelper.IsBatteryChargeSensor(sensor.Info))
                    continue;
                if (sensor.Value <= 0)
                    continue;

                // The key is the trimmed hardware name compared case-insensitively, so "Battery 1
                // " and "battery 1" collapse to one entry. Sensors with a blank name and a null
                // identifier all share the empty-string key, so only the last of them survives.
                string key = !string.IsNullOrWhiteSpace(sensor.HardwareName)
                    ? sensor.HardwareName!.Trim()
                    : (sensor.Identifier ?? string.Empty);
                byBattery[key] = sensor;
            }

            foreach (var sensor in byBattery.Values)
                items.Add(BuildBatteryItem(sensor.HardwareName, sensor.Value, sensor.Severity));

            return items;
        }

        /// <summary>
        /// Groups wear readings per drive key and keeps one preferred reading per drive. It works
        /// only from the sensors passed in and never touches the cached physical-drive map.
        /// </summary>
        public static IReadOnlyList<SensorPulse.Models.HardwareHealthItem> AnalyzeStorageFromSensors(
            IEnumerable<SensorViewModel>? sensors)
        {
            var items = new List<SensorPulse.Models.HardwareHealthItem>();
            if (sensors == null)
                return items;

            var byDrive = new Dictionary<string, (SensorViewModel Sensor, double Wear)>(StringComparer.OrdinalIgnoreCase);
            foreach (var sensor in sensors.Where(s => s != null && s.IsMonitoringEnabled && s.HasReading))
            {
                if (!HardwareSensorHealthHelper.TryGetStorageWearPercent(sensor.Info, sensor.Value, out double wear))
                    continue;

                string driveKey = GetStorageDriveKey(sensor);
                // A new reading replaces the stored one only if it ranks higher, or ranks the same
                // with strictly more wear. Example: a "Percentage Used" sensor (rank 3) replaces
                // an earlier "Wear Level" one (rank 2) whatever their values. Of two rank-2
                // readings of 12 and 15, the 15 stays, and an equal value keeps the first.
                if (!byDrive.TryGetValue(driveKey, out var existing) ||
                    IsPreferredStorageReading(sensor, wear, existing.Sensor, existing.Wear))
                {
                    byDrive[driveKey] = (sensor, wear);
                }
            }

            foreach (var entry in byDrive.Values)
            {
                var sensor = entry.Sensor;
                double wear = entry.Wear;
                items.Add(CreateStorageWearItem(sensor.HardwareName, wear, sensor.Severity));
            }

            return items;
        }

        /// <summary>
        /// Leaving severity at its Unknown default makes the item's severity come from wearPercent.
        /// The cached-map merges rely on this, because they pass no severity.
        /// </summary>
        public static HardwareHealthItem CreateStorageWearItem(
            string? deviceName,
            double wearPercent,
            SensorSeverity severity = SensorSeverity.Unknown)
        {
            return BuildStorageItem(deviceName, wearPercent, severity);
        }

        /// <summary>
        /// Captures the digits between "/storage/" and the next slash, so an identifier containing
        /// "/storage/1/" yields the key "storage:1" regardless of which sensor on that drive it
        /// came from.
        /// </summary>
        private static readonly Regex StorageDriveKeyRegex = new(@"/storage/(\d+)/", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Falls back in order: the regex drive number, then the trimmed hardware name, then the
        /// raw identifier, which may be empty and then groups all such sensors together.
        /// </summary>
        private static string GetStorageDriveKey(SensorViewModel sensor)
        {
            string identifier = sensor.Identifier ?? string.Empty;
            var match = StorageDriveKeyRegex.Match(identifier);
            if (match.Success)
                return "storage:" + match.Groups[1].Value;

            if (!string.IsNullOrWhiteSpace(sensor.HardwareName))
                return sensor.HardwareName.Trim();

            return identifier;
        }

        private static bool IsPreferredStorageReading(
            SensorViewModel candidate,
            double candidateWear,
            SensorViewModel current,
            double currentWear)
        {
            int candidateRank = GetStorageSensorRank(candidate);
            int currentRank = GetStorageSensorRank(current);

            if (candidateRank != currentRank)
                return candidateRank > currentRank;

            // Among the same kind, prefer the higher wear signal (more conservative health view).
            return candidateWear > currentWear;
        }

        /// <summary>
        /// The checks run from highest rank down, so a name containing "percentage used" gets 3
        /// even if it also mentions life. "Wear" counts as rank 2 only when "life" is absent, so a
        /// name with both "wear" and "life left" drops to 1. A null Info gives an empty name and
        /// rank 0.
        /// </summary>
        private static int GetStorageSensorRank(SensorViewModel sensor)
        {
            string name = sensor.Info?.Name ?? string.Empty;
            if (name.IndexOf("percentage used", StringComparison.OrdinalIgnoreCase) >= 0)
                return 3;
            if (name.IndexOf("wear", StringComparison.OrdinalIgnoreCase) >= 0 &&
                name.IndexOf("life", StringComparison.OrdinalIgnoreCase) < 0)
                return 2;
            if (name.IndexOf("life left", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("remaining life", StringComparison.OrdinalIgnoreCase) >= 0)
                return 1;
            return 0;
        }

        private static HardwareHealthItem BuildStorageItem(string? deviceName, double wearPercent, SensorSeverity severity)
        {
            // A blank or null device name becomes the localized default, and any other name is
            // trimmed. The same safeName is used for both the headline and DeviceName.
            string safeName = string.IsNullOrWhiteSpace(deviceName)
                ? Loc.Get("Health.Storage.DefaultName")
                : deviceName.Trim();

            // A severity already set by the sensor wins over the percentage, so an item can read
            // Critical even at low wear if the sensor says so.
            SensorSeverity effectiveSeverity = severity != SensorSeverity.Unknown
                ? severity
                : HardwareSensorHealthHelper.EvaluateStorageWear(wearPercent);

            string headline;
            string detail;
            string statusLabel;

            // Only Critical and Warning get their own texts. Every other severity value takes the
            // Ok texts and the Ok status label.
            if (effectiveSeverity == SensorSeverity.Critical)
            {
                statusLabel = Loc.Get("Health.Status.Action");
                headline = Loc.Format("Health.Storage.Headline.Critical", safeName);
                detail = Loc.Format("Health.Storage.Detail.Critical", FormatPercent(wearPercent));
            }
            else if (effectiveSeverity == SensorSeverity.Warning)
            {
                statusLabel = Loc.Get("Health.Status.Watch");
                headline = Loc.Format("Health.Storage.Headline.Warning", safeName);
                detail = Loc.Format("Health.Storage.Detail.Warning", FormatPercent(wearPercent));
            }
            else
            {
                statusLabel = Loc.Get("Health.Status.Ok");
                headline = Loc.Format("Health.Storage.Headline.Ok", safeName);
                detail = Loc.Format("Health.Storage.Detail.Ok", FormatPercent(wearPercent));
            }

            return new HardwareHealthItem
            {
                Category = HardwareSensorHealthHelper.HealthCategory.StorageWear,
                DeviceName = safeName,
                Severity = effectiveSeverity,
                Headline = headline,
                Detail = detail,
                StatusLabel = statusLabel,
                MetricValue = wearPercent
            };
        }

        /// <summary>
        /// Mirrors BuildStorageItem with battery keys and EvaluateBatteryCharge. MetricValue holds
        /// the charge percent as given, unrounded.
        /// </summary>
        private static HardwareHealthItem BuildBatteryItem(string? deviceName, double chargePercent, SensorSeverity severity)
        {
            string safeName = string.IsNullOrWhiteSpace(deviceName)
                ? Loc.Get("Health.Battery.DefaultName")
                : deviceName.Trim();

            SensorSeverity effectiveSeverity = severity != SensorSeverity.Unknown
                ? severity
                : HardwareSensorHealthHelper.EvaluateBatteryCharge(chargePercent);

            string headline;
            string detail;
            string statusLabel;

            if (effectiveSeverity == SensorSeverity.Critical)
            {
                statusLabel = Loc.Get("Health.Status.Action");
                headline = Loc.Format("Health.Battery.Headline.Critical", safeName);
                detail = Loc.Format("Health.Battery.Detail.Critical", FormatPercent(chargePercent));
            }
            else if (effectiveSeverity == SensorSeverity.Warning)
            {
                statusLabel = Loc.Get("Health.Status.Watch");
                headline = Loc.Format("Health.Battery.Headline.Warning", safeName);
                detail = Loc.Format("Health.Battery.Detail.Warning", FormatPercent(chargePercent));
            }
            else
            {
                statusLabel = Loc.Get("Health.Status.Ok");
                headline = Loc.Format("Health.Battery.Headline.Ok", safeName);
                detail = Loc.Format("Health.Battery.Detail.Ok", FormatPercent(chargePercent));
            }

            return new HardwareHealthItem
            {
                Category = HardwareSensorHealthHelper.HealthCategory.BatteryCharge,
                DeviceName = safeName,
                Severity = effectiveSeverity,
                Headline = headline,
                Detail = detail,
                StatusLabel = statusLabel,
                MetricValue = chargePercent
            };
        }

        /// <summary>
        /// Rounds to a whole number with no decimals, using the invariant culture so the digits do
        /// not depend on the user's locale. Example: 7.6 becomes "8" and 12.3 becomes "12".
        /// </summary>
        private static string FormatPercent(double value)
        {
            return value.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Central collector for battery and SSD dashboards.
    /// </summary>
    public static class HardwareHealthService
    {
        /// <summary>
        /// Guards both cache fields so that a reader never sees a new map with an old timestamp.
        /// </summary>
        private static readonly object WearCacheGate = new();
        /// <summary>
        /// MinValue makes any age check fail, so the cache counts as expired until the first build.
        /// </summary>
        private static DateTime _wearByDriveCacheUtc = DateTime.MinValue;
        private static readonly TimeSpan WearCacheTtl = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Null until the first build and again after InvalidateWearCache.
        /// </summary>
        private static IReadOnlyDictionary<int, HardwareHealthItem>? _wearByDriveCache;

        public static IReadOnlyList<HardwareHealthItem> Collect(IEnumerable<SensorViewModel>? sensors)
        {
            var items = new List<HardwareHealthItem>();
            foreach (var wearItem in QueryStorageWearByPhysicalDrive(sensors).Values)
                items.Add(wearItem);

            items.AddRange(HardwareHealthAnalyzer.AnalyzeBattery(sensors));

            // Orders by the Severity enum's underlying value, highest first, then by device name
            // case-insensitively, so items of equal severity list alphabetically.
            return items
                .OrderByDescending(i => i.Severity)
                .ThenBy(i => i.DeviceName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static IReadOnlyDictionary<int, HardwareHealthItem> QueryStorageWearByPhysicalDrive(
            IEnumerable<SensorViewModel>? sensors)
        {
            return QueryStorageWearByPhysicalDrive(sensors, forceRefresh: false);
        }

        public static IReadOnlyDictionary<int, HardwareHealthItem> QueryStorageWearByPhysicalDrive(
            IEnumerable<SensorViewModel>? sensors,
            bool forceRefresh)
        {
            // The cached map is fetched, and built if stale, even when sensors is null, in which
            // case it is returned as is.
            IReadOnlyDictionary<int, HardwareHealthItem> cached = GetOrBuildWearByPhysicalDrive(forceRefresh);

            if (sensors == null)
                return cached;

            // Copies into a new dictionary so that sensor additions never change the shared cached
            // map seen by other callers.
            var merged = new Dictionary<int, HardwareHealthItem>(cached.Count);
            foreach (var kvp in cached)
                merged[kvp.Key] = kvp.Value;

            foreach (var sensor in sensors.Where(s => s != null && s.IsMonitoringEnabled))
            {
                // A sensor is used only when it has a reading, yields a wear percent, resolves to
                // a drive index, and that index is not yet filled. Cached sources therefore always
                // beat sensors, and among sensors the first one for an index wins.
                if (!sensor.HasReading
                    || !HardwareSensorHealthHelper.TryGetStorageWearPercent(sensor.Info, sensor.Value, out double wear)
                    || !TryGetPhysicalDriveIndexFromSensor(sensor, out int driveIndex)
                    || merged.ContainsKey(driveIndex))
                {
                    continue;
                }

                merged[driveIndex] = HardwareHealthAnalyzer.CreateStorageWearItem(
                    sensor.HardwareName,
                    wear,
                    sensor.Severity);
            }

            return merged;
        }

        /// <summary>
        /// Clears both fields under the lock, so the next query rebuilds from all sources instead
        /// of waiting out the 30-second window.
        /// </summary>
        internal static void InvalidateWearCache()
        {
            lock (WearCacheGate)
            {
                _wearByDriveCache = null;
                _wearByDriveCacheUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// The freshness check holds the lock, but the probes run outside it. Callers that find the
        /// cache stale at the same time each build a map, and the last one to finish is stored.
        /// </summary>
        private static IReadOnlyDictionary<int, HardwareHealthItem> GetOrBuildWearByPhysicalDrive(bool forceRefresh)
        {
            lock (WearCacheGate)
            {
                if (!forceRefresh
                    && _wearByDriveCache != null
                    && DateTime.UtcNow - _wearByDriveCacheUtc < WearCacheTtl)
                {
                    return _wearByDriveCache;
                }
            }

            var map = new Dictionary<int, HardwareHealthItem>();

            // Engine entries go in first, so they take precedence over the direct probe and WMI
            // for any drive index.
            MergeStorageWearEntries(map, EngineDeviceHealthInterop.QueryStorageHealth());

            // The direct probe runs only for an elevated process; otherwise WMI is the only source
            // after the engine.
            if (ProcessElevationHelper.IsElevated())
            {
                // The Where is deferred and is checked against map when enumerated. Any() and the
                // probe call each enumerate it, and map does not change between the two.
                IEnumerable<int> directProbeIndexes = StoragePhysicalDiskCatalog.GetDriveIndexes()
                    .Where(index => !map.ContainsKey(index));

                // Index 0 through 7 are probed only when the catalog offers no new index and
                // nothing has been found yet. If the engine already filled some drives and the
                // catalog adds none, the probe receives an empty sequence.
                bool catalogEmpty = !directProbeIndexes.Any() && map.Count == 0;
                if (catalogEmpty)
                    directProbeIndexes = Enumerable.Range(0, 8);

                // Without the kernel32 disk calls (not Windows) the direct probe adds nothing.
                try
                {
                    // Only missing-DLL and missing-entry-point failures are swallowed; any other
                    // exception from the probe propagates out of the query.
                    MergeStorageWearEntries(map, StorageWearDirectQueryHelper.Query(directProbeIndexes));
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
                {
                }
            }

            // Fallback: WMI wear fields for drives not yet covered.
            MergeStorageWearEntries(map, StorageWearWmiHelper.Query());

            // Storing the map and its timestamp together restarts the 30-second window, and the
            // caller receives the same instance that later callers will share.
            lock (WearCacheGate)
            {
                _wearByDriveCache = map;
                _wearByDriveCacheUtc = DateTime.UtcNow;
                return _wearByDriveCache;
            }
        }

        /// <summary>
        /// Tries to parse the index from the sensor identifier first, and falls back to matching
        /// the hardware name against the physical disk catalog.
        /// </summary>
        private static bool TryGetPhysicalDriveIndexFromSensor(SensorViewModel sensor, out int driveIndex)
        {
            driveIndex = -1;
            if (sensor == null)
                return false;

            if (StorageDriveHealthHelper.TryGetPhysicalDriveIndexFromSensorIdentifier(sensor.Identifier, out driveIndex))
                return true;

            if (StoragePhysicalDiskCatalog.TryResolveSensorPhysicalDriveIndex(sensor.HardwareName, out driveIndex))
                return true;

            return false;
        }

        /// <summary>
        /// The three overloads differ only in entry type. Each skips null entries and indexes
        /// already present, so earlier sources keep their drives, and it passes no severity so the
        /// wear percent decides it.
        /// </summary>
        private static void MergeStorageWearEntries(
            IDictionary<int, HardwareHealthItem> map,
            IEnumerable<EngineDeviceHealthInterop.EngineStorageHealthEntry>? entries)
        {
            if (entries == null)
                return;

            foreach (EngineDeviceHealthInterop.EngineStorageHealthEntry entry in entries)
            {
                if (entry == null || map.ContainsKey(entry.DriveIndex))
                    continue;

                map[entry.DriveIndex] = HardwareHealthAnalyzer.CreateStorageWearItem(
                    entry.DeviceName,
                    entry.WearPercent);
            }
        }

        private static void MergeStorageWearEntries(
            IDictionary<int, HardwareHealthItem> map,
            IEnumerable<StorageWearDirectQueryHelper.WearEntry>? entries)
        {
            if (entries == null)
                return;

            foreach (StorageWearDirectQueryHelper.WearEntry entry in entries)
            {
                if (entry == null || map.ContainsKey(entry.DriveIndex))
                    continue;

                map[entry.DriveIndex] = HardwareHealthAnalyzer.CreateStorageWearItem(
                    entry.DeviceName,
                    entry.WearPercent);
            }
        }

        private static void MergeStorageWearEntries(
            IDictionary<int, HardwareHealthItem> map,
            IEnumerable<StorageWearWmiHelper.WearEntry>? entries)
        {
            if (entries == null)
                return;

            foreach (StorageWearWmiHelper.WearEntry entry in entries)
            {
                if (entry == null || map.ContainsKey(entry.DriveIndex))
                    continue;

                map[entry.DriveIndex] = HardwareHealthAnalyzer.CreateStorageWearItem(
                    entry.DeviceName,
                    entry.WearPercent);
            }
        }
    }
}

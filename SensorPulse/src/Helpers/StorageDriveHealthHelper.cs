/*
 * Attaches SMART wear health to storage drive rows. Each call queries wear items keyed by physical
 * drive index, then builds a second lookup keyed by normalized device name from those items plus
 * items analyzed directly from the sensors. Each row is cleared first. It is then matched by the
 * disk index behind its drive letter, with the physical disk's friendly name and then the row's
 * label as fallbacks. TryEnrichDrive can invalidate the mapper and catalog caches first so one row
 * sees a fresh disk mapping. The file also parses a physical drive index out of sensor
 * identifiers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using SensorPulse.Models;
using SensorPulse.ViewModels;

namespace SensorPulse.Helpers
{
    /// <summary>Enriches the Storage Health table with predictive-warning Wear% cells (Load Info layout unchanged).</summary>
    internal static class StorageDriveHealthHelper
    {
        /// <summary>
        /// Captures the digit run between "/storage/" and the next slash, so an identifier
        /// containing "/storage/2/" yields "2"; IgnoreCase also accepts "/Storage/2/".
        /// </summary>
        private static readonly Regex StorageDriveKeyRegex = new Regex(
            @"/storage/(\d+)/",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static void Enrich(
            IReadOnlyList<StorageDriveRow> rows,
            IEnumerable<SensorViewModel> sensors)
        {
            // Keeps any cached disk mapping and wear data by passing forceRefresh as false.
            Enrich(rows, sensors, forceRefresh: false);
        }

        public static void Enrich(
            IReadOnlyList<StorageDriveRow> rows,
            IEnumerable<SensorViewModel> sensors,
            bool forceRefresh)
        {
            // A null or empty row list returns before the wear query runs, so no WMI or sensor
            // work is done.
            if (rows == null || rows.Count == 0)
                return;

            // Both lookups are built once per call and shared by every row in the loop.
            var wearByPhysicalDrive = QueryStorageWearByPhysicalDrive(sensors, forceRefresh);
            var wearByDeviceName = BuildWearByDeviceName(wearByPhysicalDrive, sensors);

            foreach (var row in rows)
                ApplyWearHealthToRow(row, wearByPhysicalDrive, wearByDeviceName);
        }

        /// <summary>Enrich one drive — optionally refreshes the disk mapping and returns whether sensor health matched.</summary>
        public static bool TryEnrichDrive(
            StorageDriveRow row,
            IEnumerable<SensorViewModel> sensors,
            bool refreshMapping)
        {
            if (row == null)
                return false;

            // Invalidating both caches makes the next index and name lookups re-resolve instead of
            // reusing cached mappings; refreshMapping is also passed on as forceRefresh for the
            // wear query.
            if (refreshMapping)
            {
                DriveLetterDiskIndexMapper.InvalidateCache();
                StoragePhysicalDiskCatalog.InvalidateCache();
            }

            var wearByPhysicalDrive = QueryStorageWearByPhysicalDrive(sensors, refreshMapping);
            var wearByDeviceName = BuildWearByDeviceName(wearByPhysicalDrive, sensors);
            return ApplyWearHealthToRow(row, wearByPhysicalDrive, wearByDeviceName);
        }

        /// <summary>
        /// Builds Wear% lookup: sensor SMART wear by physical drive index (0,1,2…).
        /// </summary>
        internal static IReadOnlyDictionary<int, HardwareHealthItem> QueryStorageWearByPhysicalDrive(
            IEnumerable<SensorViewModel> sensors)
        {
            return QueryStorageWearByPhysicalDrive(sensors, forceRefresh: false);
        }

        internal static IReadOnlyDictionary<int, HardwareHealthItem> QueryStorageWearByPhysicalDrive(
            IEnumerable<SensorViewModel> sensors,
            bool forceRefresh)
        {
            return HardwareHealthService.QueryStorageWearByPhysicalDrive(sensors, forceRefresh);
        }

        private static IReadOnlyDictionary<string, HardwareHealthItem> BuildWearByDeviceName(
            IReadOnlyDictionary<int, HardwareHealthItem> wearByPhysicalDrive,
            IEnumerable<SensorViewModel> sensors)
        {
            var map = new Dictionary<string, HardwareHealthItem>(StringComparer.OrdinalIgnoreCase);

            // Index-keyed items are registered before sensor-analyzed ones, and
            // RegisterWearByDeviceName keeps the first item per key, so on a name collision the
            // index-keyed item wins.
            if (wearByPhysicalDrive != null)
            {
                foreach (var item in wearByPhysicalDrive.Values)
                    RegisterWearByDeviceName(map, item);
            }

            foreach (var item in HardwareHealthAnalyzer.AnalyzeStorageFromSensors(sensors))
                RegisterWearByDeviceName(map, item);

            return map;
        }

        private static void RegisterWearByDeviceName(
            IDictionary<string, HardwareHealthItem> map,
            HardwareHealthItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.DeviceName))
                return;

            // NormalizeName trims, upper-cases and collapses repeated spaces, so " Samsung  SSD "
            // and "SAMSUNG SSD" share the key "SAMSUNG SSD".
            var key = StoragePhysicalDiskCatalog.NormalizeName(item.DeviceName);
            if (!map.ContainsKey(key))
                map[key] = item;
        }

        private static bool ApplyWearHealthToRow(
            StorageDriveRow row,
            IReadOnlyDictionary<int, HardwareHealthItem> wearByPhysicalDrive,
            IReadOnlyDictionary<string, HardwareHealthItem> wearByDeviceName)
        {
            if (row == null)
                return false;

            // Clearing first means a row that no longer matches loses any wear values from an
            // earlier enrichment instead of keeping stale ones.
            ClearWearHealth(row);

            int diskIndex;
            // A match by disk index takes priority; name matching runs only when the drive letter
            // has no index or that index has no wear item.
            if (DriveLetterDiskIndexMapper.TryGetDiskIndex(row.Name, out diskIndex) &&
                wearByPhysicalDrive != null &&
                wearByPhysicalDrive.TryGetValue(diskIndex, out var byIndex))
            {
                ApplyWearHealth(row, byIndex);
                return true;
            }

            if (TryApplyWearByDeviceName(row, wearByDeviceName))
                return true;

            return false;
        }

        private static bool TryApplyWearByDeviceName(
            StorageDriveRow row,
            IReadOnlyDictionary<string, HardwareHealthItem> wearByDeviceName)
        {
            if (wearByDeviceName == null || wearByDeviceName.Count == 0)
                return false;

            // Looks up the friendly name of the physical disk behind the row's drive letter; the
            // disk index output is discarded because the index path already failed.
            if (DriveLetterDiskIndexMapper.TryGetPhysicalDiskFriendlyName(
                    row.Name,
                    out _,
                    out var friendlyName) &&
                TryFindWearByDeviceName(wearByDeviceName, friendlyName, out var byFriendlyName))
            {
                ApplyWearHealth(row, byFriendlyName);
                return true;
            }

            // A blank label, or a label that is just "—", is not used for name matching.
            if (!string.IsNullOrWhiteSpace(row.Label) &&
                !string.Equals(row.Label, "—", StringComparison.Ordinal) &&
                TryFindWearByDeviceName(wearByDeviceName, row.Label, out var byLabel))
            {
                ApplyWearHealth(row, byLabel);
                return true;
            }

            return false;
        }

        private static bool TryFindWearByDeviceName(
            IReadOnlyDictionary<string, HardwareHealthItem> wearByDeviceName,
            string deviceName,
            out HardwareHealthItem item)
        {
            item = null;
            if (wearByDeviceName == null || string.IsNullOrWhiteSpace(deviceName))
                return false;

            // An exact match on the normalized key is tried first because it is a single
            // dictionary lookup.
            var key = StoragePhysicalDiskCatalog.NormalizeName(deviceName);
            if (wearByDeviceName.TryGetValue(key, out item))
                return true;

            // Otherwise each entry is checked with NamesMatch, which accepts containment in either
            // direction, so when several names overlap, whichever entry the enumeration reaches
            // first is applied.
            foreach (var entry in wearByDeviceName)
            {
                if (StoragePhysicalDiskCatalog.NamesMatch(entry.Key, key))
                {
                    item = entry.Value;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resets every wear field to the "no data" state: not loading, not available, Unknown
        /// severity and null texts and percent.
        /// </summary>
        private static void ClearWearHealth(StorageDriveRow row)
        {
            row.WearHealthLoading = false;
            row.WearHealthAvailable = false;
            row.WearSeverity = SensorSeverity.Unknown;
            row.WearHealthHeadline = null;
            row.WearHealthDetail = null;
            row.WearHealthToolTip = null;
            row.WearPercentNumeric = null;
        }

        private static void ApplyWearHealth(StorageDriveRow row, HardwareHealthItem item)
        {
            if (item == null)
                return;

            row.WearHealthLoading = false;
            row.WearHealthAvailable = true;
            row.WearSeverity = item.Severity;
            row.WearHealthHeadline = item.Headline;
            row.WearHealthDetail = item.Detail;
            // The tooltip is headline and detail on two lines, or the detail alone when the
            // headline is blank.
            row.WearHealthToolTip = string.IsNullOrWhiteSpace(item.Headline)
                ? item.Detail
                : item.Headline + Environment.NewLine + item.Detail;

            // Only values from 0 to 100 become a percentage. A MetricValue of -1 leaves
            // WearPercentNumeric null, as set by the earlier clear.
            if (item.MetricValue >= 0.0 && item.MetricValue <= 100.0)
                row.WearPercentNumeric = item.MetricValue;
        }

        /// <summary>
        /// For an identifier containing "/storage/3/" this returns true with 3. A blank identifier,
        /// no match, or a digit run too large for int returns false, and the index is left at -1 or
        /// at TryParse's 0.
        /// </summary>
        internal static bool TryGetPhysicalDriveIndexFromSensorIdentifier(
            string identifier,
            out int physicalDriveIndex)
        {
            physicalDriveIndex = -1;
            if (string.IsNullOrWhiteSpace(identifier))
                return false;

            var match = StorageDriveKeyRegex.Match(identifier);
            if (!match.Success)
                return false;

            if (!int.TryParse(
                    match.Groups[1].Value,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out physicalDriveIndex))
            {
                return false;
            }

            return physicalDriveIndex >= 0;
        }
    }
}

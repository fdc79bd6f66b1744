/*
 * Keeps a catalog of physical disks keyed by drive index and caches it for 45 seconds. It is built
 * from WMI: MSFT_PhysicalDisk friendly names first, then Win32_DiskDrive models merged into the
 * same entries. Callers can resolve a hardware name to a drive index by loose name matching, look
 * up a friendly name for an index, or list the known indexes. NormalizeName and NamesMatch are the
 * comparison rules the wear helper also uses. InvalidateCache forces the next lookup to rebuild
 * the catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Resolves physical drive indexes from storage device/package names when DriveLetter mapping fails.
    /// </summary>
    internal static class StoragePhysicalDiskCatalog
    {
        /// <summary>
        /// Holds one physical disk; FriendlyName comes from the storage namespace, or the raw
        /// DeviceId, or the model as a last resort.
        /// </summary>
        internal sealed class PhysicalDiskEntry
        {
            public int DriveIndex { get; set; }
            public string FriendlyName { get; set; }
            public string Model { get; set; }
        }

        /// <summary>
        /// Gate covers both the cache check and the rebuild, so concurrent callers wait for one WMI
        /// build instead of running their own.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(45);

        private static IReadOnlyList<PhysicalDiskEntry> _cachedEntries;
        private static DateTime _cachedUtc;

        public static bool TryResolveSensorPhysicalDriveIndex(string hardwareName, out int driveIndex)
        {
            return TryResolveByHardwareName(hardwareName, out driveIndex);
        }

        public static bool TryResolveByHardwareName(string hardwareName, out int driveIndex)
        {
            driveIndex = -1;
            if (string.IsNullOrWhiteSpace(hardwareName))
                return false;

            var normalized = NormalizeName(hardwareName);
            // Returns the first entry whose friendly name or model overlaps the input. Entries
            // come from dictionary values, so their order is not fixed when several disks share a
            // name fragment.
            foreach (var entry in GetEntries())
            {
                if (NamesMatch(normalized, entry.FriendlyName) || NamesMatch(normalized, entry.Model))
                {
                    driveIndex = entry.DriveIndex;
                    return true;
                }
            }

            return false;
        }

        public static bool TryGetFriendlyName(int driveIndex, out string friendlyName)
        {
            friendlyName = null;
            foreach (var entry in GetEntries())
            {
                if (entry.DriveIndex != driveIndex)
                    continue;

                // Prefers the friendly name and falls back to the model. An index that is found
                // but has no usable name returns false without trying the WMI helper.
                friendlyName = string.IsNullOrWhiteSpace(entry.FriendlyName)
                    ? entry.Model
                    : entry.FriendlyName;
                return !string.IsNullOrWhiteSpace(friendlyName);
            }

            // Only indexes missing from the catalog are passed to StorageWearWmiHelper.
            return StorageWearWmiHelper.TryGetFriendlyName(driveIndex, out friendlyName);
        }

        public static IReadOnlyList<int> GetDriveIndexes()
        {
            var indexes = new List<int>();
            foreach (var entry in GetEntries())
            {
                if (entry.DriveIndex >= 0)
                    indexes.Add(entry.DriveIndex);
            }

            return indexes;
        }

        private static IReadOnlyList<PhysicalDiskEntry> GetEntries()
        {
            lock (Gate)
            {
                // A cached list is reused only while it is younger than CacheTtl. After that, or
                // after InvalidateCache, it is rebuilt.
                if (_cachedEntries != null &&
                    DateTime.UtcNow - _cachedUtc < CacheTtl)
                {
                    return _cachedEntries;
                }

                _cachedEntries = BuildEntries();
                _cachedUtc = DateTime.UtcNow;
                return _cachedEntries;
            }
        }

        internal static void InvalidateCache()
        {
            lock (Gate)
            {
                // Only the list is nulled; the null check in GetEntries alone forces a rebuild, so
                // _cachedUtc can stay as it is.
                _cachedEntries = null;
            }
        }

        private static List<PhysicalDiskEntry> BuildEntries()
        {
            var byIndex = new Dictionary<int, PhysicalDiskEntry>();

            // Each WMI source has its own try, so if one query fails the entries from the other
            // are still kept.
            try
            {
                foreach (var row in WmiQueryCache.Query(
                    @"root\Microsoft\Windows\Storage",
                    "SELECT DeviceId, FriendlyName FROM MSFT_PhysicalDisk"))
                {
                    var deviceId = row.GetString("DeviceId");
                    int index;
                    if (!DriveLetterDiskIndexMapper.TryParsePhysicalDriveIndex(deviceId, out index))
                        continue;

                    // When FriendlyName is missing, the raw DeviceId is stored as the name.
                    byIndex[index] = new PhysicalDiskEntry
                    {
                        DriveIndex = index,
                        FriendlyName = row.GetString("FriendlyName") ?? deviceId
                    };
                }
            }
            catch
            {
                // Storage namespace unavailable — fall back to Win32_DiskDrive only.
            }

            try
            {
                foreach (var row in WmiQueryCache.Query(
                    "SELECT Index, Model, Caption FROM Win32_DiskDrive"))
                {
                    var index = row.GetInt32("Index", -1);
                    if (index < 0)
                        continue;

                    PhysicalDiskEntry entry;
                    if (!byIndex.TryGetValue(index, out entry))
                    {
                        entry = new PhysicalDiskEntry { DriveIndex = index };
                        byIndex[index] = entry;
                    }

                    // The model overwrites any earlier model. FriendlyName is filled from it only
                    // when the storage namespace gave none, so "Model" stands in for a missing
                    // friendly name.
                    entry.Model = row.GetString("Model") ?? row.GetString("Caption");
                    if (string.IsNullOrWhiteSpace(entry.FriendlyName))
                        entry.FriendlyName = entry.Model;
                }
            }
            catch
            {
                // Ignore.
            }

            // If both queries fail this is an empty list, and it is cached for the full TTL like
            // any other result.
            return new List<PhysicalDiskEntry>(byIndex.Values);
        }

        internal static bool NamesMatch(string left, string right)
        {
            left = NormalizeName(left);
            right = NormalizeName(right);
            // Empty names never match; without this an empty string would match everything,
            // because IndexOf of "" returns 0.
            if (left.Length == 0 || right.Length == 0)
                return false;

            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
                return true;

            // Containment in either direction counts, so "SAMSUNG SSD 980" matches "SAMSUNG SSD
            // 980 1TB".
            return left.IndexOf(right, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   right.IndexOf(left, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static string NormalizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var normalized = value.Trim().ToUpperInvariant();
            // This loops because one Replace pass is not enough: three spaces become " " plus the
            // leftover " ", which is still a double space.
            while (normalized.IndexOf("  ", StringComparison.Ordinal) >= 0)
                normalized = normalized.Replace("  ", " ");

            return normalized;
        }
    }
}

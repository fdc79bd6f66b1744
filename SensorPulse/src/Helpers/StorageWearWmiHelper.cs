/*
 * Reads per-disk wear percentages and friendly names from the Windows Storage WMI namespace. Query
 * joins MSFT_PhysicalDisk names to MSFT_StorageReliabilityCounter wear values by DeviceId. It keys
 * the results by the drive index parsed from that id. TryGetFriendlyName looks up one name by
 * index. Both fall back to a PhysicalDriveN label when no name is found and catch query
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SensorPulse.Helpers
{
    internal static class StorageWearWmiHelper
    {
        internal const string StorageNamespace = @"root\Microsoft\Windows\Storage";
        private const string StorageNamespaceLegacy = @"root\Microsoft\Windows\Storage";

        /// <summary>
        /// One disk's result: index, display name and wear from 0 to 100.
        /// </summary>
        internal sealed class WearEntry
        {
            public int DriveIndex { get; set; }
            public string DeviceName { get; set; }
            public double WearPercent { get; set; }
        }

        public static IReadOnlyList<WearEntry> Query()
        {
            // Keyed by drive index, so a later counter row for the same index replaces an earlier
            // one.
            var byDrive = new Dictionary<int, WearEntry>();

            try
            {
                var friendlyNamesByDevice = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in WmiQueryCache.Query(
                    StorageNamespace,
                    "SELECT DeviceId, FriendlyName FROM MSFT_PhysicalDisk"))
                {
                    string deviceId = row.GetString("DeviceId");
                    if (string.IsNullOrWhiteSpace(deviceId))
                        continue;

                    // A disk without a FriendlyName keeps its DeviceId as its name.
                    friendlyNamesByDevice[deviceId] = row.GetString("FriendlyName") ?? deviceId;
                }

                foreach (var row in WmiQueryCache.Query(
                    StorageNamespace,
                    "SELECT DeviceId, Wear FROM MSFT_StorageReliabilityCounter"))
                {
                    string deviceId = row.GetString("DeviceId");
                    if (string.IsNullOrWhiteSpace(deviceId))
                        continue;

                    if (!DriveLetterDiskIndexMapper.TryParsePhysicalDriveIndex(deviceId, out int driveIndex))
                        continue;

                    // A missing Wear value reads as -1 and, like anything above 100, drops the
                    // row.
                    int wear = row.GetInt32("Wear", -1);
                    if (wear < 0 || wear > 100)
                        continue;

                    // A counter with no matching disk row or a blank name gets a label such as
                    // PhysicalDrive1.
                    friendlyNamesByDevice.TryGetValue(deviceId, out string friendlyName);
                    if (string.IsNullOrWhiteSpace(friendlyName))
                        friendlyName = "PhysicalDrive" + driveIndex.ToString(CultureInfo.InvariantCulture);

                    byDrive[driveIndex] = new WearEntry
                    {
                        DriveIndex = driveIndex,
                        DeviceName = friendlyName.Trim(),
                        WearPercent = wear
                    };
                }
            }
            catch
            {
            }

            // An exception part-way keeps the entries already added; an empty list means no usable
            // counters.
            return new List<WearEntry>(byDrive.Values);
        }

        /// <summary>
        /// Returns false only for a negative index. Otherwise it returns true, with PhysicalDrive
        /// plus the index when no matching disk has a non-blank name or the query fails.
        /// </summary>
        internal static bool TryGetFriendlyName(int driveIndex, out string friendlyName)
        {
            friendlyName = null;
            if (driveIndex < 0)
                return false;

            try
            {
                foreach (var row in WmiQueryCache.Query(
                    StorageNamespace,
                    "SELECT DeviceId, FriendlyName FROM MSFT_PhysicalDisk"))
                {
                    // Rows whose DeviceId does not parse as an index are skipped, and a matching
                    // row with a blank name lets the scan go on to later rows.
                    if (!DriveLetterDiskIndexMapper.TryParsePhysicalDriveIndex(row.GetString("DeviceId"), out int index))
                        continue;
                    if (index != driveIndex)
                        continue;

                    friendlyName = row.GetString("FriendlyName");
                    if (!string.IsNullOrWhiteSpace(friendlyName))
                        return true;
                }
            }
            catch
            {
            }

            friendlyName = "PhysicalDrive" + driveIndex.ToString(CultureInfo.InvariantCulture);
            return true;
        }
    }
}

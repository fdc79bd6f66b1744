/*
 * Lists the fixed drives that are ready, one row each, with display strings and a numeric used
 * share taken from DriveInfo. A drive that fails while being read is skipped rather than ending
 * the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services
{
    /// <summary>Fill level of the fixed drives that are ready.</summary>
    public static class StorageMonitorService
    {
        public static IReadOnlyList<StorageDriveRow> Collect()
        {
            var rows = new List<StorageDriveRow>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // Removable, network, optical and not-ready drives are skipped.
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                        continue;

                    var total = drive.TotalSize;
                    var free = drive.TotalFreeSpace;
                    // 500 GB total with 125 GB free gives 75; a zero total gives null, which shows
                    // as "—".
                    double? usedPercent = total > 0 ? (total - free) * 100d / total : (double?)null;
                    rows.Add(new StorageDriveRow
                    {
                        Name = drive.Name,
                        Label = drive.VolumeLabel,
                        TotalDisplay = DiskSizeFormatter.Format(total),
                        FreeDisplay = DiskSizeFormatter.Format(free),
                        UsedPercentDisplay = usedPercent.HasValue ? usedPercent.Value.ToString("0.#", CultureInfo.CurrentCulture) + " %" : "—",
                        UsedPercentNumeric = usedPercent,
                        DriveType = drive.DriveType.ToString(),
                        FileSystem = drive.DriveFormat
                    });
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A drive that goes away or denies access while being read is left out.
                }
            }

            return rows;
        }
    }
}

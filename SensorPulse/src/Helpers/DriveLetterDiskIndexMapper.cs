/*
 * Resolves a drive letter such as D: to the index of the physical disk that holds it, and parses
 * physical-drive indexes out of device strings. A lookup normalizes the input to an upper-case
 * letter plus colon, then reads a letter-to-index dictionary. That dictionary is rebuilt under a
 * lock when it is older than 45 seconds or has been invalidated. A rebuild uses three sources in
 * order: a device-number IOCTL on each fixed or removable volume, the Win32_LogicalDiskToPartition
 * association, and MSFT_Partition access paths. InvalidateCache drops the dictionary and passes
 * the invalidation on to two other caches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace SensorPulse.Helpers
{
    /// <summary>Maps logical drive letters (e.g. D:) to PhysicalDrive indexes via CreateFile + IOCTL_STORAGE_GET_DEVICE_NUMBER.</summary>
    internal static class DriveLetterDiskIndexMapper
    {
        /// <summary>
        /// Read and write sharing lets the volume open alongside other handles to it, and
        /// OpenExisting means CreateFile never creates anything.
        /// </summary>
        private const uint FileShareRead = 0x1;
        private const uint FileShareWrite = 0x2;
        private const uint OpenExisting = 3;
        /// <summary>
        /// Control code sent to a volume handle; the reply fills a StorageDeviceNumber.
        /// </summary>
        private const uint IoctlStorageGetDeviceNumber = 0x2D1080;

        /// <summary>
        /// Takes the digits after PHYSICALDRIVE in any case, e.g. \\.\PhysicalDrive2 gives 2.
        /// </summary>
        private static readonly Regex PhysicalDriveIndexRegex = new Regex(@"PHYSICALDRIVE(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Takes the disk number from a partition id of the form Disk #1, Partition #0, giving 1.
        /// </summary>
        private static readonly Regex DiskNumberRegex = new Regex(@"Disk #(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Captures the quoted value of a DeviceID="..." pair inside a WMI reference.
        /// </summary>
        private static readonly Regex DeviceIdValueRegex = new Regex(@"DeviceID=""([^""]+)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Finds the first letter followed by a colon anywhere in the text, so D:\ and D: both
        /// match.
        /// </summary>
        private static readonly Regex DriveLetterRegex = new Regex(@"([A-Za-z]):", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Gate guards _cachedMap and _cachedUtc; every read and write of the map happens while it
        /// is held.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// A map older than this is rebuilt on the next lookup, so drive changes show up within 45
        /// seconds even without InvalidateCache.
        /// </summary>
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(45);
        private static IReadOnlyDictionary<string, int> _cachedMap;
        private static DateTime _cachedUtc = DateTime.MinValue;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            uint dwIoControlCode,
            IntPtr lpInBuffer,
            int nInBufferSize,
            IntPtr lpOutBuffer,
            int nOutBufferSize,
            out int lpBytesReturned,
            IntPtr lpOverlapped);

        /// <summary>
        /// Mirrors the three 32-bit fields of the IOCTL reply; sequential layout keeps that order,
        /// so PtrToStructure reads 12 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct StorageDeviceNumber
        {
            public int DeviceType;
            public int DeviceNumber;
            public int PartitionNumber;
        }

        /// <summary>
        /// diskIndex is -1 when the input has no drive-letter root. When the letter is absent from
        /// the map, TryGetValue sets it to 0 and the result is false. A stale cache makes this call
        /// run a full rebuild.
        /// </summary>
        public static bool TryGetDiskIndex(string driveRoot, out int diskIndex)
        {
            diskIndex = -1;
            string letter = NormalizeDriveLetter(driveRoot);
            if (string.IsNullOrEmpty(letter))
                return false;

            var map = GetMap();
            return map.TryGetValue(letter, out diskIndex);
        }

        /// <summary>
        /// Reduces a path to its upper-case drive letter plus colon, e.g. d:\data\x.txt gives D:.
        /// UNC roots start with a backslash and relative paths have an empty root, so both give
        /// null. The catch also turns exceptions from GetPathRoot into null.
        /// </summary>
        private static string NormalizeDriveLetter(string driveRoot)
        {
            if (string.IsNullOrWhiteSpace(driveRoot))
                return null;

            try
            {
                string root = Path.GetPathRoot(driveRoot);
                if (string.IsNullOrWhiteSpace(root) || root.Length < 2)
                    return null;

                char ch = char.ToUpperInvariant(root[0]);
                if (ch < 'A' || ch > 'Z')
                    return null;

                return ch.ToString(CultureInfo.InvariantCulture) + ":";
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The rebuild runs inside the lock, so concurrent callers wait for one build rather than
        /// each running the IOCTL and WMI queries.
        /// </summary>
        private static IReadOnlyDictionary<string, int> GetMap()
        {
            lock (Gate)
            {
                // A null map, as left by InvalidateCache, forces a rebuild even when the timestamp
                // is recent.
                if (_cachedMap != null && DateTime.UtcNow - _cachedUtc < CacheTtl)
                    return _cachedMap;

                _cachedMap = BuildMap();
                _cachedUtc = DateTime.UtcNow;
                return _cachedMap;
            }
        }

        /// <summary>
        /// Clears this map under the lock, so the next lookup here rebuilds it, then calls the
        /// other two invalidations outside the lock.
        /// </summary>
        internal static void InvalidateCache()
        {
            lock (Gate)
            {
                _cachedMap = null;
            }

            StoragePhysicalDiskCatalog.InvalidateCache();
            HardwareHealthService.InvalidateWearCache();
        }

        /// <summary>Resolve the physical disk friendly name for a drive root via the drive-letter map.</summary>
        public static bool TryGetPhysicalDiskFriendlyName(string driveRoot, out int diskIndex, out string friendlyName)
        {
            friendlyName = null;
            diskIndex = -1;
            // When the letter resolves, diskIndex holds its index whatever the catalog lookup
            // returns.
            if (!TryGetDiskIndex(driveRoot, out diskIndex))
                return false;

            return StoragePhysicalDiskCatalog.TryGetFriendlyName(diskIndex, out friendlyName);
        }

        /// <summary>
        /// Source precedence comes from call order: IOCTL results go in first, association rows
        /// only fill letters still missing, and MSFT_Partition access paths overwrite. Example: the
        /// IOCTL puts D: on 1, the association says disk 2 and MSFT_Partition says 3, so D: ends at
        /// 3; without the last source it stays 1.
        /// </summary>
        private static Dictionary<string, int> BuildMap()
        {
            var letterToDisk = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            MergeVolumeDeviceNumbers(letterToDisk);

            foreach (var row in WmiQueryCache.Query(
                "SELECT Antecedent, Dependent FROM Win32_LogicalDiskToPartition",
                null))
            {
                // Dependent names the logical disk and Antecedent the partition; each reference is
                // reduced to its DeviceID text before parsing.
                string logicalId = NormalizeLogicalDriveLetter(ExtractDeviceIdValue(row["Dependent"]));
                string partitionId = ExtractDeviceIdValue(row["Antecedent"]);
                int diskIndex;

                if (string.IsNullOrWhiteSpace(logicalId) || string.IsNullOrWhiteSpace(partitionId))
                    continue;

                if (!TryParseDiskNumberFromPartition(partitionId, out diskIndex))
                    continue;

                if (!letterToDisk.ContainsKey(logicalId))
                    letterToDisk[logicalId] = diskIndex;
            }

            MergePartitionAccessPaths(letterToDisk);
            return letterToDisk;
        }

        /// <summary>
        /// Asks each fixed or removable volume directly for its disk number and skips every other
        /// drive type. An exception, for instance from GetDrives, ends the pass but keeps the
        /// entries already added.
        /// </summary>
        private static void MergeVolumeDeviceNumbers(Dictionary<string, int> letterToDisk)
        {
            try
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable)
                        continue;

                    string letter = NormalizeDriveLetter(drive.Name);
                    if (string.IsNullOrEmpty(letter))
                        continue;

                    if (TryGetDiskIndexViaIoctl(letter, out int diskIndex))
                        letterToDisk[letter] = diskIndex;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens \\.\X: with zero desired access, since only the device-number query is sent, and
        /// reads the DeviceNumber field. Returns false on an unusable letter, a failed open or
        /// call, a short reply or a negative number.
        /// </summary>
        private static bool TryGetDiskIndexViaIoctl(string driveLetter, out int diskIndex)
        {
            diskIndex = -1;
            if (string.IsNullOrWhiteSpace(driveLetter) || driveLetter.Length < 2)
                return false;

            char ch = char.ToUpperInvariant(driveLetter[0]);
            if (ch < 'A' || ch > 'Z')
                return false;

            string volumePath = @"\\.\" + ch + ":";
            using (var handle = CreateFile(
                volumePath,
                0,
                FileShareRead | FileShareWrite,
                IntPtr.Zero,
                OpenExisting,
                0,
                IntPtr.Zero))
            {
                // CreateFile signals failure through an invalid handle, not an exception; the
                // using block closes any handle it returns.
                if (handle == null || handle.IsInvalid)
                    return false;

                int size = Marshal.SizeOf(typeof(StorageDeviceNumber));
                // Unmanaged reply buffer; the finally frees it on every return path, including the
                // early false returns.
                IntPtr buffer = Marshal.AllocHGlobal(size);
                try
                {
                    if (!DeviceIoControl(
                        handle,
                        IoctlStorageGetDeviceNumber,
                        IntPtr.Zero,
                        0,
                        buffer,
                        size,
                        out int bytesReturned,
                        IntPtr.Zero))
                    {
                        return false;
                    }

                    // A reply shorter than the 12-byte struct would leave fields unset, so it is
                    // rejected.
                    if (bytesReturned < size)
                        return false;

                    var number = Marshal.PtrToStructure<StorageDeviceNumber>(buffer);
                    if (number.DeviceNumber < 0)
                        return false;

                    diskIndex = number.DeviceNumber;
                    return true;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        /// <summary>
        /// As the last source, its entries override earlier ones. One partition can list several
        /// access paths, and each path with a drive letter maps that letter to the partition's
        /// DiskNumber. Rows without a DiskNumber read as -1 and are skipped. An exception keeps
        /// whatever was merged before it.
        /// </summary>
        private static void MergePartitionAccessPaths(Dictionary<string, int> letterToDisk)
        {
            try
            {
                foreach (var row in WmiQueryCache.Query(
                    @"root\Microsoft\Windows\Storage",
                    "SELECT DiskNumber, AccessPaths FROM MSFT_Partition"))
                {
                    int diskIndex = row.GetInt32("DiskNumber", -1);
                    if (diskIndex < 0)
                        continue;

                    foreach (string accessPath in GetStringArray(row["AccessPaths"]))
                    {
                        string letter = NormalizeLogicalDriveLetter(accessPath);
                        if (!string.IsNullOrEmpty(letter))
                            letterToDisk[letter] = diskIndex;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Flattens a WMI property that may be null, one string, a string array or another array
        /// into its non-blank strings; any other type yields nothing.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> GetStringArray(object value)
        {
            if (value == null)
                yield break;

            if (value is string single)
            {
                if (!string.IsNullOrWhiteSpace(single))
                    yield return single;
                yield break;
            }

            if (value is string[] strings)
            {
                foreach (string item in strings)
                {
                    if (!string.IsNullOrWhiteSpace(item))
                        yield return item;
                }
                yield break;
            }

            if (value is Array array)
            {
                foreach (object item in array)
                {
                    string str = item?.ToString();
                    if (!string.IsNullOrWhiteSpace(str))
                        yield return str;
                }
            }
        }

        /// <summary>
        /// Returns the first X: in the text in upper case, e.g. d:\ gives D:. Text with no
        /// letter-colon pair, such as a volume GUID path, gives null.
        /// </summary>
        private static string NormalizeLogicalDriveLetter(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
                return null;

            var match = DriveLetterRegex.Match(deviceId);
            if (!match.Success)
                return null;

            char ch = char.ToUpperInvariant(match.Groups[1].Value[0]);
            if (ch < 'A' || ch > 'Z')
                return null;

            return ch.ToString(CultureInfo.InvariantCulture) + ":";
        }

        /// <summary>
        /// Succeeds only for a non-negative number after Disk #; digits too large for int fail
        /// TryParse.
        /// </summary>
        private static bool TryParseDiskNumberFromPartition(string partitionId, out int diskIndex)
        {
            diskIndex = -1;
            if (string.IsNullOrWhiteSpace(partitionId))
                return false;

            var match = DiskNumberRegex.Match(partitionId);
            if (!match.Success)
                return false;

            if (!int.TryParse(match.Groups[1].Value, out diskIndex))
                return false;

            return diskIndex >= 0;
        }

        /// <summary>
        /// Reduces a WMI reference to its DeviceID value. The first step takes the text between the
        /// last two quotes. If that text still holds a DeviceID="..." pair, the capture is used;
        /// otherwise the trimmed text. Example: Win32_LogicalDisk.DeviceID="D:" gives D:.
        /// </summary>
        private static string ExtractDeviceIdValue(object reference)
        {
            string raw = GetWmiReferenceValue(reference);
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            var match = DeviceIdValueRegex.Match(raw);
            if (match.Success)
                return match.Groups[1].Value.Trim();

            return raw.Trim();
        }

        private static string GetWmiReferenceValue(object reference)
        {
            if (reference == null)
                return null;

            string text = reference.ToString();
            if (string.IsNullOrWhiteSpace(text))
                return null;

            // Uses the last pair of double quotes, so with several keyed values only the final one
            // is taken; fewer than two quotes return the whole trimmed text.
            int lastQuote = text.LastIndexOf('"');
            int prevQuote = lastQuote > 0 ? text.LastIndexOf('"', lastQuote - 1) : -1;
            if (prevQuote >= 0 && lastQuote > prevQuote)
                return text.Substring(prevQuote + 1, lastQuote - prevQuote - 1);

            return text.Trim();
        }

        /// <summary>
        /// Accepts a bare integer such as 3, or text containing PHYSICALDRIVE plus digits. A
        /// negative bare integer such as -1 returns false without trying the regex.
        /// </summary>
        internal static bool TryParsePhysicalDriveIndex(string devicePath, out int driveIndex)
        {
            driveIndex = -1;
            if (string.IsNullOrWhiteSpace(devicePath))
                return false;

            if (int.TryParse(devicePath.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out driveIndex))
                return driveIndex >= 0;

            var match = PhysicalDriveIndexRegex.Match(devicePath);
            if (!match.Success)
                return false;

            if (!int.TryParse(match.Groups[1].Value, out driveIndex))
                return false;

            return driveIndex >= 0;
        }
    }
}

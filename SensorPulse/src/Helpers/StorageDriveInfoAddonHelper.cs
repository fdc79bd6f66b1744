/*
 * Collects display data for one physical disk by querying, in a fixed order, Win32_DiskDrive,
 * MSFT_PhysicalDisk with its reliability counters, the NVMe health log and raw SMART sectors read
 * through DeviceIoControl. Every source writes into a shared InfoAddon and mostly fills only
 * fields that are still blank, so the first source to supply a value keeps it and later ones act
 * as fallbacks. Each step swallows its own exceptions, so a missing WMI class, access denial or
 * unsupported IOCTL leaves fields empty without stopping the later steps. SMART rows are turned
 * into display strings, and their Raw text uses current-culture digit grouping that
 * SmartAttributeSeverityHelper strips again before it compares values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Datenträger-Eigenschaften: Identity (Win32_DiskDrive / MSFT_PhysicalDisk), Reliability und
    /// optional SMART-Rohattribute über DeviceIoControl.
    /// </summary>
    internal static class StorageDriveInfoAddonHelper
    {
        /// <summary>
        /// Tried first when opening the drive; OpenPhysicalDrive falls back to GenericReadWrite
        /// only if this access is refused.
        /// </summary>
        private const uint GenericRead = 0x80000000;
        private const uint GenericReadWrite = 0xC0000000;
        /// <summary>
        /// Read and write sharing are combined so the drive can be opened while other processes
        /// keep it open.
        /// </summary>
        private const uint FileShareRead = 1;
        private const uint FileShareWrite = 2;
        private const uint OpenExisting = 3;
        private const uint IoctlStorageQueryProperty = 0x002D1400;
        private const uint SmartRcvDriveData = 0x0007C088;
        private const int PropertyStandardQuery = 0;
        /// <summary>
        /// SMART feature codes placed in the features register byte of the request; one asks for
        /// the attribute sector, the other for the threshold sector.
        /// </summary>
        private const byte SmartReadAttributes = 0xD0;
        private const byte SmartReadThresholds = 0xD1;
        private const byte SmartCommandRegister = 0xB0;
        /// <summary>
        /// Size in bytes of the input block passed to SMART receive; only bytes 0 to 12 are
        /// written, the rest stay zero.
        /// </summary>
        private const int SendCmdInParamsSize = 0x20;
        /// <summary>
        /// The reply starts with a 16-byte header, and the sector data begins right after it.
        /// </summary>
        private const int SendCmdOutParamsHeaderSize = 16;
        /// <summary>
        /// Thirty slots of 12 bytes after a 2-byte revision field span 2 + 30 * 12 = 362 bytes,
        /// which fits inside one 512-byte sector.
        /// </summary>
        private const int SmartAttributeCount = 30;
        private const int SmartAttributeStride = 12;

        /// <summary>
        /// Lookup for MSFT_PhysicalDisk.BusType; codes not listed become "Bus n", so code 5 would
        /// show as "Bus 5".
        /// </summary>
        private static readonly Dictionary<int, string> BusTypeNames = new Dictionary<int, string>
        {
            { 1, "SCSI" },
            { 2, "ATAPI" },
            { 3, "ATA" },
            { 7, "USB" },
            { 8, "RAID" },
            { 9, "iSCSI" },
            { 10, "SAS" },
            { 11, "SATA" },
            { 12, "SD" },
            { 14, "Virtual" },
            { 17, "NVMe" }
        };

        /// <summary>
        /// Display names keyed by SMART attribute ID; IDs without an entry get a localized "unknown
        /// attribute" name carrying the ID as two hex digits.
        /// </summary>
        private static readonly Dictionary<byte, string> SmartAttributeNames = new Dictionary<byte, string>
        {
            { 0x01, "Raw Read Error Rate" },
            { 0x02, "Throughput Performance" },
            { 0x03, "Spin-Up Time" },
            { 0x04, "Start/Stop Count" },
            { 0x05, "Reallocated Sector Count" },
            { 0x07, "Seek Error Rate" },
            { 0x08, "Seek Time Performance" },
            { 0x09, "Power-On Hours" },
            { 0x0A, "Spin Retry Count" },
            { 0x0B, "Calibration Retry Count" },
            { 0x0C, "Power Cycle Count" },
            { 0xB1, "Wear Range Delta" },
            { 0xB3, "Used Reserved Block Count" },
            { 0xB4, "Unused Reserved Block Count" },
            { 0xB5, "Program Fail Count" },
            { 0xB6, "Erase Fail Count" },
            { 0xB7, "SATA Downshift Error Count" },
            { 0xB8, "End-to-End Error" },
            { 0xBB, "Reported Uncorrectable Errors" },
            { 0xBC, "Command Timeout" },
            { 0xBD, "High Fly Writes" },
            { 0xBE, "Airflow Temperature" },
            { 0xBF, "G-Sense Error Rate" },
            { 0xC0, "Power-Off Retract Count" },
            { 0xC1, "Load/Unload Cycle Count" },
            { 0xC2, "Temperature" },
            { 0xC3, "Hardware ECC Recovered" },
            { 0xC4, "Reallocation Event Count" },
            { 0xC5, "Current Pending Sector Count" },
            { 0xC6, "Uncorrectable Sector Count" },
            { 0xC7, "UltraDMA CRC Error Count" },
            { 0xC8, "Write Error Rate" },
            { 0xCA, "Data Address Mark Errors" },
            { 0xE1, "Host Writes" },
            { 0xE2, "Controller Writes" },
            { 0xE3, "Idle Time" },
            { 0xE4, "Thermal Throttle Time" },
            { 0xE7, "SSD Life Left" },
            { 0xE8, "Available Reserved Space" },
            { 0xE9, "Media Wearout Indicator" },
            { 0xF0, "Head Flying Hours" },
            { 0xF1, "Total LBAs Written" },
            { 0xF2, "Total LBAs Read" },
            { 0xAD, "SSD Wear Leveling Count" },
            { 0xAE, "Power Fail Count" },
            { 0xAF, "Program Fail Count (Chip)" },
            { 0xB0, "Erase Fail Count (Chip)" }
        };

        public static InfoAddon Query(int physicalDriveIndex)
        {
            // A fresh InfoAddon has every text field null and an empty SMART list, so returning it
            // unchanged means HasAny stays false.
            InfoAddon info = new InfoAddon();
            if (physicalDriveIndex < 0)
            {
                return info;
            }

            // The order matters: each step generally fills only blank fields, so WMI identity data
            // wins over later sources, and the reliability counters (filled inside the MSFT step)
            // win over the NVMe log, which wins over the SMART raw fallbacks.
            TryFillFromWin32DiskDrive(physicalDriveIndex, info);
            TryFillFromMsftPhysicalDisk(physicalDriveIndex, info);
            TryFillTemperatureAndWear(physicalDriveIndex, info);
            TryFillSmartAttributes(physicalDriveIndex, info);

            // Computed last, once every source has had its chance to populate the object.
            info.HasAny = HasContent(info);
            return info;
        }

        private static bool HasContent(InfoAddon info)
        {
            // True as soon as any text field holds a non-blank value or at least one SMART row
            // exists; CapacityDecimal is not checked because it is only ever set together with
            // CapacityBinary.
            return !string.IsNullOrWhiteSpace(info.Model)
                   || !string.IsNullOrWhiteSpace(info.Firmware)
                   || !string.IsNullOrWhiteSpace(info.SerialNumber)
                   || !string.IsNullOrWhiteSpace(info.CapacityBinary)
                   || !string.IsNullOrWhiteSpace(info.BufferSize)
                   || !string.IsNullOrWhiteSpace(info.InterfaceStandard)
                   || !string.IsNullOrWhiteSpace(info.MediaType)
                   || !string.IsNullOrWhiteSpace(info.Temperature)
                   || !string.IsNullOrWhiteSpace(info.PowerOnHours)
                   || !string.IsNullOrWhiteSpace(info.HealthStatus)
                   || !string.IsNullOrWhiteSpace(info.PercentageUsed)
                   || !string.IsNullOrWhiteSpace(info.ReadErrors)
                   || !string.IsNullOrWhiteSpace(info.WriteErrors)
                   || (info.SmartAttributes != null && info.SmartAttributes.Count > 0);
        }

        private static void TryFillFromWin32DiskDrive(int driveIndex, InfoAddon info)
        {
            // Any failure, such as WMI being unavailable, is swallowed and leaves the fields for
            // the later sources to fill.
            try
            {
                // The WHERE clause limits the result to the disk with this index, and the index is
                // formatted invariantly so the query text never picks up culture-specific digits.
                IReadOnlyList<WmiQueryCache.WmiRow> rows = WmiQueryCache.Query(
                    "SELECT Model, Caption, FirmwareRevision, SerialNumber, Size, BufferSize, InterfaceType, MediaType FROM Win32_DiskDrive WHERE Index = "
                    + driveIndex.ToString(CultureInfo.InvariantCulture));

                foreach (WmiQueryCache.WmiRow row in rows)
                {
                    if (string.IsNullOrWhiteSpace(info.Model))
                    {
                        // Caption stands in only when the Model property comes back null.
                        info.Model = Clean(row.GetString("Model") ?? row.GetString("Caption"));
                    }

                    if (string.IsNullOrWhiteSpace(info.Firmware))
                    {
                        info.Firmware = Clean(row.GetString("FirmwareRevision"));
                    }

                    if (string.IsNullOrWhiteSpace(info.SerialNumber))
                    {
                        info.SerialNumber = Clean(row.GetString("SerialNumber"));
                    }

                    ulong size = row.GetUInt64("Size");
                    // Zero means the size is unknown, so capacity is left for the
                    // MSFT_PhysicalDisk step to supply.
                    if (size > 0 && string.IsNullOrWhiteSpace(info.CapacityBinary))
                    {
                        ApplyCapacity(info, size);
                    }

                    ulong buffer = row.GetUInt64("BufferSize");
                    if (buffer > 0 && string.IsNullOrWhiteSpace(info.BufferSize))
                    {
                        // WMI reports an unsigned value while the formatter takes a long, so it is
                        // clamped to long.MaxValue first.
                        info.BufferSize = DiskSizeFormatter.Format((long)Math.Min(buffer, long.MaxValue));
                    }

                    if (string.IsNullOrWhiteSpace(info.InterfaceStandard))
                    {
                        info.InterfaceStandard = Clean(row.GetString("InterfaceType"));
                    }

                    if (string.IsNullOrWhiteSpace(info.MediaType))
                    {
                        info.MediaType = Clean(row.GetString("MediaType"));
                    }

                    // Only the first matching row is used.
                    break;
                }
            }
            catch
            {
            }
        }

        private static void TryFillFromMsftPhysicalDisk(int driveIndex, InfoAddon info)
        {
            try
            {
                // Queries every physical disk in the Storage namespace and matches the wanted one
                // by the number parsed out of its DeviceId.
                IReadOnlyList<WmiQueryCache.WmiRow> rows = WmiQueryCache.Query(
                    @"root\Microsoft\Windows\Storage",
                    "SELECT DeviceId, FriendlyName, FirmwareVersion, SerialNumber, Size, BusType, MediaType, HealthStatus, SpindleSpeed FROM MSFT_PhysicalDisk");

                foreach (WmiQueryCache.WmiRow row in rows)
                {
                    int parsedIndex;
                    // Rows whose DeviceId cannot be read as a drive index are skipped rather than
                    // guessed.
                    if (!DriveLetterDiskIndexMapper.TryParsePhysicalDriveIndex(row.GetString("DeviceId"), out parsedIndex))
                    {
                        continue;
                    }

                    if (parsedIndex != driveIndex)
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(info.Model))
                    {
                        info.Model = Clean(row.GetString("FriendlyName"));
                    }

                    if (string.IsNullOrWhiteSpace(info.Firmware))
                    {
                        info.Firmware = Clean(row.GetString("FirmwareVersion"));
                    }

                    if (string.IsNullOrWhiteSpace(info.SerialNumber))
                    {
                        info.SerialNumber = Clean(row.GetString("SerialNumber"));
                    }

                    ulong size = row.GetUInt64("Size");
                    if (size > 0 && string.IsNullOrWhiteSpace(info.CapacityBinary))
                    {
                        ApplyCapacity(info, size);
                    }

                    // A missing property returns -1 and is ignored; 0 is still mapped, so it shows
                    // as "Bus 0".
                    int busType = row.GetInt32("BusType", -1);
                    if (busType >= 0)
                    {
                        string busName;
                        string bus = BusTypeNames.TryGetValue(busType, out busName)
                            ? busName
                            : "Bus " + busType.ToString(CultureInfo.InvariantCulture);
                        // Merges the bus name with any interface text from Win32_DiskDrive: "SCSI"
                        // plus bus "NVMe" gives "SCSI / NVMe", while "SATA" plus bus "SATA" stays
                        // "SATA" because the case-sensitive Contains finds it already present.
                        if (string.IsNullOrWhiteSpace(info.InterfaceStandard))
                        {
                            info.InterfaceStandard = bus;
                        }
                        else if (!info.InterfaceStandard.Contains(bus))
                        {
                            info.InterfaceStandard = info.InterfaceStandard + " / " + bus;
                        }
                    }

                    int mediaType = row.GetInt32("MediaType", -1);
                    // Values of 0 or below are skipped, so only a real type code replaces a blank
                    // media type.
                    if (mediaType > 0 && string.IsNullOrWhiteSpace(info.MediaType))
                    {
                        info.MediaType = FormatMediaType(mediaType);
                    }

                    int health = row.GetInt32("HealthStatus", -1);
                    // A status of 0 counts as Healthy, so only the -1 default for a missing
                    // property is filtered out.
                    if (health >= 0 && string.IsNullOrWhiteSpace(info.HealthStatus))
                    {
                        info.HealthStatus = FormatHealthStatus(health);
                    }

                    // Stops at the first row for this drive so any later duplicates do not add
                    // more text.
                    break;
                }

                // Runs even when no disk row matched, but it sits inside the same try, so an
                // exception from the MSFT_PhysicalDisk query skips the reliability counters too.
                TryFillReliability(driveIndex, info);
            }
            catch
            {
            }
        }

        private static void TryFillReliability(int driveIndex, InfoAddon info)
        {
            try
            {
                // The reliability counters also live in the Storage namespace and are matched to
                // the drive through DeviceId in the same way.
                IReadOnlyList<WmiQueryCache.WmiRow> rows = WmiQueryCache.Query(
                    @"root\Microsoft\Windows\Storage",
                    "SELECT DeviceId, PowerOnHours, Temperature, Wear, ReadErrorsTotal, ReadErrorsUncorrected, WriteErrorsTotal, WriteErrorsUncorrected FROM MSFT_StorageReliabilityCounter");

                foreach (WmiQueryCache.WmiRow row in rows)
                {
                    int parsedIndex;
                    if (!DriveLetterDiskIndexMapper.TryParsePhysicalDriveIndex(row.GetString("DeviceId"), out parsedIndex))
                    {
                        continue;
                    }

                    if (parsedIndex != driveIndex)
                    {
                        continue;
                    }

                    ulong hours = row.GetUInt64("PowerOnHours");
                    // Zero hours are treated as not reported, so the SMART attribute 09 fallback
                    // can still supply a value later.
                    if (hours > 0 && string.IsNullOrWhiteSpace(info.PowerOnHours))
                    {
                        // Grouped with the current culture, so 12345 hours shows as "12,345 h"
                        // under en-US.
                        info.PowerOnHours = hours.ToString("N0", CultureInfo.CurrentCulture) + " h";
                    }

                    int temp = row.GetInt32("Temperature", -1);
                    // Readings outside 1 to 125 °C are taken as implausible and left for the NVMe
                    // or SMART fallbacks.
                    if (temp >= 1 && temp <= 125 && string.IsNullOrWhiteSpace(info.Temperature))
                    {
                        info.Temperature = temp.ToString(CultureInfo.CurrentCulture) + " °C";
                    }

                    int wear = row.GetInt32("Wear", -1);
                    // Wear is shown as used percentage; the -1 default and values above 100 are
                    // dropped.
                    if (wear >= 0 && wear <= 100 && string.IsNullOrWhiteSpace(info.PercentageUsed))
                    {
                        info.PercentageUsed = wear.ToString(CultureInfo.CurrentCulture) + " %";
                    }

                    // Uncorrected errors are preferred; when that count is 0 the total is shown
                    // instead, so uncorrected 0 with total 7 displays "7".
                    ulong readUncorr = row.GetUInt64("ReadErrorsUncorrected");
                    if (readUncorr == 0)
                    {
                        readUncorr = row.GetUInt64("ReadErrorsTotal");
                    }

                    // Unlike the other fields, error counts have no blank check and are only set
                    // when the count is above zero.
                    if (readUncorr > 0)
                    {
                        info.ReadErrors = readUncorr.ToString("N0", CultureInfo.CurrentCulture);
                    }

                    ulong writeUncorr = row.GetUInt64("WriteErrorsUncorrected");
                    if (writeUncorr == 0)
                    {
                        writeUncorr = row.GetUInt64("WriteErrorsTotal");
                    }

                    if (writeUncorr > 0)
                    {
                        info.WriteErrors = writeUncorr.ToString("N0", CultureInfo.CurrentCulture);
                    }

                    break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads temperature and percentage used from the NVMe health log through
        /// IOCTL_STORAGE_QUERY_PROPERTY; other drives get them from SMART below.
        /// </summary>
        private static void TryFillTemperatureAndWear(int driveIndex, InfoAddon info)
        {
            // Failures such as a drive that is not NVMe or refused access simply leave the fields
            // as they are.
            try
            {
                // The handle is disposed on every path, including the early returns below.
                using (SafeFileHandle handle = OpenPhysicalDrive(driveIndex))
                {
                    if (handle == null || handle.IsInvalid)
                    {
                        return;
                    }

                    byte[] log;
                    // False means no NVMe health log was returned, which ends this step without
                    // touching any field.
                    if (!StorageWearDirectQueryHelper.TryReadNvmeHealthLog(handle, out log))
                    {
                        return;
                    }

                    // Composite temperature is in kelvin (bytes 1-2, little-endian).
                    int temperatureC = (log[1] | (log[2] << 8)) - 273;
                    // Example: the bytes 0x31 and 0x01 give 305 K, and 305 - 273 = 32, shown as
                    // "32 °C"; results outside 1 to 125 are dropped.
                    if (temperatureC >= 1 && temperatureC <= 125
                        && string.IsNullOrWhiteSpace(info.Temperature))
                    {
                        info.Temperature = temperatureC.ToString(CultureInfo.CurrentCulture) + " °C";
                    }

                    // Byte 5 is copied unchanged as used percentage; values above 100 are not
                    // shown.
                    if (log[5] <= 100 && string.IsNullOrWhiteSpace(info.PercentageUsed))
                    {
                        info.PercentageUsed = log[5].ToString(CultureInfo.CurrentCulture) + " %";
                    }
                }
            }
            catch
            {
            }
        }

        private static void TryFillSmartAttributes(int driveIndex, InfoAddon info)
        {
            // A failing SMART read keeps the fields set so far and leaves SmartAttributes as its
            // default empty list.
            try
            {
                // Opens its own handle rather than reusing the one from the NVMe step; both are
                // disposed at the end of their using blocks.
                using (SafeFileHandle handle = OpenPhysicalDrive(driveIndex))
                {
                    if (handle == null || handle.IsInvalid)
                    {
                        return;
                    }

                    byte[] attributeSector;
                    // Without an attribute sector there is nothing to list, so the threshold
                    // sector is not even requested.
                    if (!TryReadSmartSector(handle, driveIndex, SmartReadAttributes, out attributeSector))
                    {
                        return;
                    }

                    // An empty map is still passed on when the threshold read fails, so every row
                    // then shows "—" as its threshold.
                    Dictionary<byte, byte> thresholds = new Dictionary<byte, byte>();
                    byte[] thresholdSector;
                    if (TryReadSmartSector(handle, driveIndex, SmartReadThresholds, out thresholdSector))
                    {
                        ParseSmartThresholds(thresholdSector, thresholds);
                    }

                    // Also runs the temperature, hours and wear fallbacks on info, so it has to
                    // come after every other source.
                    info.SmartAttributes = ParseSmartAttributes(attributeSector, thresholds, info);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// One row per non-empty slot of an attribute sector, with its threshold when the threshold
        /// sector gave one; temperature, hours and wear are filled in as last-resort fallbacks.
        /// </summary>
        internal static List<SmartAttributeRow> ParseSmartAttributes(byte[] attributeSector, IDictionary<byte, byte> thresholds, InfoAddon info)
        {
            // The list is returned even if it is empty, for example when every slot has ID 0.
            List<SmartAttributeRow> rows = new List<SmartAttributeRow>();

            for (int i = 0; i < SmartAttributeCount; i++)
            {
                // The sector starts with a 2-byte revision, so slot i begins at 2 + 12*i:
                // id, two flag bytes, current value (+3), worst (+4) and 6 raw bytes (+5).
                // Example: slot 0 has id at byte 2 and current value at byte 5.
                int offset = 2 + i * SmartAttributeStride;
                // Stops before reading past a short sector, so a 14-byte sector yields at most one
                // slot.
                if (offset + SmartAttributeStride > attributeSector.Length)
                {
                    break;
                }

                byte id = attributeSector[offset];
                // An ID of 0 marks an unused slot; it is skipped rather than ending the loop, so
                // later slots are still read.
                if (id == 0)
                {
                    continue;
                }

                byte currentValue = attributeSector[offset + 3];
                byte worstValue = attributeSector[offset + 4];
                ulong rawValue = ReadRawValue(attributeSector, offset + 5);

                byte threshold;
                // TryGetValue leaves threshold at 0 when the ID has no entry, and 0 is then shown
                // as "—".
                thresholds.TryGetValue(id, out threshold);

                string name;
                if (!SmartAttributeNames.TryGetValue(id, out name))
                {
                    // Unknown IDs get a localized name that includes the ID, for example "F9".
                    name = Loc.Format("Storage.Properties.Smart.UnknownAttribute", id.ToString("X2", CultureInfo.InvariantCulture));
                }

                // Current, Worst and Threshold are invariant integers, while Raw is grouped with
                // the current culture; SmartAttributeSeverityHelper reads these same strings back,
                // treats "—" as absent and strips commas and dots from Raw.
                rows.Add(new SmartAttributeRow
                {
                    IdDisplay = id.ToString("X2", CultureInfo.InvariantCulture),
                    Name = name,
                    Current = currentValue.ToString(CultureInfo.InvariantCulture),
                    Worst = worstValue.ToString(CultureInfo.InvariantCulture),
                    Threshold = threshold > 0 ? threshold.ToString(CultureInfo.InvariantCulture) : "—",
                    Raw = rawValue.ToString("N0", CultureInfo.CurrentCulture)
                });

                // Temperatur-Rohwert als Rückfall, falls noch kein Wert vorliegt.
                if (id == 0xC2 || id == 0xBE)
                {
                    // Raw values of 1 to 125 are taken directly as °C, so raw 38 becomes "38 °C"
                    // when no earlier source gave a temperature.
                    if (string.IsNullOrWhiteSpace(info.Temperature) && rawValue > 0 && rawValue <= 125)
                    {
                        info.Temperature = rawValue.ToString(CultureInfo.CurrentCulture) + " °C";
                    }
                }
                else if (id == 0x09) // Power-On Hours
                {
                    if (string.IsNullOrWhiteSpace(info.PowerOnHours) && rawValue > 0)
                    {
                        // Raw power-on hours are used unchanged, so raw 10000 shows as "10,000 h"
                        // under en-US.
                        info.PowerOnHours = rawValue.ToString("N0", CultureInfo.CurrentCulture) + " h";
                    }
                }
                else if (id == 0xE7) // SSD Life Left
                {
                    if (string.IsNullOrWhiteSpace(info.PercentageUsed) && currentValue > 0 && currentValue <= 100)
                    {
                        // The normalized value of E7 is life left, so it is inverted: a current
                        // value of 87 yields "13 %" used.
                        info.PercentageUsed = (100 - currentValue).ToString(CultureInfo.CurrentCulture) + " %";
                    }
                }
                else if (id == 0xAD) // Wear Leveling
                {
                    // For AD the raw value is taken directly as percent used when it is between 1
                    // and 100; it only applies if E7 and earlier sources left the field blank.
                    if (string.IsNullOrWhiteSpace(info.PercentageUsed) && rawValue > 0 && rawValue <= 100)
                    {
                        info.PercentageUsed = rawValue.ToString(CultureInfo.CurrentCulture) + " %";
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Builds a SMART receive request in a fixed 32-byte block and returns the sector that
        /// follows the 16-byte reply header, or false with a null sector.
        /// </summary>
        private static bool TryReadSmartSector(SafeFileHandle handle, int driveIndex, byte feature, out byte[] sector)
        {
            sector = null;
            byte[] inParams = new byte[SendCmdInParamsSize];
            byte[] output = new byte[16 + 512];

            // The first 4 bytes hold the requested buffer size of 512 bytes in machine byte order.
            BitConverter.GetBytes((uint)512).CopyTo(inParams, 0);
            inParams[4] = feature;
            // Sector count and sector number are both 1.
            inParams[5] = 1;
            inParams[6] = 1;
            inParams[7] = SmartCommandRegister;

            const int SmartCmdSmartStateLow = 0x4F;
            const int SmartCmdSmartStateHigh = 0xC2;
            inParams[7] = SmartCmdSmartStateLow;
            inParams[8] = SmartCmdSmartStateHigh;
            // Bit 4 of this register byte is set for odd drive indices, so index 3 gives 0x10 and
            // index 2 gives 0x00.
            inParams[9] = (byte)((driveIndex & 1) << 4);
            inParams[10] = SmartCommandRegister;
            inParams[12] = (byte)driveIndex;

            // Both buffers are pinned so their addresses stay fixed while the native call writes
            // into them; the finally block releases them.
            GCHandle inHandle = GCHandle.Alloc(inParams, GCHandleType.Pinned);
            GCHandle outHandle = GCHandle.Alloc(output, GCHandleType.Pinned);

            try
            {
                int bytesReturned;
                bool ok = DeviceIoControl(
                    handle,
                    SmartRcvDriveData,
                    inHandle.AddrOfPinnedObject(),
                    inParams.Length,
                    outHandle.AddrOfPinnedObject(),
                    output.Length,
                    out bytesReturned,
                    IntPtr.Zero);

                // Fewer bytes than the header plus one means no sector data arrived, so the same
                // pinned buffers are reused for a second attempt with different register bytes; if
                // that fails too the method returns false.
                if (!ok || bytesReturned < SendCmdOutParamsHeaderSize + 1)
                {
                    inParams[7] = SmartCommandRegister;
                    inParams[8] = 0xC2;
                    inParams[10] = SmartCommandRegister;
                    ok = DeviceIoControl(
                        handle,
                        SmartRcvDriveData,
                        inHandle.AddrOfPinnedObject(),
                        inParams.Length,
                        outHandle.AddrOfPinnedObject(),
                        output.Length,
                        out bytesReturned,
                        IntPtr.Zero);
                    if (!ok || bytesReturned < SendCmdOutParamsHeaderSize + 1)
                    {
                        return false;
                    }
                }

                // Example: 528 returned bytes leave 512 sector bytes; anything shorter than 14
                // bytes (the revision field plus one slot) is refused.
                int sectorLength = Math.Min(512, bytesReturned - SendCmdOutParamsHeaderSize);
                if (sectorLength < 2 + SmartAttributeStride)
                {
                    return false;
                }

                sector = new byte[sectorLength];
                // Copies only the data after the header, so offset 0 of sector is the start of the
                // SMART sector.
                Buffer.BlockCopy(output, SendCmdOutParamsHeaderSize, sector, 0, sectorLength);
                return true;
            }
            finally
            {
                if (inHandle.IsAllocated)
                {
                    inHandle.Free();
                }

                if (outHandle.IsAllocated)
                {
                    outHandle.Free();
                }
            }
        }

        /// <summary>
        /// Threshold sectors use the same 2-byte revision and 12-byte slots, with the threshold in
        /// the byte right after the ID; a repeated ID keeps the last value found.
        /// </summary>
        internal static void ParseSmartThresholds(byte[] thresholdSector, IDictionary<byte, byte> thresholds)
        {
            for (int i = 0; i < SmartAttributeCount; i++)
            {
                int offset = 2 + i * SmartAttributeStride;
                // Only two bytes of a slot are read, so a slot cut off after its threshold byte
                // still counts.
                if (offset + 2 > thresholdSector.Length)
                {
                    break;
                }

                byte id = thresholdSector[offset];
                if (id == 0)
                {
                    continue;
                }

                thresholds[id] = thresholdSector[offset + 1];
            }
        }

        /// <summary>
        /// Assembles the 6 raw bytes as a little-endian number: the bytes 10 27 00 00 00 00 (hex)
        /// give 0x2710 = 10000, and 48 bits can never overflow a ulong.
        /// </summary>
        private static ulong ReadRawValue(byte[] sector, int offset)
        {
            ulong value = 0;
            for (int i = 5; i >= 0; i--)
            {
                value = (value << 8) | sector[offset + i];
            }

            return value;
        }

        private static void ApplyCapacity(InfoAddon info, ulong bytes)
        {
            if (bytes == 0)
            {
                return;
            }

            // The decimal form divides by 10^9: 500,107,862,016 bytes gives "500.11 GB", while
            // 2,000,398,934,016 bytes reaches 1000 GB and shows as "2 TB" because the format drops
            // trailing zeros.
            info.CapacityBinary = DiskSizeFormatter.Format((long)Math.Min(bytes, long.MaxValue));
            double gb = bytes / 1e9;
            if (gb >= 1000)
            {
                info.CapacityDecimal = string.Format(CultureInfo.CurrentCulture, "{0:0.##} TB", gb / 1000.0);
            }
            else
            {
                info.CapacityDecimal = string.Format(CultureInfo.CurrentCulture, "{0:0.##} GB", gb);
            }
        }

        /// <summary>
        /// Codes without a name, including 0 if it were passed in, show as "Type n".
        /// </summary>
        private static string FormatMediaType(int mediaType)
        {
            // MSFT_PhysicalDisk.MediaType: 3 = HDD, 4 = SSD, 5 = SCM
            switch (mediaType)
            {
                case 3: return "HDD";
                case 4: return "SSD";
                case 5: return "SCM";
                default: return "Type " + mediaType.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Any code other than 0, 1 and 2 maps to the localized Unknown text.
        /// </summary>
        private static string FormatHealthStatus(int health)
        {
            // MSFT_PhysicalDisk.HealthStatus: 0 Healthy, 1 Warning, 2 Unhealthy
            switch (health)
            {
                case 0: return Loc.Get("Storage.Properties.Addon.Health.Healthy");
                case 1: return Loc.Get("Storage.Properties.Addon.Health.Warning");
                case 2: return Loc.Get("Storage.Properties.Addon.Health.Unhealthy");
                default: return Loc.Get("Storage.Properties.Addon.Health.Unknown");
            }
        }

        /// <summary>
        /// Returns null for null or blank input so the caller's blank checks keep treating the
        /// field as unfilled; otherwise whitespace is trimmed first and then NUL characters from
        /// both ends.
        /// </summary>
        private static string Clean(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return value.Trim().Trim('\0');
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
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
        /// Tries read-only access first and, if that handle is invalid, disposes it and retries
        /// with read-write; the second result is returned as is, so callers must still check
        /// IsInvalid.
        /// </summary>
        private static SafeFileHandle OpenPhysicalDrive(int driveIndex)
        {
            // Builds the Win32 device path, for example \\.\PhysicalDrive0 for index 0.
            string path = @"\\.\PhysicalDrive" + driveIndex.ToString(CultureInfo.InvariantCulture);
            SafeFileHandle handle = CreateFile(
                path,
                GenericRead,
                FileShareRead | FileShareWrite,
                IntPtr.Zero,
                OpenExisting,
                0,
                IntPtr.Zero);

            if (handle != null && !handle.IsInvalid)
            {
                return handle;
            }

            if (handle != null)
            {
                handle.Dispose();
            }

            return CreateFile(
                path,
                GenericReadWrite,
                FileShareRead | FileShareWrite,
                IntPtr.Zero,
                OpenExisting,
                0,
                IntPtr.Zero);
        }

        private static bool QueryStorageProperty(SafeFileHandle handle, int propertyId, out byte[] buffer)
        {
            buffer = null;

            StoragePropertyQuery query = new StoragePropertyQuery
            {
                PropertyId = propertyId,
                QueryType = PropertyStandardQuery
            };

            int queryLength = Marshal.SizeOf(typeof(StoragePropertyQuery));
            IntPtr queryPtr = Marshal.AllocHGlobal(queryLength);
            try
            {
                Marshal.StructureToPtr(query, queryPtr, false);

                int bytesReturned;
                bool ok = DeviceIoControl(
                    handle,
                    IoctlStorageQueryProperty,
                    queryPtr,
                    queryLength,
                    IntPtr.Zero,
                    0,
                    out bytesReturned,
                    IntPtr.Zero);

                int required = bytesReturned > 0 ? bytesReturned : 4096;
                IntPtr outPtr = Marshal.AllocHGlobal(required);
                try
                {
                    ok = DeviceIoControl(
                        handle,
                        IoctlStorageQueryProperty,
                        queryPtr,
                        queryLength,
                        outPtr,
                        required,
                        out bytesReturned,
                        IntPtr.Zero);

                    if (!ok || bytesReturned <= 0)
                    {
                        return false;
                    }

                    buffer = new byte[bytesReturned];
                    Marshal.Copy(outPtr, buffer, 0, bytesReturned);
                    return true;
                }
                finally
                {
                    Marshal.FreeHGlobal(outPtr);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(queryPtr);
            }
        }

        private static T BytesToStruct<T>(byte[] buffer) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(buffer, 0, ptr, Math.Min(size, buffer.Length));
                return (T)Marshal.PtrToStructure(ptr, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// One display row per SMART slot, all values already formatted as text; Threshold holds
        /// "—" when no threshold above 0 was read.
        /// </summary>
        internal sealed class SmartAttributeRow
        {
            public string IdDisplay { get; set; }
            public string Name { get; set; }
            public string Current { get; set; }
            public string Worst { get; set; }
            public string Threshold { get; set; }
            public string Raw { get; set; }
        }

        /// <summary>
        /// Shared result object that the fill steps write into in order; blank fields mean no
        /// source supplied a value.
        /// </summary>
        internal sealed class InfoAddon
        {
            public bool HasAny { get; set; }

            public string Model { get; set; }
            public string Firmware { get; set; }
            public string SerialNumber { get; set; }
            public string CapacityBinary { get; set; }
            public string CapacityDecimal { get; set; }
            public string BufferSize { get; set; }
            public string InterfaceStandard { get; set; }
            public string MediaType { get; set; }
            public string Temperature { get; set; }
            public string PowerOnHours { get; set; }
            public string HealthStatus { get; set; }
            public string PercentageUsed { get; set; }
            public string ReadErrors { get; set; }
            public string WriteErrors { get; set; }
            /// <summary>
            /// Starts as an empty array rather than null, so readers can enumerate it even when the
            /// SMART read failed.
            /// </summary>
            public IReadOnlyList<SmartAttributeRow> SmartAttributes { get; set; } = Array.Empty<SmartAttributeRow>();
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct StoragePropertyQuery
        {
            public int PropertyId;
            public int QueryType;
        }
    }
}

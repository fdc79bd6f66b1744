/*
 * Builds a read-only view model for a drive properties dialog from a drive row and, when the drive
 * letter maps to a physical disk index, that disk's friendly name and an add-on query result.
 * Create resolves the index and gathers those inputs, then the private constructor computes every
 * display value once; the view model's properties are get-only, so nothing changes afterward.
 * Missing text becomes a dash. Wear percent prefers the row's number over parsing the add-on text.
 * Each SMART row is mapped to a grid item with severity, status label and gauge value, and
 * critical and warning counts are tallied from those items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.ViewModels
{
    /// <summary>SMART attribute row for the drive properties SMART grid.</summary>
    public sealed class StorageSmartAttributeItem
    {
        /// <summary>
        /// MapSmartAttribute copies these text values unchanged from the add-on's SMART row and
        /// derives Severity, StatusLabel and GaugePercent itself.
        /// </summary>
        public string IdDisplay { get; set; }
        public string Name { get; set; }
        public string Current { get; set; }
        public string Worst { get; set; }
        public string Threshold { get; set; }
        public string Raw { get; set; }
        public SensorSeverity Severity { get; set; }
        public string StatusLabel { get; set; }
        /// <summary>0–100 gauge from normalized value, or null when not numeric.</summary>
        public double? GaugePercent { get; set; }
    }

    /// <summary>
    /// Drive properties dialog: overview card plus health / add-on detail sections.
    /// </summary>
    public sealed class StorageDrivePropertiesViewModel : ObservableObject
    {
        /// <summary>
        /// The row, the index, the name and the add-on may each be null, and every read from them
        /// is guarded.
        /// </summary>
        private StorageDrivePropertiesViewModel(
            StorageDriveRow row,
            int? physicalDiskIndex,
            string physicalDiskName,
            StorageDriveInfoAddonHelper.InfoAddon addon)
        {
            // DriveName falls back to an empty string, while the other overview text falls back to
            // a dash.
            DriveName = row?.Name ?? string.Empty;
            Label = row?.Label ?? "—";
            DriveType = row?.DriveType ?? "—";
            FileSystem = row?.FileSystem ?? "—";
            TotalDisplay = row?.TotalDisplay ?? "—";
            FreeDisplay = row?.FreeDisplay ?? "—";
            UsedPercentDisplay = row?.UsedPercentDisplay ?? "—";
            UsedPercentNumeric = row?.UsedPercentNumeric;

            WearHealthAvailable = row?.WearHealthAvailable ?? false;
            WearSeverity = row?.WearSeverity ?? SensorSeverity.Unknown;
            // The headline and detail fall back to localized "unavailable" text when there is no
            // row or the row's value is null.
            WearHealthHeadline = row?.WearHealthHeadline ?? Loc.Get("Storage.Properties.Health.Unavailable");
            WearHealthDetail = row?.WearHealthDetail ?? Loc.Get("Storage.Properties.Health.UnavailableHint");
            // row.WearSeverity is read without a null check, but only when WearHealthAvailable is
            // true, which the assignment above yields only for a non-null row.
            StatusLabel = WearHealthAvailable ? ResolveStatusLabel(row.WearSeverity) : Loc.Get("Health.Status.Unknown");
            PhysicalDiskDisplay = BuildPhysicalDiskDisplay(physicalDiskIndex, physicalDiskName);
            // This uses the same inputs as AddonWearPercentNumeric below, so the two values are
            // always equal.
            WearPercentNumeric = ResolveWearPercent(row, addon);

            // A null add-on compares as not true, so the add-on section is reported unavailable.
            AddonAvailable = addon?.HasAny == true;
            AddonModel = DisplayOrDash(addon?.Model);
            AddonFirmware = DisplayOrDash(addon?.Firmware);
            AddonSerialNumber = DisplayOrDash(addon?.SerialNumber);
            AddonCapacityBinary = DisplayOrDash(addon?.CapacityBinary);
            AddonCapacityDecimal = DisplayOrDash(addon?.CapacityDecimal);
            AddonBufferSize = DisplayOrDash(addon?.BufferSize);
            AddonInterface = DisplayOrDash(addon?.InterfaceStandard);
            AddonMediaType = DisplayOrDash(addon?.MediaType);
            AddonTemperature = DisplayOrDash(addon?.Temperature);
            AddonPowerOnHours = DisplayOrDash(addon?.PowerOnHours);
            AddonHealthStatus = DisplayOrDash(addon?.HealthStatus);
            AddonPercentageUsed = DisplayOrDash(addon?.PercentageUsed);
            AddonWearPercentNumeric = ResolveWearPercent(row, addon);
            // The add-on health severity mirrors the wear severity only when wear health is
            // available; otherwise it is Unknown.
            AddonHealthSeverity = WearHealthAvailable ? WearSeverity : SensorSeverity.Unknown;
            AddonReadErrors = DisplayOrDash(addon?.ReadErrors);
            AddonWriteErrors = DisplayOrDash(addon?.WriteErrors);

            // A null add-on or a null attribute list becomes an empty list, so SmartAvailable is
            // false and both counts are zero.
            SmartAttributes = (addon?.SmartAttributes ?? Array.Empty<StorageDriveInfoAddonHelper.SmartAttributeRow>())
                .Select(MapSmartAttribute)
                .ToList();
            SmartAvailable = SmartAttributes.Count > 0;
            CriticalSmartCount = SmartAttributes.Count(a => a.Severity == SensorSeverity.Critical);
            WarningSmartCount = SmartAttributes.Count(a => a.Severity == SensorSeverity.Warning);
        }

        public string DriveName { get; }
        public string Label { get; }
        public string DriveType { get; }
        public string FileSystem { get; }
        public string TotalDisplay { get; }
        public string FreeDisplay { get; }
        public string UsedPercentDisplay { get; }
        public double? UsedPercentNumeric { get; }
        public string PhysicalDiskDisplay { get; }

        public bool WearHealthAvailable { get; }
        public SensorSeverity WearSeverity { get; }
        public string WearHealthHeadline { get; }
        public string WearHealthDetail { get; }
        public string StatusLabel { get; }
        public double? WearPercentNumeric { get; }

        public bool AddonAvailable { get; }
        public string AddonModel { get; }
        public string AddonFirmware { get; }
        public string AddonSerialNumber { get; }
        public string AddonCapacityBinary { get; }
        public string AddonCapacityDecimal { get; }
        public string AddonBufferSize { get; }
        public string AddonInterface { get; }
        public string AddonMediaType { get; }
        public string AddonTemperature { get; }
        public string AddonPowerOnHours { get; }
        public string AddonHealthStatus { get; }
        public string AddonPercentageUsed { get; }
        public double? AddonWearPercentNumeric { get; }
        public SensorSeverity AddonHealthSeverity { get; }
        public string AddonReadErrors { get; }
        public string AddonWriteErrors { get; }

        public bool SmartAvailable { get; }
        public IReadOnlyList<StorageSmartAttributeItem> SmartAttributes { get; }
        public int CriticalSmartCount { get; }
        public int WarningSmartCount { get; }

        public static StorageDrivePropertiesViewModel Create(StorageDriveRow row)
        {
            int? diskIndex = null;
            string diskName = null;
            StorageDriveInfoAddonHelper.InfoAddon addon = null;

            // When the drive name does not map to a disk index, the index, name and add-on all
            // stay null. The dialog then shows the unknown physical disk text, dashes in the
            // add-on fields and no SMART rows.
            if (DriveLetterDiskIndexMapper.TryGetDiskIndex(row?.Name, out var idx))
            {
                diskIndex = idx;
                // The result of this lookup is ignored; if it leaves diskName null,
                // BuildPhysicalDiskDisplay shows only the index.
                StoragePhysicalDiskCatalog.TryGetFriendlyName(idx, out diskName);
                addon = StorageDriveInfoAddonHelper.Query(idx);
            }

            return new StorageDrivePropertiesViewModel(row, diskIndex, diskName, addon);
        }

        private static StorageSmartAttributeItem MapSmartAttribute(StorageDriveInfoAddonHelper.SmartAttributeRow attribute)
        {
            // Severity is judged from the raw text fields, so it does not depend on the gauge
            // parsing below.
            var severity = SmartAttributeSeverityHelper.Evaluate(
                attribute.IdDisplay,
                attribute.Current,
                attribute.Worst,
                attribute.Threshold,
                attribute.Raw);

            return new StorageSmartAttributeItem
            {
                IdDisplay = attribute.IdDisplay,
                Name = attribute.Name,
                Current = attribute.Current,
                Worst = attribute.Worst,
                Threshold = attribute.Threshold,
                Raw = attribute.Raw,
                Severity = severity,
                StatusLabel = ResolveStatusLabel(severity),
                GaugePercent = ResolveSmartGaugePercent(attribute.Current)
            };
        }

        private static double? ResolveSmartGaugePercent(string current)
        {
            // byte.TryParse rejects null (treated as empty), negative, fractional and above-255
            // text, and the gauge is then null.
            if (!byte.TryParse((current ?? string.Empty).Trim(), out var value))
                return null;

            // The value is scaled so that 253 maps to 100 and capped there. For example, 100 gives
            // about 39.5, and 254 or 255 give 100.
            return Math.Min(100d, value / 253d * 100d);
        }

        private static double? ResolveWearPercent(StorageDriveRow row, StorageDriveInfoAddonHelper.InfoAddon addon)
        {
            // A wear value on the row wins and is returned as is, without the 0–100 clamp applied
            // to the parsed add-on text.
            if (row?.WearPercentNumeric.HasValue == true)
                return row.WearPercentNumeric;

            if (addon == null || string.IsNullOrWhiteSpace(addon.PercentageUsed))
                return null;

            // The percent sign is removed before parsing, so " 7 % " becomes "7".
            var cleaned = addon.PercentageUsed.Replace("%", string.Empty).Trim();
            // Text the current culture rejects is retried with the invariant culture. The result
            // is clamped to 0–100, so "120" gives 100 and "-3" gives 0.
            if (double.TryParse(cleaned, NumberStyles.Float, CultureInfo.CurrentCulture, out var culturePct)
                || double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out culturePct))
                return Math.Max(0d, Math.Min(100d, culturePct));

            return null;
        }

        private static string BuildPhysicalDiskDisplay(int? physicalDiskIndex, string physicalDiskName)
        {
            // With no index, the display is the localized unknown text. With an index and no
            // usable name, it is the formatted index. With both, it is the index text, a dash, and
            // the trimmed name.
            if (!physicalDiskIndex.HasValue)
                return Loc.Get("Storage.Properties.PhysicalDiskUnknown");

            var indexText = Loc.Format("Storage.Properties.PhysicalDiskIndex", physicalDiskIndex.Value);
            if (string.IsNullOrWhiteSpace(physicalDiskName))
                return indexText;

            return indexText + " — " + physicalDiskName.Trim();
        }

        private static string DisplayOrDash(string value)
        {
            // Null, empty and whitespace-only values all become a dash; any other value is
            // trimmed.
            return string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
        }

        private static string ResolveStatusLabel(SensorSeverity severity)
        {
            // Any severity other than Critical, Warning and Normal, including Unknown, gets the
            // unknown label.
            switch (severity)
            {
                case SensorSeverity.Critical:
                    return Loc.Get("Health.Status.Action");
                case SensorSeverity.Warning:
                    return Loc.Get("Health.Status.Watch");
                case SensorSeverity.Normal:
                    return Loc.Get("Health.Status.Ok");
                default:
                    return Loc.Get("Health.Status.Unknown");
            }
        }
    }
}

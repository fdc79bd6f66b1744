using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows.Input;
using SensorPulse.Helpers;

namespace SensorPulse.Models
{
    // ---- Benchmarks ----------------------------------------------------------

    /// <summary>
    /// One row in the CPU compression level list —
    /// pairs a human-readable localised label with the underlying BCL enum.
    /// </summary>
    public sealed class CompressionLevelOption
    {
        public CompressionLevelOption(string displayName, CompressionLevel level)
        {
            DisplayName = displayName;
            Level = level;
        }
        public string DisplayName { get; }
        public CompressionLevel Level { get; }
        /// <summary>
        /// WPF item controls without a template call ToString, so the localised name is what the
        /// list shows.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    // ---- System info ---------------------------------------------------------

    /// <summary>
    /// One label / value row of system information. <see cref="Value"/>
    /// falls back to "—" if the raw string is empty or whitespace.
    /// </summary>
    public sealed class ToolsKeyValueRow
    {
        public ToolsKeyValueRow(string label, string value)
        {
            // A null label is stored as an empty string, so bindings and string operations never
            // see null.
            Label = label ?? string.Empty;
            // Null, empty or whitespace input becomes "—", so the value column never renders
            // blank. Any other input is trimmed, e.g. "  8 GB " becomes "8 GB".
            Value = string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
        }

        public string Label { get; }
        public string Value { get; }

        /// <summary>The string to bind to the value column — same as <see cref="Value"/>.</summary>
        public string DisplayValue => Value;
    }

    // ---- Storage -------------------------------------------------------------

    /// <summary>
    /// One drive row — capacity figures plus an optional SMART wear-health snapshot.
    /// </summary>
    public sealed class StorageDriveRow
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string TotalDisplay { get; set; }
        public string FreeDisplay { get; set; }
        public string UsedPercentDisplay { get; set; }
        /// <summary>
        /// Nullable so a drive with no usable capacity figure can be told apart from one that is 0%
        /// used.
        /// </summary>
        public double? UsedPercentNumeric { get; set; }
        public string DriveType { get; set; }
        public string FileSystem { get; set; }
        public bool WearHealthAvailable { get; set; }
        public bool WearHealthLoading { get; set; }
        /// <summary>
        /// A freshly created row reads as Unknown until a wear snapshot assigns a real severity.
        /// </summary>
        public SensorSeverity WearSeverity { get; set; } = SensorSeverity.Unknown;
        public string WearHealthHeadline { get; set; }
        public string WearHealthDetail { get; set; }
        public string WearHealthToolTip { get; set; }
        public double? WearPercentNumeric { get; set; }

        /// <summary>Localised severity bucket label — "OK / Watch / Action / Unknown".</summary>
        public string WearStatusLabel
        {
            get
            {
                // Availability is checked before severity, so a leftover WearSeverity value is
                // never shown once the snapshot is marked unavailable.
                if (!WearHealthAvailable)
                    return Loc.Get("Health.Status.Unknown");
                switch (WearSeverity)
                {
                    case SensorSeverity.Critical: return Loc.Get("Health.Status.Action");
                    case SensorSeverity.Warning:  return Loc.Get("Health.Status.Watch");
                    case SensorSeverity.Normal:   return Loc.Get("Health.Status.Ok");
                    default:                      return Loc.Get("Health.Status.Unknown");
                }
            }
        }

        /// <summary>Cell text for the wear-health column — empty while loading,
        /// "—" when no snapshot is available, the detail line once one is, or
        /// the headline as a fallback.</summary>
        public string WearHealthDisplay
        {
            get
            {
                // Loading is checked before availability, so a row being refreshed shows an empty
                // cell even if it still holds an older snapshot.
                if (WearHealthLoading)  return string.Empty;
                if (!WearHealthAvailable) return "—";
                // A whitespace-only detail counts as missing, so the headline is used instead. If
                // the headline is null too, the cell binds to null and shows nothing.
                if (!string.IsNullOrWhiteSpace(WearHealthDetail)) return WearHealthDetail;
                return WearHealthHeadline;
            }
        }

        /// <summary>
        /// Copies every property one by one. Any property added to this class must also be added
        /// here, or clones will silently fall back to the default, such as Unknown for
        /// WearSeverity. All members are strings, enums or nullable numbers, so the copy shares no
        /// mutable state with the source.
        /// </summary>
        public StorageDriveRow Clone()
        {
            return new StorageDriveRow
            {
                Name = Name,
                Label = Label,
                TotalDisplay = TotalDisplay,
                FreeDisplay = FreeDisplay,
                UsedPercentDisplay = UsedPercentDisplay,
                UsedPercentNumeric = UsedPercentNumeric,
                DriveType = DriveType,
                FileSystem = FileSystem,
                WearHealthAvailable = WearHealthAvailable,
                WearHealthLoading = WearHealthLoading,
                WearSeverity = WearSeverity,
                WearHealthHeadline = WearHealthHeadline,
                WearHealthDetail = WearHealthDetail,
                WearHealthToolTip = WearHealthToolTip,
                WearPercentNumeric = WearPercentNumeric,
            };
        }

        /// <summary>
        /// With Name "C:", Label "System" and DriveType "Fixed", this gives "C: — System (Fixed)".
        /// A blank label gives "C: (Fixed)". A null DriveType leaves empty parentheses, e.g. "C:
        /// ()".
        /// </summary>
        public string DisplayLabel =>
            string.IsNullOrWhiteSpace(Label)
                ? $"{Name} ({DriveType ?? string.Empty})"
                : $"{Name} — {Label} ({DriveType ?? string.Empty})";

        public override string ToString() => DisplayLabel;
    }

    // ---- Network -------------------------------------------------------------

    public sealed class NetworkAdapterRow
    {
        public string InterfaceId { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public bool IsConnected { get; set; }
        public string Speed { get; set; }
        public string Ipv4 { get; set; }
        public string Mac { get; set; }
        public string Type { get; set; }

        public string DisplayLabel =>
            string.IsNullOrWhiteSpace(Ipv4) || Ipv4 == "—"
                ? $"{Name} · {Status ?? string.Empty}"
                : $"{Name} · {Ipv4} · {Status ?? string.Empty}";

        public override string ToString() => DisplayLabel;
    }

    // ---- Benchmarks ----------------------------------------------------------

    /// <summary>One row in the GPU benchmark device picker — pairs
    /// an ordinal with the underlying hardware name.</summary>
    public sealed class GpuBenchmarkRow
    {
        public int Ordinal { get; set; }
        public string HardwareName { get; set; }
        public string DisplayLabel { get; set; }

        /// <summary>
        /// Falls back from DisplayLabel to HardwareName to empty, so the picker never gets a null
        /// string.
        /// </summary>
        public override string ToString() => DisplayLabel ?? HardwareName ?? string.Empty;
    }

    // ---- Sensors / Readings / Alerts ----------------------------------------

    /// <summary>
    /// Snapshot row for a sensor's current value, pre-formatted as display strings.
    /// </summary>
    public sealed class SensorSnapshotRow
    {
        public string HardwareName { get; set; }
        public string SensorName { get; set; }
        public string SensorType { get; set; }
        public string Value { get; set; }
        public string Unit { get; set; }
        public string Severity { get; set; }
    }

    public sealed class LargeFileRow
    {
        public int Rank { get; set; }
        public string FileName { get; set; }
        public string Path { get; set; }
        public string Extension { get; set; }
        public long SizeBytes { get; set; }
        public string SizeDisplay { get; set; }
        public double? SizeBarPercent { get; set; }
    }

    /// <summary>
    /// Chart readings plus formatted range and min / max / average figures
    /// for a per-sensor detail panel.
    /// </summary>
    public sealed class ReadingDetailChartContext
    {
        public IReadOnlyList<SensorReading> ChartReadings { get; set; }
        public string RangeLabel { get; set; }
        public string MinimumDisplay { get; set; }
        public string MaximumDisplay { get; set; }
        public string AverageDisplay { get; set; }
        public string MinimumTimestamp { get; set; }
        public string MaximumTimestamp { get; set; }
        public int RawDataPointCount { get; set; }
    }

    /// <summary>A threshold rule on a sensor and the action it triggers.</summary>
    public sealed class MonitoringRule
    {
        public string Id { get; set; }
        public string SensorIdentifier { get; set; }
        public string SensorType { get; set; }
        /// <summary>
        /// A new rule starts enabled, fires when the reading is greater than Threshold, and
        /// switches profile. Threshold itself defaults to 0.
        /// </summary>
        public string Comparison { get; set; } = "GreaterThan";
        public double Threshold { get; set; }
        public bool Enabled { get; set; } = true;
        public string Action { get; set; } = "SwitchProfile";
        public string ActionParameter { get; set; }
    }

    /// <summary>
    /// Min / Max / Average triple plus a sample <see cref="Count"/>.
    /// </summary>
    public sealed class ReadingAggregate
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public double Average { get; set; }
        public int Count { get; set; }
    }

    // ---- System health & benchmarks -----------------------------------------

    /// <summary>One row in the device hardware sensor health list.</summary>
    public sealed class HardwareHealthItem
    {
        public SensorPulse.Helpers.HardwareSensorHealthHelper.HealthCategory Category { get; set; }
        public string DeviceName { get; set; }
        public SensorSeverity Severity { get; set; }
        public string Headline { get; set; }
        public string Detail { get; set; }
        public string StatusLabel { get; set; }
        public double MetricValue { get; set; }
    }

    /// <summary>
    /// One check in the Tools <b>Health</b> findings list — severity plus an
    /// actionable hint.
    /// </summary>
    public sealed class WindowsHealthFinding
    {
        public WindowsHealthCategory Category { get; set; }
        public SensorSeverity Severity { get; set; }
        /// <summary>Uppercase accent label (e.g. CPU THERMALS), shown in the category column.</summary>
        public string CategoryLabel { get; set; }
        public string Headline { get; set; }
        public string Detail { get; set; }
        /// <summary>Optional compact metric for the right column (e.g. "92 °C", "18.5 GB").</summary>
        public string MetricText { get; set; }
        public double? MetricPercent { get; set; }
        public string StatusLabel { get; set; }
        /// <summary>One short plain-English action line.</summary>
        public string ActionHint { get; set; }
        public bool HasMetric => !string.IsNullOrWhiteSpace(MetricText);
        /// <summary>
        /// NaN is excluded along with null, so a failed percentage calculation hides the bar
        /// instead of drawing it.
        /// </summary>
        public bool HasMetricPercent => MetricPercent.HasValue && !double.IsNaN(MetricPercent.Value);
        /// <summary>
        /// Evidence defaults to an empty list, but the setter accepts null. This check guards both
        /// cases.
        /// </summary>
        public bool HasEvidence => Evidence != null && Evidence.Count > 0;
        public bool HasActionHint => !string.IsNullOrWhiteSpace(ActionHint);

        /// <summary>Short source bullets shown under the text.</summary>
        public IReadOnlyList<string> Evidence { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Windows health headline + per-category findings — Tools → Health.
    /// </summary>
    public sealed class WindowsHealthReport
    {
        public SensorSeverity OverallSeverity { get; set; }
        public string OverallHeadline { get; set; }
        public string OverallDetail { get; set; }
        public string OverallStatusLabel { get; set; }
        public DateTime GeneratedUtc { get; set; }
        /// <summary>
        /// Defaults to an empty list so a report created without findings can be enumerated
        /// directly. The setter can still assign null.
        /// </summary>
        public IReadOnlyList<WindowsHealthFinding> Findings { get; set; } = Array.Empty<WindowsHealthFinding>();
    }

    /// <summary>Min / max / average summary for one sensor with its sample count and days covered.</summary>
    public sealed class StabilitySensorStats
    {
        public string SensorName { get; set; }
        public string Unit { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double Average { get; set; }
        public int SampleCount { get; set; }
        public int DaysCovered { get; set; }
    }

    /// <summary>
    /// Source data for building a system report — system info, GPU panels,
    /// sensors, recent alerts, health items, stability summary, recent
    /// benchmarks and whether a throttling risk was detected.
    /// </summary>
    public sealed class SystemReportSourceData
    {
        public IReadOnlyList<ToolsKeyValueRow> SystemInfo { get; set; }
        public IReadOnlyList<IReadOnlyDictionary<string, string>> GpuPanels { get; set; }
        /// <summary>
        /// These two are plain IEnumerable and may be lazy. Each enumeration while building a
        /// report repeats the underlying work.
        /// </summary>
        public IEnumerable<SensorPulse.ViewModels.SensorViewModel> Sensors { get; set; }
        public IEnumerable<AlertEntry> RecentAlerts { get; set; }
        public IReadOnlyList<HardwareHealthItem> HealthItems { get; set; }
        public IReadOnlyList<StabilitySensorStats> StabilityStats { get; set; }
        public IReadOnlyList<BenchmarkRunEntry> RecentBenchmarks { get; set; }
        public bool ThrottlingRiskDetected { get; set; }
    }

    /// <summary>
    /// A single advisory card. A null <see cref="ActionCommand"/> means the
    /// card is informational with nothing to click.
    /// </summary>
    public sealed class SmartTip
    {
        public string Id { get; set; }
        public string Message { get; set; }
        public string ActionLabel { get; set; }
        public ICommand ActionCommand { get; set; }
        public bool IsWarning { get; set; }
    }
    /// <summary>
    /// One row of the Tools ZIP browser: a folder, a file or the ".." row that goes up one level.
    /// </summary>
    public sealed class CompressionBrowserEntry : SensorPulse.ViewModels.ObservableObject
    {
        private bool _isSelected;

        public string Name { get; set; }
        public string FullPath { get; set; }
        public bool IsDirectory { get; set; }
        public long SizeBytes { get; set; }
        public DateTime ModifiedUtc { get; set; }
        public bool IsParentNavigator { get; private set; }

        /// <summary>The parent row is never selected, so select-all and create skip it.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value && !IsParentNavigator);
        }

        public string TypeDisplay => IsParentNavigator
            ? string.Empty
            : Loc.Get(IsDirectory ? "Compression.Type.Folder" : "Compression.Type.File");

        public string SizeDisplay => IsDirectory || IsParentNavigator ? string.Empty : DiskSizeFormatter.Format(SizeBytes);

        public string ModifiedDisplay => IsParentNavigator || ModifiedUtc == default
            ? string.Empty
            : ModifiedUtc.ToLocalTime().ToString("g");

        public static CompressionBrowserEntry CreateParentNavigator()
        {
            return new CompressionBrowserEntry { Name = "..", IsDirectory = true, IsParentNavigator = true };
        }
    }

    /// <summary>Severity filter of the Tools alert history list.</summary>
    public enum AlertHistorySeverityFilter
    {
        All,
        Warning,
        Critical
    }

    /// <summary>Which parts a saved system report holds.</summary>
    public enum SystemReportExportScope
    {
        Both,
        PlainSummary,
        Technical
    }
}

/*
 * Holds one dashboard tile's live state. Update takes a reading, widens the session minimum and
 * maximum, and appends to a 60-value rolling history. It then raises PropertyChanged for the
 * display properties and SamplesChanged for the sparkline. SeedHistory preloads the same history
 * and bounds from stored readings, and SyncMetadataFrom swaps in newer catalog info. Shown numbers
 * are converted and formatted through SensorUnitHelper in the current culture, with a dash
 * placeholder before any value exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.ViewModels
{
    /// <summary>
    /// A dashboard tile: the sensor's catalog info, its last reading and severity, the session
    /// minimum and maximum, and the recent values its sparkline draws.
    /// </summary>
    public sealed class SensorViewModel : ObservableObject, ISparklineSampleSource
    {
        /// <summary>
        /// AddSample trims the oldest values beyond this count, so a 61st sample pushes out the
        /// first.
        /// </summary>
        private const int HistoryCapacity = 60;
        private const string NoValue = "—";

        /// <summary>
        /// Ordered oldest first; SeedHistory and Update only append to the end.
        /// </summary>
        private readonly List<double> _history = new List<double>();
        private SensorSeverity _severity = SensorSeverity.Unknown;
        private bool _isFavorite;
        private bool _isAlertsMuted;
        private bool _isMonitoringEnabled = true;

        public SensorViewModel(SensorInfo info)
        {
            // Rejected here because Identifier, Name, Unit and the other pass-through properties
            // dereference Info without a null check.
            Info = info ?? throw new ArgumentNullException(nameof(info));
        }

        public event EventHandler SamplesChanged;

        public SensorInfo Info { get; private set; }

        public string Identifier => Info.Identifier;

        public string Name => Info.Name;

        public string HardwareName => Info.HardwareName;

        public string SensorType => Info.SensorType;

        public bool IsInactive => Info.IsInactive;

        /// <summary>The unit as shown, which may depend on the value's size (KB/s, MB/s …).</summary>
        public string Unit => SensorUnitHelper.GetDisplayUnit(SensorType, Info.Unit, Value);

        public string TileTitle => SensorDisplayHelper.BuildTileTitle(SensorType, Info.HardwareType, Name);

        /// <summary>The last raw reading.</summary>
        public double Value { get; private set; }

        /// <summary>
        /// Set by any Update, including one with NaN, in which case DisplayValue formats NaN while
        /// the minimum, maximum and history stay untouched.
        /// </summary>
        public bool HasReading { get; private set; }

        /// <summary>Session minimum; double.MaxValue until a value arrives.</summary>
        public double Min { get; private set; } = double.MaxValue;

        /// <summary>Session maximum; double.MinValue until a value arrives.</summary>
        public double Max { get; private set; } = double.MinValue;

        public SensorSeverity Severity => _severity;

        public string DisplayValue => HasReading ? FormatNumber(Value) : NoValue;

        public string DisplayMin => Min != double.MaxValue ? FormatNumber(Min) : NoValue;

        public string DisplayMax => Max != double.MinValue ? FormatNumber(Max) : NoValue;

        public string DetailToolTip => SensorTooltipHelper.Build(this);

        public bool IsFavorite
        {
            get => _isFavorite;
            set
            {
                // SetProperty returns false for an unchanged value, so the tooltip is re-raised
                // only on a real change.
                if (SetProperty(ref _isFavorite, value))
                    NotifyDetailToolTipChanged();
            }
        }

        public bool IsAlertsMuted
        {
            get => _isAlertsMuted;
            set
            {
                if (SetProperty(ref _isAlertsMuted, value))
                    NotifyDetailToolTipChanged();
            }
        }

        public bool IsMonitoringEnabled
        {
            get => _isMonitoringEnabled;
            set
            {
                if (SetProperty(ref _isMonitoringEnabled, value))
                    NotifyDetailToolTipChanged();
            }
        }

        /// <summary>
        /// Takes a new reading. applyDashboardFilterLayout raises the severity change that filtered
        /// and grouped dashboard views re-sort on; without it the tile keeps its place until the
        /// next layout pass. seedHistory starts an empty sparkline flat at this value.
        /// </summary>
        public void Update(double value, SensorSeverity severity, bool applyDashboardFilterLayout = true, bool seedHistory = false)
        {
            Value = value;
            HasReading = true;
            // NaN is kept out because Math.Min and Math.Max return NaN when either argument is
            // NaN, which would poison the bounds for the rest of the session.
            if (!double.IsNaN(value))
            {
                Min = Math.Min(Min, value);
                Max = Math.Max(Max, value);
                // With an empty history and value 42, this adds 42 and AddSample adds it again,
                // giving [42, 42], a two-point flat line instead of a single point.
                if (seedHistory && _history.Count == 0)
                    _history.Add(value);
                AddSample(value);
            }

            // The new severity is stored even when its notification is suppressed, so a later
            // Update with the same severity will not raise it either.
            var severityChanged = _severity != severity;
            _severity = severity;
            if (severityChanged && applyDashboardFilterLayout)
                OnPropertyChanged(nameof(Severity));

            // Raised only after all state is set, so bindings that read several properties see
            // consistent values. Unit is included because its displayed form can depend on Value.
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(HasReading));
            OnPropertyChanged(nameof(DisplayValue));
            OnPropertyChanged(nameof(DisplayMin));
            OnPropertyChanged(nameof(DisplayMax));
            OnPropertyChanged(nameof(Unit));
            NotifyDetailToolTipChanged();
            // Raised last so a sparkline that calls GetSamples sees the sample just added.
            SamplesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Preloads the sparkline, minimum and maximum from stored readings.</summary>
        public void SeedHistory(List<SensorReading> history)
        {
            if (history == null || history.Count == 0)
                return;

            // Ordering by timestamp keeps the list oldest first, so trimming drops the oldest
            // stored readings. Value and HasReading are not changed, so the tile still shows no
            // current value.
            foreach (var reading in history.Where(r => r != null && !double.IsNaN(r.Value)).OrderBy(r => r.Timestamp))
            {
                Min = Math.Min(Min, reading.Value);
                Max = Math.Max(Max, reading.Value);
                AddSample(reading.Value);
            }

            OnPropertyChanged(nameof(DisplayMin));
            OnPropertyChanged(nameof(DisplayMax));
            SamplesChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool SyncMetadataFrom(SensorInfo info)
        {
            return SyncMetadataFrom(info, out _);
        }

        /// <summary>
        /// Takes the newer catalog info. Returns whether anything shown changed; groupChanged tells
        /// whether the tile belongs to another group or changed its active state.
        /// </summary>
        public bool SyncMetadataFrom(SensorInfo info, out bool groupChanged)
        {
            groupChanged = false;
            // Returns false for the same instance because there would be nothing to compare.
            if (info == null || ReferenceEquals(info, Info))
                return false;

            var old = Info;
            groupChanged = !string.Equals(old.GroupKey, info.GroupKey, StringComparison.Ordinal)
                || !string.Equals(old.HardwareName, info.HardwareName, StringComparison.Ordinal)
                || !string.Equals(old.HardwareType, info.HardwareType, StringComparison.Ordinal)
                || old.IsInactive != info.IsInactive;
            var changed = groupChanged
                || !string.Equals(old.Name, info.Name, StringComparison.Ordinal)
                || !string.Equals(old.SensorType, info.SensorType, StringComparison.Ordinal)
                || !string.Equals(old.Unit, info.Unit, StringComparison.Ordinal);
            // Replaced even when nothing shown changed, so later comparisons use the newest info.
            Info = info;
            if (changed)
            {
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(HardwareName));
                OnPropertyChanged(nameof(SensorType));
                OnPropertyChanged(nameof(IsInactive));
                // Covers TileTitle, Unit, the formatted values and the tooltip, which all read
                // Info.
                NotifyLocalizedPresentationChanged();
            }

            return changed;
        }

        public void NotifyDetailToolTipChanged()
        {
            OnPropertyChanged(nameof(DetailToolTip));
        }

        /// <summary>Re-raises the texts that depend on the language or the number format.</summary>
        public void NotifyLocalizedPresentationChanged()
        {
            OnPropertyChanged(nameof(TileTitle));
            OnPropertyChanged(nameof(Unit));
            OnPropertyChanged(nameof(DisplayValue));
            OnPropertyChanged(nameof(DisplayMin));
            OnPropertyChanged(nameof(DisplayMax));
            NotifyDetailToolTipChanged();
        }

        public IReadOnlyList<double> GetSamples()
        {
            // A copy, so the caller's snapshot is unaffected by later appends or trims.
            return _history.ToArray();
        }

        private void AddSample(double value)
        {
            _history.Add(value);
            // Removes the excess from the front, in case several values arrived past the limit.
            if (_history.Count > HistoryCapacity)
                _history.RemoveRange(0, _history.Count - HistoryCapacity);
        }

        private string FormatNumber(double value)
        {
            // The raw value is converted for display, but the format is chosen from the raw value.
            // Because CurrentCulture is read at each call, a culture change shows only after
            // NotifyLocalizedPresentationChanged.
            var display = SensorUnitHelper.ToDisplayValue(SensorType, Info.Unit, value);
            return display.ToString(SensorUnitHelper.GetDisplayFormat(SensorType, Info.Unit, value), CultureInfo.CurrentCulture);
        }
    }
}

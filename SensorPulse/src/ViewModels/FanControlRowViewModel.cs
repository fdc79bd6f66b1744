/*
 * Wraps one FanControlItem as a row of the fan control list. Identity and controllability are
 * fixed at construction, readings are copied in by UpdateReadings, and the user edits the target
 * speed and curve preset.
 */
using System;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.ViewModels
{
    /// <summary>One fan of Tools → Fan control: readings, a target speed and its curve preset.</summary>
    public sealed class FanControlRowViewModel : ObservableObject
    {
        private float? _currentPercent;
        private float? _currentRpm;
        private string _controlMode;
        private double _targetPercent;
        private FanCurvePreset _curvePreset;

        public FanControlRowViewModel(FanControlItem item, FanCurvePreset curvePreset, bool adminMode)
        {
            Identifier = item.Identifier;
            ControlIdentifier = item.EffectiveControlIdentifier;
            ListKey = item.ListKey;
            // A blank name falls back to the localized unnamed label.
            Name = string.IsNullOrWhiteSpace(item.Name) ? Loc.Get("Fan.Unnamed") : item.Name;
            HardwareName = item.HardwareName;
            // A row counts as controllable only if the item allows control and the row was built
            // in admin mode.
            CanControl = item.CanControl && adminMode;
            _curvePreset = curvePreset;
            // The target starts at the current speed rounded to a whole percent, or 50 when the
            // speed is unknown; for example, 37.6 becomes 38.
            _targetPercent = Math.Round(item.CurrentPercent ?? 50);
            UpdateReadings(item);
        }

        /// <summary>The fan's sensor id; curve presets are stored under it.</summary>
        public string Identifier { get; }

        /// <summary>The id speed changes and releases go to (an engine control id, else the sensor id).</summary>
        public string ControlIdentifier { get; }
        public string ListKey { get; }
        public string Name { get; }
        public string HardwareName { get; }
        public bool CanControl { get; }

        public string StatusText => Loc.Get(CanControl ? "Fan.Status.Controllable" : "Fan.Status.ReadOnly");

        /// <summary>
        /// A null percent shows a dash; 42.4 shows "42 %".
        /// </summary>
        public string CurrentPercentDisplay => _currentPercent.HasValue ? _currentPercent.Value.ToString("0") + " %" : "–";

        public string RpmDisplay => _currentRpm.HasValue ? Loc.Format("Fan.RpmFormat", _currentRpm.Value.ToString("0")) : Loc.Get("Fan.RpmUnknown");

        public string ModeDisplay => string.IsNullOrWhiteSpace(_controlMode) ? Loc.Get("Fan.Mode.Unknown") : _controlMode;

        public double TargetPercent
        {
            get => _targetPercent;
            // Values outside 0–100 are clamped before storing, so 120 becomes 100 and −5 becomes
            // 0. No rounding is applied here.
            set => SetProperty(ref _targetPercent, Math.Max(0, Math.Min(100, value)));
        }

        public FanCurvePreset CurvePreset
        {
            get => _curvePreset;
            set => SetProperty(ref _curvePreset, value);
        }

        public void UpdateReadings(FanControlItem item)
        {
            _currentPercent = item.CurrentPercent;
            _currentRpm = item.CurrentRpm;
            _controlMode = item.ControlMode;
            // The display texts are computed from the fields, so their notifications are raised by
            // hand after each update.
            OnPropertyChanged(nameof(CurrentPercentDisplay));
            OnPropertyChanged(nameof(RpmDisplay));
            OnPropertyChanged(nameof(ModeDisplay));
        }
    }
}

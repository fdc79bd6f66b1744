/*
 * Wraps one SensorThreshold as a bindable row. The constructor copies the threshold's values into
 * fields, and the editable properties raise change notifications through SetProperty. ToModel then
 * builds a new SensorThreshold from the current values. Edits stay in this object until ToModel is
 * called; this code never writes back to the threshold it was given.
 */
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.ViewModels
{
    /// <summary>
    /// One editable threshold: a row of the thresholds list and the content of ThresholdEditWindow.
    /// The sensor type and careful value are kept unchanged for ToModel.
    /// </summary>
    public sealed class ThresholdItemViewModel : ObservableObject
    {
        /// <summary>
        /// Read-only and exposed by no property, so ToModel passes on the careful value the
        /// threshold had at construction.
        /// </summary>
        private readonly double _carefulValue;
        private double _warningValue;
        private double _criticalValue;
        private double _warningHysteresis;
        private double _criticalHysteresis;
        private bool _lowerIsWorse;

        public ThresholdItemViewModel(SensorThreshold threshold, string displayTitle = null)
        {
            SensorType = threshold.SensorType;
            // Without a given title, the name is looked up under Thresholds.Type. followed by the
            // sensor type.
            DisplayName = displayTitle ?? Loc.Get("Thresholds.Type." + SensorType);
            _carefulValue = threshold.CarefulValue;
            _warningValue = threshold.WarningValue;
            _criticalValue = threshold.CriticalValue;
            _warningHysteresis = threshold.WarningHysteresis;
            _criticalHysteresis = threshold.CriticalHysteresis;
            _lowerIsWorse = threshold.LowerIsWorse;
        }

        public string SensorType { get; }

        public string DisplayName { get; }

        public double WarningValue
        {
            get => _warningValue;
            set => SetProperty(ref _warningValue, value);
        }

        public double CriticalValue
        {
            get => _criticalValue;
            set => SetProperty(ref _criticalValue, value);
        }

        public double WarningHysteresis
        {
            get => _warningHysteresis;
            set => SetProperty(ref _warningHysteresis, value);
        }

        public double CriticalHysteresis
        {
            get => _criticalHysteresis;
            set => SetProperty(ref _criticalHysteresis, value);
        }

        public bool LowerIsWorse
        {
            get => _lowerIsWorse;
            set => SetProperty(ref _lowerIsWorse, value);
        }

        public SensorThreshold ToModel()
        {
            // Warning, critical and the lower-is-worse flag go through the constructor; the
            // careful value and both hysteresis values are set afterwards through the initializer.
            return new SensorThreshold(SensorType, WarningValue, CriticalValue, LowerIsWorse)
            {
                CarefulValue = _carefulValue,
                WarningHysteresis = WarningHysteresis,
                CriticalHysteresis = CriticalHysteresis,
            };
        }
    }
}

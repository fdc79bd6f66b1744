/*
 * Holds one alert row for binding: sensor identity, first-seen time, latest value, severity,
 * message, timestamp and occurrence count. Identity fields and FirstSeen are plain properties
 * without change notification; the live fields raise PropertyChanged when their values change.
 */
using System;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.ViewModels
{
    /// <summary>A live warning or error in the alerts panel, counted while it lasts.</summary>
    public sealed class ActiveAlertViewModel : ObservableObject
    {
        private double _value;
        private SensorSeverity _severity;
        private string _message;
        private DateTime _timestamp;
        private int _occurrences;

        public string SensorIdentifier { get; set; }

        public string SensorName { get; set; }

        public string HardwareName { get; set; }

        public string Unit { get; set; }

        public DateTime FirstSeen { get; set; }

        public double Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }

        public SensorSeverity Severity
        {
            get => _severity;
            set
            {
                // SeverityText is computed, so it is re-raised only when the severity actually
                // changes.
                if (SetProperty(ref _severity, value))
                    NotifySeverityTextChanged();
            }
        }

        public string SeverityText => Loc.GetSeverity(Severity);

        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public DateTime Timestamp
        {
            get => _timestamp;
            set => SetProperty(ref _timestamp, value);
        }

        public int Occurrences
        {
            get => _occurrences;
            set => SetProperty(ref _occurrences, value);
        }

        public void NotifySeverityTextChanged()
        {
            // Public so that a language change can refresh the localized severity text without a
            // severity change.
            OnPropertyChanged(nameof(SeverityText));
        }
    }
}

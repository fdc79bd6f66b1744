/*
 * Holds one recorded alert and derives display text from its raw value, unit and severity. Only
 * SeverityText raises change notification, through NotifyLocalizedTextChanged; every other
 * property is a plain auto-property.
 */
using System;
using System.ComponentModel;
using SensorPulse.Helpers;

namespace SensorPulse.Models
{
    public class AlertEntry : INotifyPropertyChanged
    {
        public long Id { get; set; }
        public string SensorIdentifier { get; set; }
        public string SensorName { get; set; }
        public string HardwareName { get; set; }
        public double Value { get; set; }
        public string Unit { get; set; }
        public SensorSeverity Severity { get; set; }
        public string Message { get; set; }
        public DateTime Timestamp { get; set; }

        public string SeverityText => Loc.GetSeverity(Severity, false);

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Lets bound views re-read SeverityText, which is recomputed on every get, so nothing
        /// stored needs updating.
        /// </summary>
        internal void NotifyLocalizedTextChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SeverityText)));
        }

        public string DisplayValue
        {
            get
            {
                if (string.Equals(Unit, "MB/s", StringComparison.OrdinalIgnoreCase))
                    return SensorUnitHelper.Format("Throughput", Unit, Value, "0.##");
                // Non-MB/s units print up to two decimals, e.g. 12.345 with "°C" gives "12.35 °C";
                // Trim drops the trailing space when Unit is null or empty.
                return string.Format("{0:0.##} {1}", Value, Unit).Trim();
            }
        }

        public bool ShowUsageBar => SensorUsageBarHelper.ShowUsageBar(null, Unit);

        public double UsageBarPercent => SensorUsageBarHelper.UsageBarPercent(Value);
    }
}

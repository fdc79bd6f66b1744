/*
 * Holds one sensor's identity and labels as read-only values and builds a localized label on each
 * read; NotifyDisplayNameChanged tells bound views to read it again.
 */
using System.ComponentModel;
using SensorPulse.Helpers;

namespace SensorPulse.ViewModels
{
    public class SensorOption : INotifyPropertyChanged
    {
        public string Identifier { get; }
        public string Name { get; }
        public string HardwareName { get; }
        public string Unit { get; }
        public string SensorType { get; }
        public string HardwareType { get; }

        public string DisplayName
        {
            get
            {
                // A null or empty unit selects the two-argument format key, so the label then
                // carries only the hardware and sensor names.
                if (!string.IsNullOrEmpty(Unit))
                    return Loc.Format("History.Sensor.DisplayName", HardwareName, Name, Unit);
                return Loc.Format("History.Sensor.DisplayNameNoUnit", HardwareName, Name);
            }
        }

        public SensorOption(string identifier, string name, string hardwareName, string unit,
                            string sensorType, string hardwareType)
        {
            Identifier = identifier;
            Name = name;
            HardwareName = hardwareName;
            // Stores the display form that SensorUnitHelper derives from the sensor type, not the
            // raw unit, and DisplayName tests this converted value.
            Unit = SensorPulse.Helpers.SensorUnitHelper.GetDisplayUnit(sensorType, unit);
            SensorType = sensorType;
            HardwareType = hardwareType;
        }

        public override string ToString() => DisplayName;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This is the only place PropertyChanged is raised, and only for DisplayName.
        /// </summary>
        internal void NotifyDisplayNameChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
        }
    }
}

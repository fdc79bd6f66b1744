/*
 * Wraps one startup entry as a table row, exposing its fields and turning its enabled state and
 * impact into localized text and a severity. Values are read live from the entry with no copies
 * kept. After the entry changes elsewhere, ApplyEntryState must be called to announce the new
 * state.
 */
using System;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.ViewModels
{
    /// <summary>Строка окна «Автозагрузка».</summary>
    public sealed class WindowsStartupAppRow : ObservableObject
    {
        private readonly WindowsStartupAppEntry _entry;

        public WindowsStartupAppRow(WindowsStartupAppEntry entry)
        {
            _entry = entry ?? throw new ArgumentNullException("entry");
        }

        internal WindowsStartupAppEntry Entry => _entry;

        public string Name => _entry.Name;

        /// <summary>
        /// A null publisher shows a localized unknown label, while an empty string is shown as it
        /// is.
        /// </summary>
        public string Publisher => _entry.Publisher ?? Loc.Get("TaskManager.Startup.PublisherUnknown");

        public string Command => _entry.Command;

        public string LocationDisplay => _entry.LocationDisplay;

        public bool IsEnabled => _entry.IsEnabled;

        public bool CanToggle => _entry.CanToggle;

        public string StatusDisplay => IsEnabled
            ? Loc.Get("TaskManager.Startup.Status.Enabled")
            : Loc.Get("TaskManager.Startup.Status.Disabled");

        public string ImpactDisplay => Loc.Get(GetImpactKey(_entry.Impact));

        public StartupAppImpactLevel ImpactLevel => _entry.Impact;

        public SensorSeverity StatusSeverity => IsEnabled ? SensorSeverity.Normal : SensorSeverity.Unknown;

        /// <summary>
        /// Only High is flagged as Warning. Medium, Low and None are Normal, and any other value is
        /// Unknown, matching the NotMeasured text from GetImpactKey.
        /// </summary>
        public SensorSeverity ImpactSeverity
        {
            get
            {
                switch (_entry.Impact)
                {
                    case StartupAppImpactLevel.High:
                        return SensorSeverity.Warning;
                    case StartupAppImpactLevel.Medium:
                        return SensorSeverity.Normal;
                    case StartupAppImpactLevel.Low:
                    case StartupAppImpactLevel.None:
                        return SensorSeverity.Normal;
                    default:
                        return SensorSeverity.Unknown;
                }
            }
        }

        public string ExecutablePath => _entry.ExecutablePath;

        /// <summary>
        /// Raises notifications for the properties that depend on enabled state after the wrapped
        /// entry has been modified. The new values come straight from the entry.
        /// </summary>
        public void ApplyEntryState()
        {
            OnPropertyChanged("IsEnabled");
            OnPropertyChanged("StatusDisplay");
            OnPropertyChanged("CanToggle");
        }

        private static string GetImpactKey(StartupAppImpactLevel impact)
        {
            switch (impact)
            {
                case StartupAppImpactLevel.None:
                    return "TaskManager.Startup.Impact.None";
                case StartupAppImpactLevel.Low:
                    return "TaskManager.Startup.Impact.Low";
                case StartupAppImpactLevel.Medium:
                    return "TaskManager.Startup.Impact.Medium";
                case StartupAppImpactLevel.High:
                    return "TaskManager.Startup.Impact.High";
                default:
                    return "TaskManager.Startup.Impact.NotMeasured";
            }
        }
    }
}

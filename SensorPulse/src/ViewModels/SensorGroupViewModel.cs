/*
 * Represents one expandable sensor group, either the favorites or a keyed group, whose Count adds
 * DeferredCount to the listed sensors. SyncSensors keeps the bound collection sorted by sensor
 * name and rebuilds it only when its contents or order differ.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SensorPulse.ViewModels
{
    public sealed class SensorGroupViewModel : ObservableObject
    {
        private readonly ObservableCollection<SensorViewModel> _sensors;
        private string _displayName;
        private int _deferredCount;

        public SensorGroupViewModel(
            string expanderKey,
            string displayName,
            string groupKey,
            bool isFavorites,
            IList<SensorViewModel> sensors)
        {
            ExpanderKey = expanderKey;
            _displayName = displayName;
            GroupKey = groupKey;
            IsFavorites = isFavorites;
            // An ObservableCollection passed in is used as the same instance, not copied, so
            // SyncSensors also changes the caller's collection; any other list is copied, and null
            // gives an empty group.
            _sensors = sensors as ObservableCollection<SensorViewModel>
                ?? new ObservableCollection<SensorViewModel>(sensors ?? new SensorViewModel[0]);
            Sensors = _sensors;
        }

        public string ExpanderKey { get; }

        public string DisplayName
        {
            get => _displayName;
            private set => SetProperty(ref _displayName, value);
        }

        public string GroupKey { get; }

        public bool IsFavorites { get; }

        public IList<SensorViewModel> Sensors { get; }

        public int DeferredCount
        {
            get => _deferredCount;
            internal set
            {
                // Count is computed, so its notice is raised only when DeferredCount really
                // changed, e.g. 5 sensors and DeferredCount 3 give Count 8.
                if (SetProperty(ref _deferredCount, value))
                {
                    OnPropertyChanged(nameof(Count));
                }
            }
        }

        public int Count => Sensors.Count + DeferredCount;

        /// <summary>
        /// Group monitoring needs a group key and is not offered for favorites.
        /// </summary>
        public bool SupportsGroupMonitoring =>
            !IsFavorites && !string.IsNullOrEmpty(GroupKey);

        internal void RefreshLocalizedDisplayName(string displayName)
        {
            DisplayName = displayName;
        }

        internal void SyncSensors(IEnumerable<SensorViewModel> sensors)
        {
            var ordered = (sensors ?? Enumerable.Empty<SensorViewModel>())
                .OrderBy(sensor => sensor.Name, System.StringComparer.CurrentCulture)
                .ToList();

            // Skips rebuilding when the sorted input holds the same instances in the same order,
            // sparing the view a clear and refill; e.g. current A, B and input B, A sorts to A, B
            // and returns early.
            if (_sensors.Count == ordered.Count)
            {
                var unchanged = true;
                for (var i = 0; i < ordered.Count; i++)
                {
                    if (!ReferenceEquals(_sensors[i], ordered[i]))
                    {
                        unchanged = false;
                        break;
                    }
                }

                if (unchanged)
                {
                    return;
                }
            }

            // Clear plus one Add per sensor raises a collection change notice for each step, after
            // which Count is announced.
            _sensors.Clear();
            foreach (var sensor in ordered)
            {
                _sensors.Add(sensor);
            }

            OnPropertyChanged(nameof(Count));
        }
    }
}

/*
 * Wraps one SNMP device settings object so a bound editor can change it in place: each setter
 * normalizes its input, writes it into the wrapped object, runs the change callback and then
 * raises change notifications. Until Load supplies a device, setters do nothing and getters return
 * fallback values. Sensor toggles and extra sensor rows are child view models built from the
 * settings, and their edits are written back as they happen. ToSettings syncs them once more,
 * normalizes the device and returns the same instance. Template and interface index changes
 * rebuild the toggles, because the metric list is fetched with both.
 */
using System;
using System.Collections.ObjectModel;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.ViewModels
{
    public sealed class SnmpDeviceViewModel : ObservableObject
    {
        /// <summary>
        /// Runs after every accepted edit, including toggle and extra sensor changes; null is
        /// allowed because every call goes through ?.Invoke.
        /// </summary>
        private readonly Action _onChanged;
        /// <summary>
        /// Edited in place and returned as-is by ToSettings; null until Load, which turns every
        /// setter into a no-op.
        /// </summary>
        private SnmpDeviceSettings _device;
        private string _listLabel = string.Empty;
        private string _hostValidationMessage = string.Empty;

        /// <summary>
        /// The three collections are created once and never replaced, so bindings keep the same
        /// instances while rebuilds clear and refill them.
        /// </summary>
        public SnmpDeviceViewModel(Action onChanged)
        {
            _onChanged = onChanged;
            SensorToggles = new ObservableCollection<SnmpSensorToggleViewModel>();
            ExtraSensors = new ObservableCollection<SnmpExtraMetricViewModel>();
            InterfaceOptions = new ObservableCollection<SnmpOptionItem>();
        }

        /// <summary>
        /// Holds one toggle per metric of the current template; it stays empty for the "custom"
        /// template or before Load.
        /// </summary>
        public ObservableCollection<SnmpSensorToggleViewModel> SensorToggles { get; }

        public ObservableCollection<SnmpExtraMetricViewModel> ExtraSensors { get; }

        public ObservableCollection<SnmpOptionItem> InterfaceOptions { get; }

        public string Id
        {
            get { return _device?.Id ?? string.Empty; }
        }

        /// <summary>
        /// Recomputed by RefreshListLabel from the whole device after Host, DeviceLabel or
        /// DeviceEnabled change, and on Load and language refresh.
        /// </summary>
        public string ListLabel
        {
            get { return _listLabel; }
            private set { SetProperty(ref _listLabel, value, nameof(ListLabel)); }
        }

        /// <summary>
        /// Reads as true before Load. The setter refreshes the list label before running the
        /// callback and notifying.
        /// </summary>
        public bool DeviceEnabled
        {
            get { return _device == null || _device.Enabled; }
            set
            {
                if (_device == null || _device.Enabled == value)
                    return;

                _device.Enabled = value;
                RefreshListLabel();
                _onChanged?.Invoke();
                OnPropertyChanged(nameof(DeviceEnabled));
            }
        }

        /// <summary>
        /// Null is stored as empty, and the comparison is ordinal, so a change only in letter case
        /// still counts as an edit and revalidates the host.
        /// </summary>
        public string Host
        {
            get { return _device?.Host ?? string.Empty; }
            set
            {
                if (_device == null)
                    return;

                string next = value != null ? value : string.Empty;
                if (string.Equals(_device.Host, next, StringComparison.Ordinal))
                    return;

                _device.Host = next;
                RefreshListLabel();
                UpdateHostValidation();
                _onChanged?.Invoke();
                OnPropertyChanged(nameof(Host));
            }
        }

        /// <summary>
        /// Null becomes empty, and ShowHostValidationError is raised too because it reads the same
        /// field.
        /// </summary>
        public string HostValidationMessage
        {
            get { return _hostValidationMessage ?? string.Empty; }
            private set
            {
                string normalized = value ?? string.Empty;
                if (string.Equals(_hostValidationMessage, normalized, StringComparison.Ordinal))
                    return;

                _hostValidationMessage = normalized;
                OnPropertyChanged(nameof(HostValidationMessage));
                OnPropertyChanged(nameof(ShowHostValidationError));
            }
        }

        public bool ShowHostValidationError
        {
            get { return !string.IsNullOrWhiteSpace(_hostValidationMessage); }
        }

        /// <summary>
        /// Zero or negative input is replaced by the store default, so setting -5 stores
        /// DefaultPort.
        /// </summary>
        public int Port
        {
            get { return _device != null ? _device.Port : SnmpSettingsStore.DefaultPort; }
            set
            {
                if (_device == null)
                    return;

                int next = value > 0 ? value : SnmpSettingsStore.DefaultPort;
                if (_device.Port == next)
                    return;

                _device.Port = next;
                _onChanged?.Invoke();
                OnPropertyChanged(nameof(Port));
            }
        }

        /// <summary>
        /// Blank or whitespace input falls back to "public"; other text is trimmed, so " abc " is
        /// stored as "abc".
        /// </summary>
        public string Community
        {
            get { return _device?.Community ?? "public"; }
            set
            {
                if (_device == null)
                    return;

                string next = string.IsNullOrWhiteSpace(value) ? "public" : value.Trim();
                if (string.Equals(_device.Community, next, StringComparison.Ordinal))
                    return;

                _device.Community = next;
                _onChanged?.Invoke();
                OnPropertyChanged(nameof(Community));
            }
        }

        public string DeviceLabel
        {
            get { return _device?.DeviceLabel ?? string.Empty; }
            set
            {
                if (_device == null)
                    return;

                string next = value != null ? value : string.Empty;
                if (string.Equals(_device.DeviceLabel, next, StringComparison.Ordinal))
                    return;

                _device.DeviceLabel = next;
                RefreshListLabel();
                _onChanged?.Invoke();
                OnPropertyChanged(nameof(DeviceLabel));
            }
        }

        /// <summary>
        /// The value is normalized by the store and compared case-insensitively, so "System" after
        /// "system" changes nothing. Toggles are rebuilt before any notification, so
        /// ShowSensorToggles is raised with the new count.
        /// </summary>
        public string TemplateId
        {
            get { return _device?.TemplateId ?? "system"; }
            set
            {
                if (_device == null)
                    return;

                string next = SnmpSettingsStore.NormalizeTemplateId(value);
                if (string.Equals(_device.TemplateId, next, StringComparison.OrdinalIgnoreCase))
                    return;

                _device.TemplateId = next;
                RebuildSensorToggles();
                _onChanged?.Invoke();
                OnPropertyChanged(nameof(TemplateId));
                OnPropertyChanged(nameof(ShowCustomFields));
                OnPropertyChanged(nameof(ShowNetworkFields));
                OnPropertyChanged(nameof(ShowSensorToggles));
                OnPropertyChanged(nameof(TemplateHint));
                OnPropertyChanged(nameof(HostLabel));
            }
        }

        /// <summary>
        /// Localized on every read; before Load a null template id is passed to the key lookup.
        /// </summary>
        public string TemplateHint
        {
            get { return Loc.Get(SnmpTemplates.GetTemplateHintKey(_device != null ? _device.TemplateId : null)); }
        }

        public string HostLabel
        {
            get { return Loc.Get(SnmpTemplates.GetHostLabelKey(_device != null ? _device.TemplateId : null)); }
        }

        /// <summary>
        /// Reads as true before Load.
        /// </summary>
        public bool PingEnabled
        {
            get { return _device == null || _device.PingEnabled; }
            set
            {
                if (_device == null || _device.PingEnabled == value)
                    return;

                _device.PingEnabled = value;
                _onChanged?.Invoke();
                OnPropertyChanged(nameof(PingEnabled));
            }
        }

        /// <summary>
        /// Normalization runs before the equality check, so two inputs that normalize to the same
        /// index raise nothing. Toggles are rebuilt because the template metrics are fetched with
        /// the device.
        /// </summary>
        public int NetworkInterfaceIndex
        {
            get { return _device != null ? _device.NetworkInterfaceIndex : 1; }
            set
            {
                if (_device == null)
                    return;

                int next = SnmpTemplates.NormalizeInterfaceIndex(value);
                if (_device.NetworkInterfaceIndex == next)
                    return;

                _device.NetworkInterfaceIndex = next;
                RebuildSensorToggles();
                _onChanged?.Invoke();
                OnPropertyChanged(nameof(NetworkInterfaceIndex));
                OnPropertyChanged(nameof(NetworkInterfaceId));
            }
        }

        /// <summary>
        /// A text view of the index, formatted and parsed with the invariant culture.
        /// </summary>
        public string NetworkInterfaceId
        {
            get
            {
                int index = _device != null ? _device.NetworkInterfaceIndex : 1;
                return index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                int parsed;
                // NumberStyles.Integer accepts surrounding whitespace and a leading sign, so " 3 "
                // parses as 3.
                if (!int.TryParse(value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out parsed))
                {
                    // Text that does not parse, such as "" or "abc", is ignored and the stored
                    // index stays unchanged.
                    return;
                }

                // Goes through the index setter, so the parsed value is normalized and both
                // properties are raised there.
                NetworkInterfaceIndex = parsed;
            }
        }

        /// <summary>
        /// CustomOid, CustomMetricName and CustomUnit each store null as empty and compare
        /// ordinally.
        /// </summary>
        public string CustomOid
        {
            get { return _device?.CustomOid ?? string.Empty; }
            set
            {
                if (_device == null)
                    return;

                string next = value != null ? value : string.Empty;
                if (string.Equals(_device.CustomOid, next, StringComparison.Ordinal))
                    return;

                _device.CustomOid = next;
                _onChanged?.Invoke();
                OnPropertyChanged(nameof(CustomOid));
            }
        }

        public string CustomMetricName
        {
            get { return _device?.CustomMetricName ?? string.Empty; }
            set
            {
                if (_device == null)
                    return;

                string next = value != null ? value : string.Empty;
                if (string.Equals(_device.CustomMetricName, next, StringComparison.Ordinal))
                    return;

                _device.CustomMetricName = next;
                _onChanged?.Invoke();
                OnPropertyChanged(nameof(CustomMetricName));
            }
        }

        public string CustomUnit
        {
            get { return _device?.CustomUnit ?? string.Empty; }
            set
            {
                if (_device == null)
                    return;

                string next = value != null ? value : string.Empty;
                if (string.Equals(_device.CustomUnit, next, StringComparison.Ordinal))
                    return;

                _device.CustomUnit = next;
                _onChanged?.Invoke();
                OnPropertyChanged(nameof(CustomUnit));
            }
        }

        /// <summary>
        /// True only when the template id equals "custom" ignoring case; false before Load.
        /// </summary>
        public bool ShowCustomFields
        {
            get { return _device != null && string.Equals(_device.TemplateId, "custom", StringComparison.OrdinalIgnoreCase); }
        }

        public bool ShowNetworkFields
        {
            get { return SnmpTemplates.UsesNetworkInterface(_device != null ? _device.TemplateId : null); }
        }

        /// <summary>
        /// Depends on the toggle count, so RebuildSensorToggles raises it after each rebuild.
        /// </summary>
        public bool ShowSensorToggles
        {
            get { return !ShowCustomFields && SensorToggles.Count > 0; }
        }

        /// <summary>
        /// Extra sensors and disabled metrics are written out before normalizing, so normalization
        /// sees the current edits. Callers get the same object Load received, not a copy.
        /// </summary>
        internal SnmpDeviceSettings ToSettings()
        {
            SyncExtraSensorsToDevice();
            SnmpSettingsStore.SyncDisabledMetricsFromToggles(_device, SensorToggles);
            SnmpSettingsStore.NormalizeDevice(_device);
            return _device;
        }

        /// <summary>
        /// A null argument is replaced by a default device. The object passed in is kept and later
        /// mutated by edits. Normalization runs first so the label, toggles, extras and validation
        /// are all built from normalized values.
        /// </summary>
        internal void Load(SnmpDeviceSettings device)
        {
            _device = device ?? SnmpSettingsStore.CreateDefaultDevice();
            SnmpSettingsStore.NormalizeDevice(_device);
            RefreshListLabel();
            RebuildSensorToggles();
            RebuildExtraSensors();
            UpdateHostValidation();
            NotifyAllProperties();
        }

        /// <summary>
        /// Toggle labels are localized when built, so the list is rebuilt. Each toggle's on/off
        /// state is read back from DisabledMetrics, which stays in sync with every toggle change,
        /// so the user's choices survive.
        /// </summary>
        internal void RefreshLocalizedText()
        {
            RefreshListLabel();
            RebuildSensorToggles();
            OnPropertyChanged(nameof(TemplateHint));
            OnPropertyChanged(nameof(HostLabel));
        }

        /// <summary>
        /// The new row is written to the device and the callback runs at once, so saved settings
        /// include it even before it is edited.
        /// </summary>
        internal void AddExtraSensor()
        {
            var item = new SnmpExtraMetricViewModel(OnExtraSensorChanged);
            ExtraSensors.Add(item);
            OnExtraSensorChanged();
        }

        /// <summary>
        /// Null or unknown rows are ignored and raise no callback.
        /// </summary>
        internal void RemoveExtraSensor(SnmpExtraMetricViewModel sensor)
        {
            if (sensor == null || !ExtraSensors.Contains(sensor))
                return;

            ExtraSensors.Remove(sensor);
            OnExtraSensorChanged();
        }

        private void OnExtraSensorChanged()
        {
            SyncExtraSensorsToDevice();
            _onChanged?.Invoke();
        }

        /// <summary>
        /// The device list is replaced by a fresh list in the same order as ExtraSensors rather
        /// than patched, so removals and reorders carry over.
        /// </summary>
        private void SyncExtraSensorsToDevice()
        {
            if (_device == null)
                return;

            _device.ExtraSensors = new System.Collections.Generic.List<SnmpExtraMetricSettings>(ExtraSensors.Count);
            for (int i = 0; i < ExtraSensors.Count; i++)
                _device.ExtraSensors.Add(ExtraSensors[i].ToSettings());
        }

        /// <summary>
        /// Clearing first keeps repeated Load calls from duplicating rows; each row reports edits
        /// through OnExtraSensorChanged.
        /// </summary>
        private void RebuildExtraSensors()
        {
            ExtraSensors.Clear();
            if (_device == null || _device.ExtraSensors == null)
                return;

            for (int i = 0; i < _device.ExtraSensors.Count; i++)
            {
                var item = new SnmpExtraMetricViewModel(OnExtraSensorChanged);
                item.LoadFrom(_device.ExtraSensors[i]);
                ExtraSensors.Add(item);
            }
        }

        private void RebuildSensorToggles()
        {
            // Handlers are detached from the old toggles before they are dropped, so discarded
            // toggles can no longer rewrite DisabledMetrics.
            foreach (SnmpSensorToggleViewModel toggle in SensorToggles)
                toggle.PropertyChanged -= OnSensorTogglePropertyChanged;

            SensorToggles.Clear();

            if (_device == null || ShowCustomFields)
            {
                OnPropertyChanged(nameof(ShowSensorToggles));
                return;
            }

            // The list is fetched with both the template id and the device, so the network
            // interface index can affect which metrics come back.
            var metrics = SnmpTemplates.GetTemplateMetrics(_device.TemplateId, _device);
            for (int i = 0; i < metrics.Count; i++)
            {
                SnmpMetricDefinition metric = metrics[i];
                // A metric is on unless its key appears in DisabledMetrics, ignoring case; a null
                // list means all are on.
                bool enabled = _device.DisabledMetrics == null ||
                               !_device.DisabledMetrics.Exists(delegate(string key)
                               {
                                   return string.Equals(key, metric.MetricKey,
                                       StringComparison.OrdinalIgnoreCase);
                               });
                // A key starting with "Snmp." is looked up through Loc.Get; any other text is
                // shown as written.
                string label = metric.LabelKey.StartsWith("Snmp.", StringComparison.Ordinal)
                    ? Loc.Get(metric.LabelKey)
                    : metric.LabelKey;

                var toggle = new SnmpSensorToggleViewModel(metric.MetricKey, label, enabled);
                // Subscribing lets a flip of any toggle rewrite the disabled-metric list
                // immediately.
                toggle.PropertyChanged += OnSensorTogglePropertyChanged;
                SensorToggles.Add(toggle);
            }

            OnPropertyChanged(nameof(ShowSensorToggles));
        }

        private void OnSensorTogglePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsEnabled changes matter. The whole disabled list is recomputed from every
            // toggle, not just the sender.
            if (string.Equals(e.PropertyName, "IsEnabled", StringComparison.Ordinal))
            {
                SnmpSettingsStore.SyncDisabledMetricsFromToggles(_device, SensorToggles);
                _onChanged?.Invoke();
            }
        }

        private void RefreshListLabel()
        {
            ListLabel = SnmpSettingsStore.ResolveDeviceListLabel(_device);
        }

        private void UpdateHostValidation()
        {
            string host = _device != null ? _device.Host : string.Empty;
            // An empty or whitespace host shows no error; a message appears only for non-empty
            // text the helper rejects.
            if (string.IsNullOrWhiteSpace(host) || SnmpHostAddressHelper.IsPlausibleHostInput(host))
            {
                HostValidationMessage = string.Empty;
                return;
            }

            HostValidationMessage = Loc.Get("Snmp.Host.Invalid");
        }

        /// <summary>
        /// ListLabel and HostValidationMessage are left out because their setters already notify
        /// when Load refreshes them.
        /// </summary>
        private void NotifyAllProperties()
        {
            OnPropertyChanged(nameof(DeviceEnabled));
            OnPropertyChanged(nameof(Host));
            OnPropertyChanged(nameof(Port));
            OnPropertyChanged(nameof(Community));
            OnPropertyChanged(nameof(DeviceLabel));
            OnPropertyChanged(nameof(TemplateId));
            OnPropertyChanged(nameof(PingEnabled));
            OnPropertyChanged(nameof(NetworkInterfaceIndex));
            OnPropertyChanged(nameof(NetworkInterfaceId));
            OnPropertyChanged(nameof(CustomOid));
            OnPropertyChanged(nameof(CustomMetricName));
            OnPropertyChanged(nameof(CustomUnit));
            OnPropertyChanged(nameof(ShowCustomFields));
            OnPropertyChanged(nameof(ShowNetworkFields));
            OnPropertyChanged(nameof(ShowSensorToggles));
            OnPropertyChanged(nameof(TemplateHint));
            OnPropertyChanged(nameof(HostLabel));
        }
    }
}

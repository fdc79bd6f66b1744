/*
 * Edits SNMP monitoring settings for a settings screen and keeps them stored and applied as the
 * user works. One shared SnmpMonitoringSettings object holds the state. Each device row is an
 * SnmpDeviceViewModel that calls back into OnDeviceChanged whenever it is edited. That callback
 * rebuilds the device list from the rows, then goes through PersistAndSync, which normalizes,
 * saves to the database, hands the settings to the owner's callback and refreshes the status line.
 * Connection, ping and interface-discovery tests run on the thread pool, and their results are
 * posted back through the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.ViewModels
{
    /// <summary>
    /// Commands are created before any selection is made, because the SelectedDevice setter raises
    /// CanExecuteChanged on them. The constructor loads and normalizes the settings but does not
    /// save them.
    /// </summary>
    public sealed class SnmpMonitorViewModel : ObservableObject
    {
        private readonly DatabaseService _database;
        private readonly SnmpMonitorService _snmp;
        private readonly Action<SnmpMonitoringSettings> _onSettingsApplied;
        /// <summary>
        /// The single settings instance that every edit mutates. PersistAndSync passes this same
        /// reference to the callback after each change.
        /// </summary>
        private SnmpMonitoringSettings _settings;
        private SnmpDeviceViewModel? _selectedDevice;
        private readonly RelayCommand _addDeviceCommand;
        private readonly RelayCommand _removeDeviceCommand;
        private readonly RelayCommand _duplicateDeviceCommand;
        private readonly RelayCommand _addExtraSensorCommand;
        private readonly RelayCommand _removeExtraSensorCommand;
        private readonly RelayCommand _testSnmpConnectionCommand;
        private readonly RelayCommand _testSnmpPingCommand;
        private readonly RelayCommand _discoverSnmpInterfacesCommand;
        private string _snmpStatusText = string.Empty;
        private string _snmpPingStatusText = string.Empty;
        /// <summary>
        /// When false, PersistAndSync does nothing. It is cleared only while demo devices are being
        /// applied, so that work is neither saved nor pushed to the callback.
        /// </summary>
        private bool _settingsReady = true;

        public SnmpMonitorViewModel(
            DatabaseService database,
            SnmpMonitorService snmp,
            SnmpMonitoringSettings? settings,
            Action<SnmpMonitoringSettings> onSettingsApplied)
        {
            _database = database;
            _snmp = snmp;
            _onSettingsApplied = onSettingsApplied;
            // A null argument falls back to the store's defaults, and both paths are normalized
            // before any view model reads them.
            _settings = settings ?? SnmpSettingsStore.CreateDefaultMonitoringSettings();
            SnmpSettingsStore.NormalizeMonitoringSettings(_settings);

            Devices = new ObservableCollection<SnmpDeviceViewModel>();
            SnmpTemplateOptions = new ObservableCollection<SnmpOptionItem>();
            SnmpPollIntervalOptions = new ObservableCollection<SnmpOptionItem>();

            _addDeviceCommand = new RelayCommand(_ => AddDevice(), null);
            _removeDeviceCommand = new RelayCommand(_ => RemoveSelectedDevice(), _ => SelectedDevice != null);
            _duplicateDeviceCommand = new RelayCommand(_ => DuplicateSelectedDevice(), _ => SelectedDevice != null);
            _addExtraSensorCommand = new RelayCommand(_ => SelectedDevice?.AddExtraSensor(), _ => SelectedDevice != null);
            _removeExtraSensorCommand = new RelayCommand(RemoveExtraSensor, parameter =>
                SelectedDevice != null && parameter is SnmpExtraMetricViewModel);
            _testSnmpConnectionCommand = new RelayCommand(_ => TestSnmpConnection(), _ => CanTestSelectedDevice());
            _testSnmpPingCommand = new RelayCommand(_ => TestSnmpPing(), _ => CanTestSelectedDevice());
            _discoverSnmpInterfacesCommand = new RelayCommand(_ => DiscoverSnmpInterfaces(), _ => CanTestSelectedDevice());

            // Options are built first and the device rows second. Selecting the first row then
            // resets the per-device status texts, and UpdateGlobalStatus sets the status line for
            // the loaded state.
            RebuildOptions();
            LoadDevicesFromSettings();
            SelectFirstDevice();
            UpdateGlobalStatus();
        }

        public ObservableCollection<SnmpDeviceViewModel> Devices { get; }

        public ObservableCollection<SnmpOptionItem> SnmpTemplateOptions { get; }

        public ObservableCollection<SnmpOptionItem> SnmpPollIntervalOptions { get; }

        public bool IsSnmpMonitoringAvailable => LicenseCapabilities.CanUseSnmpMonitoring;

        public string SnmpMonitoringLicenseToolTip => IsSnmpMonitoringAvailable
            ? Loc.Get("Snmp.Enabled.ToolTip")
            : Loc.Get("Snmp.LicenseRequired.ToolTip");

        public bool SnmpEnabled
        {
            get => _settings.Enabled;
            set
            {
                // Saving happens only on a real change, so rebinding the same value does not
                // trigger a save.
                if (_settings.Enabled == value)
                    return;

                // The value is saved before the notifications are raised. Editability and test
                // availability follow the new flag.
                _settings.Enabled = value;
                PersistAndSync();
                OnPropertyChanged(nameof(SnmpEnabled));
                OnPropertyChanged(nameof(SnmpSettingsEditable));
                RefreshTestCommands();
            }
        }

        public bool SnmpSettingsEditable => IsSnmpMonitoringAvailable && SnmpEnabled;

        public int SnmpPollIntervalSeconds
        {
            get => _settings.PollIntervalSeconds;
            set
            {
                // The value is normalized before it is compared, so any input that normalizes to
                // the current interval is a no-op and is not saved again.
                var normalized = SnmpSettingsStore.NormalizePollInterval(value);
                if (_settings.PollIntervalSeconds == normalized)
                    return;

                _settings.PollIntervalSeconds = normalized;
                PersistAndSync();
                OnPropertyChanged(nameof(SnmpPollIntervalSeconds));
                OnPropertyChanged(nameof(SnmpPollIntervalId));
            }
        }

        public string SnmpPollIntervalId
        {
            // Exposes the interval as an invariant-culture string, so it matches the Id of the
            // entries in SnmpPollIntervalOptions.
            get => SnmpSettingsStore.NormalizePollInterval(_settings.PollIntervalSeconds)
                .ToString(CultureInfo.InvariantCulture);
            set
            {
                // Text that does not parse as an integer is ignored, and the stored interval stays
                // as it was.
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
                    return;
                SnmpPollIntervalSeconds = seconds;
            }
        }

        public SnmpDeviceViewModel? SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                // Nothing happens unless the reference actually changes. Status texts are cleared
                // because they describe the previously selected device.
                if (!SetProperty(ref _selectedDevice, value))
                    return;

                _removeDeviceCommand?.RaiseCanExecuteChanged();
                _duplicateDeviceCommand?.RaiseCanExecuteChanged();
                _addExtraSensorCommand?.RaiseCanExecuteChanged();
                RefreshTestCommands();
                SnmpStatusText = string.Empty;
                SnmpPingStatusText = string.Empty;
            }
        }

        public string SnmpStatusText
        {
            // The null fallback keeps bindings from ever seeing null, although the setter already
            // stores an empty string in place of null.
            get => _snmpStatusText ?? string.Empty;
            private set
            {
                var normalized = value ?? string.Empty;
                // An ordinal comparison skips the notifications when the text is unchanged.
                // ShowSnmpStatus is raised as well because it is derived from the same field.
                if (string.Equals(_snmpStatusText, normalized, StringComparison.Ordinal))
                    return;

                _snmpStatusText = normalized;
                OnPropertyChanged(nameof(SnmpStatusText));
                OnPropertyChanged(nameof(ShowSnmpStatus));
            }
        }

        public bool ShowSnmpStatus => !string.IsNullOrWhiteSpace(_snmpStatusText);

        public string SnmpPingStatusText
        {
            get => _snmpPingStatusText ?? string.Empty;
            private set
            {
                var normalized = value ?? string.Empty;
                if (string.Equals(_snmpPingStatusText, normalized, StringComparison.Ordinal))
                    return;

                _snmpPingStatusText = normalized;
                OnPropertyChanged(nameof(SnmpPingStatusText));
                OnPropertyChanged(nameof(ShowSnmpPingStatus));
            }
        }

        public bool ShowSnmpPingStatus => !string.IsNullOrWhiteSpace(_snmpPingStatusText);

        public ICommand AddDeviceCommand => _addDeviceCommand;

        public ICommand RemoveDeviceCommand => _removeDeviceCommand;

        public ICommand DuplicateDeviceCommand => _duplicateDeviceCommand;

        public ICommand AddExtraSensorCommand => _addExtraSensorCommand;

        public ICommand RemoveExtraSensorCommand => _removeExtraSensorCommand;

        public ICommand TestSnmpConnectionCommand => _testSnmpConnectionCommand;

        public ICommand TestSnmpPingCommand => _testSnmpPingCommand;

        public ICommand DiscoverSnmpInterfacesCommand => _discoverSnmpInterfacesCommand;

        /// <summary>
        /// Option lists are rebuilt so their labels follow the new language. The interval
        /// properties are raised again so a bound selector re-reads its value against the rebuilt
        /// list.
        /// </summary>
        public void OnLanguageChanged()
        {
            RebuildOptions();
            foreach (var device in Devices)
                device.RefreshLocalizedText();
            OnPropertyChanged(nameof(SnmpPollIntervalSeconds));
            OnPropertyChanged(nameof(SnmpPollIntervalId));
            UpdateGlobalStatus();
        }

        /// <summary>
        /// Replaces the rows with fixed sample devices while saving is switched off. The finally
        /// block restores saving even if something throws. Once the flag is restored, later edits
        /// to these rows go through OnDeviceChanged like any others.
        /// </summary>
        internal void ApplyScreenshotDemoDevices()
        {
            _settingsReady = false;
            try
            {
                SnmpEnabled = true;
                Devices.Clear();
                AddScreenshotDevice("synology", "NAS01", "192.168.10.50", "DiskStation");
                AddScreenshotDevice("network", "Router", "192.168.1.1", "Fritz!Box");
                AddScreenshotDevice("printer", "Printer", "192.168.1.88", "HP LaserJet");
                SelectedDevice = Devices.Count > 0 ? Devices[0] : null;
                UpdateGlobalStatus();
            }
            finally
            {
                _settingsReady = true;
            }
        }

        /// <summary>
        /// Builds a sample device with ping enabled, interface index 1 and the store's default
        /// port, then loads it into a new row.
        /// </summary>
        private void AddScreenshotDevice(string templateId, string label, string host, string deviceLabel)
        {
            var settings = new SnmpDeviceSettings
            {
                Enabled = true,
                TemplateId = templateId,
                Host = host,
                Port = SnmpSettingsStore.DefaultPort,
                Community = "public",
                DeviceLabel = deviceLabel,
                PingEnabled = true,
                NetworkInterfaceIndex = 1
            };
            var vm = new SnmpDeviceViewModel(OnDeviceChanged);
            vm.Load(settings);
            Devices.Add(vm);
        }

        /// <summary>
        /// Both lists are cleared and refilled rather than reused, so any labels left over from a
        /// previous language are dropped.
        /// </summary>
        private void RebuildOptions()
        {
            SnmpTemplateOptions.Clear();
            foreach (var id in SnmpTemplates.AllTemplateIds)
                SnmpTemplateOptions.Add(new SnmpOptionItem(id, Loc.Get(SnmpTemplates.GetTemplateLabelKey(id))));

            SnmpPollIntervalOptions.Clear();
            foreach (var seconds in SnmpSettingsStore.ValidPollIntervalsSeconds)
            {
                // The Id is the interval in seconds written in invariant culture, which is the
                // format SnmpPollIntervalId produces and parses.
                SnmpPollIntervalOptions.Add(new SnmpOptionItem(
                    seconds.ToString(CultureInfo.InvariantCulture),
                    Loc.Format("Snmp.PollInterval.Seconds", seconds)));
            }
        }

        private void LoadDevicesFromSettings()
        {
            Devices.Clear();
            // With no stored devices the list simply stays empty and no row is selected.
            if (_settings.Devices == null)
                return;

            foreach (var d in _settings.Devices)
            {
                var vm = new SnmpDeviceViewModel(OnDeviceChanged);
                vm.Load(d);
                Devices.Add(vm);
            }
        }

        private void SelectFirstDevice()
        {
            SelectedDevice = Devices.Count > 0 ? Devices[0] : null;
        }

        /// <summary>
        /// The new row is selected before OnDeviceChanged runs, so the refreshed command states
        /// already reflect that row.
        /// </summary>
        private void AddDevice()
        {
            var defaults = SnmpSettingsStore.CreateDefaultDevice();
            var vm = new SnmpDeviceViewModel(OnDeviceChanged);
            vm.Load(defaults);
            Devices.Add(vm);
            SelectedDevice = vm;
            OnDeviceChanged();
        }

        private void RemoveSelectedDevice()
        {
            if (SelectedDevice == null)
                return;

            // The index is taken before removal so the neighbouring row can be selected next. For
            // example, removing index 2 of three rows leaves two rows, and Math.Min(2, 1) selects
            // index 1, the new last row. Removing index 0 selects the row that moved up into slot
            // 0.
            var index = Devices.IndexOf(SelectedDevice);
            Devices.Remove(SelectedDevice);
            if (Devices.Count == 0)
                SelectedDevice = null;
            else
                SelectedDevice = Devices[Math.Min(index, Devices.Count - 1)];

            OnDeviceChanged();
        }

        private void DuplicateSelectedDevice()
        {
            if (SelectedDevice == null)
                return;

            // The copy gets a new 32-hex-digit Guid Id and its own list instances. A label such as
            // "Core" becomes "Core (2)", duplicating that again gives "Core (2) (2)", and a blank
            // label stays empty.
            var source = SelectedDevice.ToSettings();
            var copy = new SnmpDeviceSettings
            {
                Id = Guid.NewGuid().ToString("N"),
                Enabled = source.Enabled,
                Host = source.Host,
                Port = source.Port,
                Community = source.Community,
                DeviceLabel = string.IsNullOrWhiteSpace(source.DeviceLabel) ? string.Empty : source.DeviceLabel.Trim() + " (2)",
                TemplateId = source.TemplateId,
                PingEnabled = source.PingEnabled,
                NetworkInterfaceIndex = source.NetworkInterfaceIndex,
                DisabledMetrics = source.DisabledMetrics != null ? new List<string>(source.DisabledMetrics) : new List<string>(),
                CustomOid = source.CustomOid,
                CustomMetricName = source.CustomMetricName,
                CustomUnit = source.CustomUnit,
                ExtraSensors = source.ExtraSensors != null
                    ? source.ExtraSensors.Select(e => new SnmpExtraMetricSettings
                    {
                        Oid = e.Oid, Name = e.Name, Unit = e.Unit, Enabled = e.Enabled
                    }).ToList()
                    : new List<SnmpExtraMetricSettings>()
            };

            var vm = new SnmpDeviceViewModel(OnDeviceChanged);
            vm.Load(copy);
            Devices.Add(vm);
            SelectedDevice = vm;
            OnDeviceChanged();
        }

        private void RemoveExtraSensor(object? parameter)
        {
            // Works only when a device is selected and the parameter is an extra-metric row, which
            // are the same conditions the command's CanExecute checks.
            if (SelectedDevice is not { } device || parameter is not SnmpExtraMetricViewModel extra)
                return;

            device.RemoveExtraSensor(extra);
        }

        /// <summary>
        /// Runs after any row edit, add, remove or duplicate. It replaces the whole stored device
        /// list with snapshots of the rows, in on-screen order, before saving.
        /// </summary>
        private void OnDeviceChanged()
        {
            _settings.Devices = Devices.Select(d => d.ToSettings()).ToList();
            PersistAndSync();
            RefreshTestCommands();
        }

        private void PersistAndSync()
        {
            if (!_settingsReady)
                return;

            // Normalization runs before every save, so out-of-range values are corrected before
            // they reach storage or the callback.
            SnmpSettingsStore.NormalizeMonitoringSettings(_settings);
            try
            {
                SnmpSettingsStore.Save(_database, _settings);
            }
            catch
            {
                // UI bleibt nutzbar, wenn Speichern kurzzeitig scheitert
            }

            // The callback and the status refresh still run when saving throws, so monitoring
            // follows the in-memory settings even if they were not stored.
            _onSettingsApplied?.Invoke(_settings);
            UpdateGlobalStatus();
        }

        private void UpdateGlobalStatus()
        {
            // Checks run in a fixed order. Monitoring that is disabled or not licensed shows no
            // text. Next comes the case with no configured devices, then a recorded success with
            // no error, then an error, and finally pending.
            if (!SnmpEnabled || !IsSnmpMonitoringAvailable)
            {
                SnmpStatusText = string.Empty;
                return;
            }

            // Only devices the store considers configured are counted. That count is shown in the
            // success and pending messages.
            var configured = _settings.Devices?.Count(SnmpSettingsStore.IsDeviceConfigured) ?? 0;
            if (configured == 0)
            {
                SnmpStatusText = Loc.Get("Snmp.Status.NoDevices");
                return;
            }

            // Success requires both a recorded success time and an empty error, so an error that
            // follows an earlier success is reported as an error.
            if (_snmp.LastSuccessUtc > DateTime.MinValue && string.IsNullOrEmpty(_snmp.LastError))
            {
                // The success time is stored in UTC and shown in local time as hours, minutes and
                // seconds.
                var time = _snmp.LastSuccessUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.CurrentCulture);
                SnmpStatusText = Loc.Format("Snmp.Status.OkMulti", configured, time);
                return;
            }

            if (!string.IsNullOrEmpty(_snmp.LastError))
            {
                SnmpStatusText = Loc.Format("Snmp.Status.Error", _snmp.LastError);
                return;
            }

            SnmpStatusText = Loc.Format("Snmp.Status.Pending", configured);
        }

        /// <summary>
        /// Testing depends on the license, a selected device and a configured host. It does not
        /// check SnmpEnabled, so tests are also offered while monitoring is switched off.
        /// </summary>
        private bool CanTestSelectedDevice()
        {
            return IsSnmpMonitoringAvailable
                && SelectedDevice != null
                && SnmpHostAddressHelper.IsConfiguredHost(SelectedDevice.Host);
        }

        /// <summary>
        /// Also refreshes the remove, duplicate and add-sensor commands, because row edits such as
        /// a host change can alter what is available.
        /// </summary>
        private void RefreshTestCommands()
        {
            _testSnmpConnectionCommand?.RaiseCanExecuteChanged();
            _testSnmpPingCommand?.RaiseCanExecuteChanged();
            _discoverSnmpInterfacesCommand?.RaiseCanExecuteChanged();
            _removeDeviceCommand?.RaiseCanExecuteChanged();
            _duplicateDeviceCommand?.RaiseCanExecuteChanged();
            _addExtraSensorCommand?.RaiseCanExecuteChanged();
        }

        private SnmpDeviceSettings? BuildSelectedDeviceSettings() => SelectedDevice?.ToSettings();

        /// <summary>
        /// The settings snapshot and the device reference are captured on the UI thread before the
        /// work is queued. The task is not awaited, and its results arrive through the dispatcher.
        /// </summary>
        private void DiscoverSnmpInterfaces()
        {
            if (!CanTestSelectedDevice())
                return;

            SnmpStatusText = Loc.Get("Snmp.Discover.Running");
            var settings = BuildSelectedDeviceSettings()!;
            var device = SelectedDevice;
            _ = Task.Run(() =>
            {
                var interfaces = _snmp.DiscoverInterfaces(settings);
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    // Results are discarded if the selection changed during discovery. In that
                    // case the selection change has already cleared the running message.
                    if (SelectedDevice == null || !ReferenceEquals(SelectedDevice, device))
                        return;

                    // The previous interface options are replaced. Each new entry's Id is the
                    // interface index in invariant culture, with a localized label built from the
                    // index and description.
                    SelectedDevice.InterfaceOptions.Clear();
                    for (var i = 0; i < interfaces.Count; i++)
                    {
                        var iface = interfaces[i];
                        var label = Loc.Format("Snmp.Interface.Item", iface.Index, iface.Description);
                        SelectedDevice.InterfaceOptions.Add(new SnmpOptionItem(
                            iface.Index.ToString(CultureInfo.InvariantCulture),
                            label));
                    }

                    if (SelectedDevice.InterfaceOptions.Count == 0)
                    {
                        SnmpStatusText = Loc.Get("Snmp.Discover.Empty");
                        return;
                    }

                    // The first discovered interface becomes the device's interface index. Its Id
                    // was written from an int, so parsing it back succeeds.
                    SelectedDevice.NetworkInterfaceIndex = int.Parse(
                        SelectedDevice.InterfaceOptions[0].Id,
                        CultureInfo.InvariantCulture);
                    SnmpStatusText = Loc.Format("Snmp.Discover.Success", SelectedDevice.InterfaceOptions.Count);
                }));
            });
        }

        /// <summary>
        /// Runs the connection test on the thread pool against a settings snapshot. The result is
        /// written to the shared status text whichever device is selected by the time it arrives.
        /// </summary>
        private void TestSnmpConnection()
        {
            if (!CanTestSelectedDevice())
                return;

            SnmpStatusText = Loc.Get("Snmp.Test.Running");
            var settings = BuildSelectedDeviceSettings()!;
            _ = Task.Run(() =>
            {
                var result = _snmp.TestConnection(settings);
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    if (result.Success)
                        SnmpStatusText = Loc.Format("Snmp.Test.Success", result.Message);
                    else
                        SnmpStatusText = Loc.Format("Snmp.Test.Failed", result.Message);
                    RefreshTestCommands();
                }));
            });
        }

        /// <summary>
        /// Works like the connection test but reports through the separate ping status text, so the
        /// two results can be shown side by side.
        /// </summary>
        private void TestSnmpPing()
        {
            if (!CanTestSelectedDevice())
                return;

            SnmpPingStatusText = Loc.Get("Snmp.Ping.Test.Running");
            var settings = BuildSelectedDeviceSettings()!;
            _ = Task.Run(() =>
            {
                var result = _snmp.TestPing(settings);
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    if (result.Success)
                        SnmpPingStatusText = Loc.Format("Snmp.Ping.Test.Success", result.Message);
                    else
                        SnmpPingStatusText = Loc.Format("Snmp.Ping.Test.Failed", result.Message);
                    RefreshTestCommands();
                }));
            });
        }
    }

    /// <summary>
    /// An id and label pair used for selector entries. ToString returns the label, so controls
    /// without a display path still show readable text.
    /// </summary>
    public sealed class SnmpOptionItem
    {
        public SnmpOptionItem(string id, string label)
        {
            Id = id ?? string.Empty;
            Label = label ?? string.Empty;
        }

        public string Id { get; }

        public string Label { get; }

        public override string ToString() => Label;
    }

    /// <summary>
    /// A toggle with a key and label. Changes raise only PropertyChanged and do not call any change
    /// callback.
    /// </summary>
    public sealed class SnmpSensorToggleViewModel : ObservableObject
    {
        private bool _isEnabled = true;

        public SnmpSensorToggleViewModel(string key, string label, bool isEnabled)
        {
            Key = key ?? string.Empty;
            Label = label ?? string.Empty;
            _isEnabled = isEnabled;
        }

        public string Key { get; }

        public string Label { get; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }
    }

    /// <summary>
    /// An editable extra metric row. Each setter calls the owner's callback only when its value
    /// actually changes, and null strings are stored as empty.
    /// </summary>
    public sealed class SnmpExtraMetricViewModel : ObservableObject
    {
        private readonly Action _onChanged;
        private bool _enabled;
        private string _oid = string.Empty;
        private string _name = string.Empty;
        private string _unit = string.Empty;

        public SnmpExtraMetricViewModel(Action onChanged)
        {
            _onChanged = onChanged;
        }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (SetProperty(ref _enabled, value))
                    _onChanged?.Invoke();
            }
        }

        public string Oid
        {
            get => _oid;
            set
            {
                if (SetProperty(ref _oid, value ?? string.Empty))
                    _onChanged?.Invoke();
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                if (SetProperty(ref _name, value ?? string.Empty))
                    _onChanged?.Invoke();
            }
        }

        public string Unit
        {
            get => _unit;
            set
            {
                if (SetProperty(ref _unit, value ?? string.Empty))
                    _onChanged?.Invoke();
            }
        }

        /// <summary>
        /// Writes the fields directly rather than through the setters, so loading raises
        /// PropertyChanged without invoking the change callback. A null item leaves the row as it
        /// was.
        /// </summary>
        internal void LoadFrom(SnmpExtraMetricSettings? item)
        {
            if (item == null)
                return;
            _enabled = item.Enabled;
            _oid = item.Oid ?? string.Empty;
            _name = item.Name ?? string.Empty;
            _unit = item.Unit ?? string.Empty;
            OnPropertyChanged(nameof(Enabled));
            OnPropertyChanged(nameof(Oid));
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Unit));
        }

        /// <summary>
        /// Builds a new settings object from the current values, with empty strings in place of
        /// null.
        /// </summary>
        internal SnmpExtraMetricSettings ToSettings() => new()
        {
            Enabled = Enabled,
            Oid = Oid ?? string.Empty,
            Name = Name ?? string.Empty,
            Unit = Unit ?? string.Empty
        };
    }
}

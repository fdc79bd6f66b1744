/*
 * Serves the main window's sensor-side actions and shutdown, plus the small option types its
 * pickers bind to. A merged snapshot of the poll caches is built for the local API, and
 * `InvokeForLocalApi` runs work on the UI dispatcher while blocking the caller. Task manager
 * metrics, the benchmark overlay windows and the process overlay rule all read view-model state
 * such as `_lastRawSamples` and `_processOverlaySettings`. Favorites, alert mutes, threshold
 * overrides and group expander state are written through `_database` only once `_settingsReady` is
 * set; before that, changes stay in memory. `PrepareForShutdown` stops timers and workers once,
 * and `Dispose` calls it before detaching static events and disposing the database last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using SensorPulse.Models;
using SensorPulse.Controls;
using SensorPulse.Services;
using SensorPulse.Helpers;
using SensorPulse.Localization;

namespace SensorPulse.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        private static readonly TimeSpan FullSensorScanInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan FullSensorScanIntervalIdle = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan FullSensorScanIntervalBackground = TimeSpan.FromSeconds(120);
        /// <summary>
        /// After the process rule acts, it waits this long before acting again, even if the watched
        /// process keeps running.
        /// </summary>
        private static readonly TimeSpan ProcessOverlayCooldown = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan OverlayToggleDebounce = TimeSpan.FromMilliseconds(350);

        /// <summary>
        /// Poll cache entries win over deferred samples on a shared key, because deferred ones are
        /// only added for keys not yet present; e.g. key "x" in both gives the poll cache value.
        /// Keys compare ordinally, so case matters. The result is a new dictionary, so the caller
        /// can read it while the caches keep changing.
        /// </summary>
        private Dictionary<string, LocalApiSensorReading> BuildLocalApiPollSnapshot()
        {
            var snapshot = new Dictionary<string, LocalApiSensorReading>(StringComparer.Ordinal);
            foreach (var kv in _pollUpdateCache)
            {
                snapshot[kv.Key] = ToLocalApiReading(kv.Value);
            }

            foreach (var kv in _deferredPollSamples)
            {
                if (!snapshot.ContainsKey(kv.Key))
                {
                    snapshot[kv.Key] = ToLocalApiReading(kv.Value);
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Only value, reading flag and severity reach the API; sensor info, timestamp, alert and
        /// history seed are dropped.
        /// </summary>
        private static LocalApiSensorReading ToLocalApiReading(PollSampleUpdate update)
        {
            return new LocalApiSensorReading
            {
                Value = update.Value,
                HasReading = update.HasReading,
                Severity = update.Severity,
            };
        }

        /// <summary>
        /// Runs a string-producing action on the UI dispatcher and hands its result back to the
        /// calling thread. A null action yields an empty string. With no dispatcher or on the UI
        /// thread it runs inline; otherwise the caller blocks until the UI thread has run it. So
        /// the UI thread must not itself be waiting on the caller.
        /// </summary>
        private string InvokeForLocalApi(Func<string> action)
        {
            if (action == null)
            {
                return string.Empty;
            }

            var dispatcher = _uiDispatcher;
            // Running inline here matters, since queuing and waiting from the UI thread would
            // leave it waiting on itself.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                return action();
            }

            // Queued and awaited rather than Dispatcher.Invoke, which the test runtime (Mono) does
            // not carry out across threads; the caller still blocks until the UI thread ran it.
            string result = null;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                // Send is the highest dispatcher priority, so the action runs ahead of normal
                // queued UI work.
                dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                {
                    try
                    {
                        result = action();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        // Setting the event in finally lets `Wait` return even when the action
                        // throws.
                        done.Set();
                    }
                }));
                done.Wait();
            }

            // `ExceptionDispatchInfo` rethrows the UI-thread exception on the caller with its
            // original stack trace.
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        private void RefreshQuicklookAndExports(IReadOnlyList<SensorSample> samples)
        {
            // Fresh samples are preferred. With a null or empty list, metrics are rebuilt from the
            // current sensor map, so quicklook values stay filled between polls.
            _quicklookMetrics = samples != null && samples.Count > 0
                ? QuicklookMetricsHelper.FromSamples(samples, Alerts.Count)
                : QuicklookMetricsHelper.FromSensorMap(_sensorMap.Values, Alerts.Count);

            // Metrics are refreshed regardless; only the CSV export depends on automation.
            if (!IsAutomationAvailable)
            {
                return;
            }

            _metricsCsvExport.TryExport(
                _metricsCsvExportSettings,
                _quicklookMetrics,
                GetLoggingSetSensors());
        }

        /// <summary>
        /// Lazy iterator, evaluated when the exporter enumerates it. It yields favorite sensors in
        /// set order and skips IDs with no live sensor in `_sensorMap`.
        /// </summary>
        private IEnumerable<SensorViewModel> GetLoggingSetSensors()
        {
            if (_favoriteSensorIds.Count == 0)
            {
                yield break;
            }

            foreach (var id in _favoriteSensorIds)
            {
                if (_sensorMap.TryGetValue(id, out var sensor) && sensor != null)
                {
                    yield return sensor;
                }
            }
        }

        private void SyncOverlayDisplayOptions()
        {
            Overlay.ShowFrametimeGraph = GameOverlayShowFrametimeGraph;
            Overlay.ShowFps1PercentLow = GameOverlayShowFps1PercentLow;
        }

        /// <summary>
        /// Checks run in order: settings loaded, rule enabled with a process name, process running,
        /// cooldown elapsed. The timestamp is stamped before acting, so the cooldown starts even
        /// when nothing changes. E.g. a match at 12:00:00 blocks further actions until 12:02:00.
        /// The rule only turns the overlay on, never off.
        /// </summary>
        private void ApplyProcessOverlayRule()
        {
            if (!_settingsReady || !_processOverlaySettings.Enabled || string.IsNullOrWhiteSpace(_processOverlaySettings.ProcessImageName))
            {
                return;
            }

            if (!ProcessPresenceHelper.IsProcessRunning(_processOverlaySettings.ProcessImageName))
            {
                return;
            }

            var now = DateTime.UtcNow;
            // `DateTime.MinValue` marks that the rule has never acted, so the first match skips
            // the cooldown.
            if (_lastProcessOverlayActionUtc != DateTime.MinValue && now - _lastProcessOverlayActionUtc < ProcessOverlayCooldown)
            {
                return;
            }

            _lastProcessOverlayActionUtc = now;

            // The overlay is enabled only when the license allows it; otherwise the profile switch
            // below may still happen.
            if (_processOverlaySettings.EnableOverlay && !GameOverlayEnabled && LicenseCapabilities.CanUseOverlay)
            {
                GameOverlayEnabled = true;
            }

            // The parse ignores case, and `None`, an unparsable ID or the already active profile
            // all leave the profile alone.
            if (Enum.TryParse<MonitoringProfileId>(_processOverlaySettings.ProfileId, true, out var profileId) &&
                profileId != MonitoringProfileId.None &&
                profileId != _activeMonitoringProfile)
            {
                ApplyMonitoringProfile(profileId, true);
            }
        }

        /// <summary>
        /// True when any enabled rule has type Temperature, action SwitchProfile and the Quiet
        /// profile as parameter. Threshold, comparison and Id are not checked, so a user-made rule
        /// with those three fields also counts.
        /// </summary>
        private bool HasEnabledHighTemperatureRule()
        {
            foreach (var rule in _ruleEngine.Rules)
            {
                if (!rule.Enabled)
                {
                    continue;
                }

                if (!string.Equals(rule.SensorType, "Temperature", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.Equals(rule.Action, "SwitchProfile", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (string.Equals(rule.ActionParameter, MonitoringProfileId.Quiet.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every rule matching Temperature, SwitchProfile and Quiet is removed, whatever its Id or
        /// Enabled flag. When enabled, a single rule is added that switches to Quiet when a
        /// temperature exceeds 88. The property change notice lets bindings re-read the toggle.
        /// </summary>
        private void SetHighTemperatureRule(bool enabled)
        {
            // Edits go to a copy, so the engine's list is only replaced through `SaveRules`.
            var rules = new List<MonitoringRule>(_ruleEngine.Rules);
            rules.RemoveAll(rule =>
                string.Equals(rule.SensorType, "Temperature", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(rule.Action, "SwitchProfile", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(rule.ActionParameter, MonitoringProfileId.Quiet.ToString(), StringComparison.OrdinalIgnoreCase));

            if (enabled)
            {
                rules.Add(new MonitoringRule
                {
                    Id = "auto-quiet-high-temp",
                    Enabled = true,
                    SensorType = "Temperature",
                    Comparison = "GreaterThan",
                    Threshold = 88,
                    Action = "SwitchProfile",
                    ActionParameter = MonitoringProfileId.Quiet.ToString(),
                });
            }

            _ruleEngine.SaveRules(rules);
            OnPropertyChanged(nameof(AutoQuietOnHighTemperature));
        }

        /// <summary>
        /// `BeginInvoke` queues the status text update for the UI thread without making the raising
        /// thread wait.
        /// </summary>
        private void OnHardwareReadTimedOut(int timeoutMs)
        {
            _uiDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                TrayStatusText = Loc.Format("Main.HardwareRead.Timeout", timeoutMs);
            }));
        }

        public BenchmarkOverlayViewModel BenchmarkOverlay { get; }

        /// <summary>
        /// Both windows are created on first use and reused afterwards. Returns the GL control when
        /// `TryEnsureGlControl` succeeds, and null when it fails or any step throws; the error is
        /// logged.
        /// </summary>
        public SensorPulse.Controls.GpuStressGlControl TryShowBenchmarkOverlay()
        {
            try
            {
                if (_benchmarkOverlayWindow == null)
                {
                    _benchmarkOverlayWindow = new BenchmarkOverlayWindow();
                }

                if (_benchmarkStatsOverlayWindow == null)
                {
                    _benchmarkStatsOverlayWindow = new BenchmarkStatsOverlayWindow(BenchmarkOverlay);
                }

                _benchmarkOverlayWindow.ShowOverlay();
                _benchmarkStatsOverlayWindow.ShowStats();
                return _benchmarkOverlayWindow.TryEnsureGlControl() ? _benchmarkOverlayWindow.GlControl : null;
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError(ex, "Failed to show benchmark overlay.", nameof(MainViewModel));
                return null;
            }
        }

        public void HideBenchmarkOverlay()
        {
            try
            {
                _benchmarkOverlayWindow?.HideOverlay();
                _benchmarkStatsOverlayWindow?.HideStats();
            }
            catch
            {
                // ignore hide failures
            }
        }

        /// <summary>
        /// Hides first, then closes and clears both fields, so a later show builds new windows.
        /// </summary>
        private void CloseBenchmarkOverlays()
        {
            HideBenchmarkOverlay();
            try
            {
                _benchmarkOverlayWindow?.Close();
                _benchmarkOverlayWindow = null;
                _benchmarkStatsOverlayWindow?.Close();
                _benchmarkStatsOverlayWindow = null;
            }
            catch
            {
                // ignore close failures during shutdown
            }
        }

        /// <summary>
        /// Passes the values straight through to the overlay view model; nullable loads and
        /// temperatures stand for readings that may be absent.
        /// </summary>
        public void UpdateBenchmarkOverlay(
            double elapsedSeconds,
            double progressPercent,
            double fps,
            double avgFps,
            double? gpuLoad,
            double? cpuLoad,
            double? gpuTemp,
            double? cpuTemp,
            double peakGpuTemp,
            double peakCpuTemp,
            bool liteMode)
        {
            BenchmarkOverlay.Update(
                elapsedSeconds,
                progressPercent,
                fps,
                avgFps,
                gpuLoad,
                cpuLoad,
                gpuTemp,
                cpuTemp,
                peakGpuTemp,
                peakCpuTemp,
                liteMode);
        }

        /// <summary>
        /// Delegates are passed rather than values, so the task manager reads current samples every
        /// time it asks.
        /// </summary>
        public TaskManagerViewModel CreateTaskManagerViewModel()
        {
            return new TaskManagerViewModel(
                GetGpuLoadForTaskManager,
                CreateTaskManagerPerformanceShellViewModel);
        }

        /// <summary>The defaults serve the website screenshot, which opens the CPU page with demo data.</summary>
        public TaskManagerPerformanceShellViewModel CreateTaskManagerPerformanceShellViewModel(
            int processCount,
            int threadCount,
            int handleCount,
            TaskManagerPerformancePage initialPage = TaskManagerPerformancePage.Cpu,
            bool screenshotDemoMode = true)
        {
            // Only the CPU and GPU pages receive sensor callbacks; memory, disk, network and
            // startup pages are built with no arguments.
            return new TaskManagerPerformanceShellViewModel(
                initialPage,
                CreateTaskManagerCpuPerformanceViewModel(processCount, threadCount, handleCount),
                new TaskManagerMemoryPerformanceViewModel(),
                new TaskManagerDiskPerformanceViewModel(),
                new TaskManagerGpuPerformanceViewModel(GetTaskManagerGpuSensorMetrics),
                new TaskManagerNetworkPerformanceViewModel(),
                new TaskManagerStartupAppsViewModel(),
                screenshotDemoMode);
        }

        public TaskManagerCpuPerformanceViewModel CreateTaskManagerCpuPerformanceViewModel(
            int processCount,
            int threadCount,
            int handleCount)
        {
            return new TaskManagerCpuPerformanceViewModel(
                GetTaskManagerCpuSensorMetrics,
                processCount,
                threadCount,
                handleCount);
        }

        /// <summary>
        /// Temperature comes from `OverlayMetricsPicker`. The clock value is the largest reading
        /// among CPU sensors whose type is Clock or whose name mentions frequency or clock. E.g.
        /// cores at 4200 and 4650 and a bus clock at 100 give 4650. Reading `_lastRawSamples` once
        /// into a local keeps the loop on one list.
        /// </summary>
        private TaskManagerCpuSensorMetrics GetTaskManagerCpuSensorMetrics()
        {
            var raw = _lastRawSamples;
            if (raw == null || raw.Count == 0)
            {
                return TaskManagerCpuSensorMetrics.Empty;
            }

            var metrics = OverlayMetricsPicker.Pick(raw);
            double? maxCorePeakMhz = null;

            for (int i = 0; i < raw.Count; i++)
            {
                var s = raw[i];
                // Null entries, entries without info and NaN values are skipped, so they never
                // become the maximum.
                if (s?.Info == null || double.IsNaN(s.Value))
                {
                    continue;
                }

                if (!string.Equals(s.Info.HardwareType, "Cpu", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var sensorType = s.Info.SensorType ?? string.Empty;
                var name = s.Info.Name ?? string.Empty;
                var isClockSensor =
                    string.Equals(sensorType, "Clock", StringComparison.OrdinalIgnoreCase) ||
                    name.IndexOf("frequency", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("clock", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Core Frequency", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!isClockSensor)
                {
                    continue;
                }

                // The first qualifying value seeds the maximum; with none found the result stays
                // null.
                if (!maxCorePeakMhz.HasValue || s.Value > maxCorePeakMhz.Value)
                {
                    maxCorePeakMhz = s.Value;
                }
            }

            return new TaskManagerCpuSensorMetrics
            {
                CpuTemperatureC = metrics.CpuTemp,
                MaxCoreFrequencyMhz = maxCorePeakMhz,
            };
        }

        /// <summary>
        /// Takes load and temperature from `OverlayMetricsPicker`. The adapter name comes from the
        /// first GPU sample with a non-blank hardware name. Memory comes from Data or SmallData
        /// sensors on hardware whose type contains Gpu or Graphics. Later matches overwrite earlier
        /// ones, so the last matching sensor in the list wins.
        /// </summary>
        private TaskManagerGpuSensorMetrics GetTaskManagerGpuSensorMetrics()
        {
            var raw = _lastRawSamples;
            if (raw == null || raw.Count == 0)
            {
                return TaskManagerGpuSensorMetrics.Empty;
            }

            var metrics = OverlayMetricsPicker.Pick(raw);
            string adapterName = null;
            double? dedicatedUsedMb = null;
            double? dedicatedTotalMb = null;

            for (int i = 0; i < raw.Count; i++)
            {
                var s = raw[i];
                if (s?.Info == null || double.IsNaN(s.Value))
                {
                    continue;
                }

                var hardwareType = s.Info.HardwareType ?? string.Empty;
                if (hardwareType.IndexOf("Gpu", StringComparison.OrdinalIgnoreCase) < 0 &&
                    hardwareType.IndexOf("Graphics", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                // Set before the sensor type filter, so any GPU sensor, not only memory ones, can
                // supply the name.
                if (string.IsNullOrWhiteSpace(adapterName))
                {
                    adapterName = s.Info.HardwareName;
                }

                var sensorType = s.Info.SensorType ?? string.Empty;
                var name = s.Info.Name ?? string.Empty;
                if (!string.Equals(sensorType, "Data", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(sensorType, "SmallData", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Total is tested first, so a name such as "Dedicated Memory Total" counts as the
                // total, not as used.
                if (name.IndexOf("Total", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    dedicatedTotalMb = s.Value;
                    continue;
                }

                if (name.IndexOf("Used", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Dedicated", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    dedicatedUsedMb = s.Value;
                }
            }

            return new TaskManagerGpuSensorMetrics
            {
                GpuName = adapterName,
                GpuLoadPercent = metrics.GpuLoad,
                GpuTemperatureC = metrics.GpuTemp,
                DedicatedMemoryUsedMb = dedicatedUsedMb,
                DedicatedMemoryTotalMb = dedicatedTotalMb,
            };
        }

        public SensorPulse.Services.FanCurveAutoService FanCurveAuto => _fanCurveAuto;

        public SensorPulse.Services.AlertService AlertsService => _alerts;

        public SensorPulse.Services.DatabaseService Database => _database;

        /// <summary>
        /// Type thresholds load first, then mutes, then per-sensor overrides, and sensor flags are
        /// synced last so they reflect the reloaded mutes.
        /// </summary>
        public void ReloadAlertSettings()
        {
            AlertThresholdStore.LoadInto(_alerts, _database);
            _alerts.ApplyMutedSensors(MutedAlertsStore.Load(_database));
            _alerts.ApplySensorOverrides(SensorThresholdOverrideStore.Load(_database));
            SyncSensorMutedState();
        }

        /// <summary>
        /// The alert service holds mute state; this copies it onto each listed sensor view model.
        /// </summary>
        private void SyncSensorMutedState()
        {
            foreach (var sensor in Sensors)
            {
                sensor.IsAlertsMuted = _alerts.IsMuted(sensor.Identifier);
            }
        }

        /// <summary>
        /// Null when no samples exist yet, so the task manager can show no GPU load instead of
        /// zero.
        /// </summary>
        private double? GetGpuLoadForTaskManager()
        {
            var raw = _lastRawSamples;
            if (raw == null || raw.Count == 0)
            {
                return null;
            }

            var metrics = OverlayMetricsPicker.Pick(raw);
            return metrics.GpuLoad;
        }

        /// <summary>
        /// Non-sensor parameters are ignored. The set and the sensor flag flip together, and groups
        /// are rebuilt so the favorites group follows. Before settings are ready, the change stays
        /// in memory only.
        /// </summary>
        public void ToggleFavoriteSensor(object parameter)
        {
            if (!(parameter is SensorViewModel sensor))
            {
                return;
            }

            if (_favoriteSensorIds.Contains(sensor.Identifier))
            {
                _favoriteSensorIds.Remove(sensor.Identifier);
                sensor.IsFavorite = false;
            }
            else
            {
                _favoriteSensorIds.Add(sensor.Identifier);
                sensor.IsFavorite = true;
            }

            RebuildSensorGroups();

            if (_settingsReady)
            {
                PersistFavoriteSensors();
            }
        }

        public void CopySensorIdentifier(object parameter)
        {
            // Null or empty identifiers are ignored, so nothing empty reaches the clipboard.
            if (!(parameter is SensorViewModel sensor) || string.IsNullOrEmpty(sensor.Identifier))
            {
                return;
            }

            try
            {
                System.Windows.Clipboard.SetText(sensor.Identifier);
            }
            catch
            {
                // Ignore clipboard failures (e.g. another app holds the clipboard).
            }
        }

        public void ToggleMuteSensorAlerts(object parameter)
        {
            if (!(parameter is SensorViewModel sensor) || string.IsNullOrEmpty(sensor.Identifier))
            {
                return;
            }

            // The new state is read from the alert service, not the view model flag, so the
            // service stays authoritative.
            bool muted = !_alerts.IsMuted(sensor.Identifier);
            _alerts.SetMuted(sensor.Identifier, muted);
            sensor.IsAlertsMuted = muted;

            if (_settingsReady)
            {
                // The saved list is rebuilt from the `IsAlertsMuted` flags of the sensors in
                // `Sensors`.
                var mutedIds = Sensors
                    .Where(s => s.IsAlertsMuted)
                    .Select(s => s.Identifier);
                MutedAlertsStore.Save(_database, mutedIds);
            }
        }

        /// <summary>
        /// Starts from the sensor's own override, then from a copy of its type threshold, else from
        /// a zero threshold with `LowerIsWorse` false. Cancelling the modal dialog returns without
        /// saving. On OK, the edited threshold is stored as an override in the alert service and
        /// the database.
        /// </summary>
        public void EditSensorThreshold(object parameter)
        {
            if (!(parameter is SensorViewModel sensor))
            {
                return;
            }

            var threshold = _alerts.GetSensorOverride(sensor.Identifier);
            if (threshold == null)
            {
                threshold = _alerts.GetThreshold(sensor.SensorType);
                if (threshold == null)
                {
                    threshold = new SensorThreshold(sensor.SensorType, 0, 0, false);
                }
                else
                {
                    // Copying, hysteresis included, keeps the shared type threshold from being
                    // changed by edits made in the dialog.
                    threshold = new SensorThreshold(threshold.SensorType, threshold.WarningValue, threshold.CriticalValue, threshold.LowerIsWorse)
                    {
                        WarningHysteresis = threshold.WarningHysteresis,
                        CriticalHysteresis = threshold.CriticalHysteresis,
                    };
                }
            }

            var displayTitle = Loc.Format("Thresholds.SensorOverride.Title", sensor.Name, sensor.HardwareName);
            var item = new ThresholdItemViewModel(threshold, displayTitle);
            var mainWindow = Application.Current?.MainWindow;
            var editor = new ThresholdEditWindow(item)
            {
                Owner = mainWindow,
            };

            if (editor.ShowDialog() != true)
            {
                return;
            }

            var updated = item.ToModel();
            // The override is keyed by the sensor identifier, which is written into `SensorType`
            // in place of the type name.
            updated.SensorType = sensor.Identifier;
            _alerts.SetSensorOverride(sensor.Identifier, updated);
            SensorThresholdOverrideStore.SetOverride(_database, sensor.Identifier, updated);
        }

        /// <summary>
        /// The set is cleared first. If deserializing fails partway, IDs added before the failure
        /// stay. Every listed sensor then gets its favorite and muted flags refreshed.
        /// </summary>
        private void LoadFavoriteSensorsFromDatabase()
        {
            _favoriteSensorIds.Clear();

            try
            {
                var serialized = _database.GetSetting("FavoriteSensors", null);
                foreach (var id in FavoriteSensorsSerializer.Deserialize(serialized))
                {
                    _favoriteSensorIds.Add(id);
                }
            }
            catch
            {
                // Ignore favorites restore failures to keep startup resilient.
            }

            foreach (var sensor in Sensors)
            {
                sensor.IsFavorite = _favoriteSensorIds.Contains(sensor.Identifier);
                sensor.IsAlertsMuted = _alerts.IsMuted(sensor.Identifier);
            }
        }

        private void PersistFavoriteSensors()
        {
            try
            {
                // Writes the whole favorites set under one key, the same key the loader reads.
                _database.SetSetting("FavoriteSensors", FavoriteSensorsSerializer.Serialize(_favoriteSensorIds));
            }
            catch
            {
                // Ignore favorites persistence failures to keep sensor UI responsive.
            }
        }

        /// <summary>
        /// Unknown or empty hardware names count as expanded. The cache loads on first access and
        /// is keyed by `GroupExpandedKeyPrefix` plus the hardware name.
        /// </summary>
        public bool GetGroupExpanded(string hardwareName)
        {
            if (string.IsNullOrEmpty(hardwareName))
            {
                return true;
            }

            EnsureGroupExpandedCacheLoaded();

            string key = GroupExpandedKeyPrefix + hardwareName;
            if (_groupExpandedCache.TryGetValue(key, out bool expanded))
            {
                return expanded;
            }

            return true;
        }

        /// <summary>
        /// The cache updates even before settings are ready, but the database write waits for
        /// `_settingsReady`. Expanding a group fills in its deferred sensors unless hydration is
        /// suppressed, e.g. during a rebuild.
        /// </summary>
        public void SetGroupExpanded(string hardwareName, bool expanded)
        {
            if (string.IsNullOrEmpty(hardwareName))
            {
                return;
            }

            EnsureGroupExpandedCacheLoaded();

            string key = GroupExpandedKeyPrefix + hardwareName;
            _groupExpandedCache[key] = expanded;

            if (_settingsReady)
            {
                try
                {
                    _database.SetSetting(key, expanded ? "1" : "0");
                }
                catch
                {
                    // ignore persistence failures for UI-only state
                }
            }

            if (expanded && !_suppressGroupExpandHydration)
            {
                HydrateDeferredSensorsForExpanderKey(hardwareName);
            }
        }

        /// <summary>
        /// Any stored value other than "0", e.g. "1" or "true", counts as expanded. If the read
        /// fails, the cache starts empty, so every group shows expanded. The loaded flag is set
        /// either way, so a failed load is not retried.
        /// </summary>
        private void LoadGroupExpandedCache()
        {
            try
            {
                var rows = _database.GetSettingsWithPrefix(GroupExpandedKeyPrefix);
                _groupExpandedCache = new Dictionary<string, bool>(rows.Count, StringComparer.Ordinal);
                foreach (var kv in rows)
                {
                    _groupExpandedCache[kv.Key] = kv.Value != "0";
                }
            }
            catch
            {
                _groupExpandedCache = new Dictionary<string, bool>(StringComparer.Ordinal);
            }

            _groupExpandedCacheLoaded = true;
        }

        private void EnsureGroupExpandedCacheLoaded()
        {
            if (!_groupExpandedCacheLoaded)
            {
                LoadGroupExpandedCache();
            }
        }

        /// <summary>
        /// `CompareExchange` lets only the first call run, which makes later calls, including the
        /// one from `Dispose`, no-ops. Pending and active refresh flags are reset before the
        /// command state is raised, so the refresh command shows as idle. Queued UI updates and log
        /// entries are flushed last.
        /// </summary>
        public void PrepareForShutdown()
        {
            // Stop background timers and the hardware worker thread first so no poll refresh
            // dispatches to the UI after the main window has been torn down.
            if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0)
            {
                return;
            }

            // `Change(Infinite, Infinite)` stops the threading timer without disposing it;
            // `Dispose` frees it later.
            _pollScheduleTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _uiRefreshTimer?.Stop();
            _countdownTimer?.Stop();
            _searchDebounceTimer?.Stop();
            _scheduledTasks?.Stop();
            try
            {
                EngineFanControlInterop.ReleaseAllFanControl();
            }
            catch
            {
                // best-effort
            }
            _localApi?.Stop();
            _aktivhalter?.Dispose();
            _gameOverlayRefresh?.Stop();
            _watchdog?.Dispose();
            _hardware?.PrepareForShutdown();

            Interlocked.Exchange(ref _autoPollPending, 0);
            Interlocked.Exchange(ref _manualRefreshPending, 0);
            Interlocked.Exchange(ref _manualRefreshActive, 0);
            RaiseManualRefreshCommandState();

            FlushPendingUiUpdate();
            ApplicationLogger.FlushPendingEntries();

        }

        /// <summary>
        /// Child view models are disposed first, then shutdown and retention saving run. Handlers
        /// on static events are detached, since those events would otherwise keep this instance
        /// reachable. The database is disposed last, after the steps that may still write to it.
        /// </summary>
        public void Dispose()
        {
            _toolsViewModel?.Dispose();
            _taskManagerViewModel?.Dispose();
            PrepareForShutdown();
            PersistRetentionDays();
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            LanguagePackService.PacksChanged -= OnLanguagePacksChanged;
            HardwareMonitorService.ReadTimedOut -= OnHardwareReadTimedOut;
            LocalSensorApiActivityTracker.ActivityRecorded -= OnCompanionApiActivityRecorded;
            _pollScheduleTimer?.Dispose();
            _gameOverlayRefresh?.Dispose();
            // Closes the benchmark windows only when one of the handle fields is set.
            if (_benchmarkOverlayWindowHandle != null || _benchmarkStatsOverlayWindowHandle != null)
                CloseBenchmarkOverlays();
            if (_overlayViewModel != null)
                DisposeGameOverlayViewModel();
            BenchmarkOverlay.Dispose();
            _scheduledTasks?.Dispose();
            _snmp?.Dispose();
            _hardware?.Dispose();
            _database?.Dispose();
        }

        /// <summary>
        /// Holds one sensor group while groups are built; `DeferredCount` is the only member that
        /// can change after construction.
        /// </summary>
        private sealed class GroupBuildState
        {
            public GroupBuildState(
                string expanderKey,
                string displayName,
                string groupKey,
                bool isFavorites,
                List<SensorViewModel> sensors,
                int deferredCount)
            {
                ExpanderKey = expanderKey;
                DisplayName = displayName;
                GroupKey = groupKey;
                IsFavorites = isFavorites;
                Sensors = sensors;
                DeferredCount = deferredCount;
            }

            public string ExpanderKey { get; }
            public string DisplayName { get; }
            public string GroupKey { get; }
            public bool IsFavorites { get; }
            public List<SensorViewModel> Sensors { get; }
            public int DeferredCount { get; set; }
        }

        /// <summary>
        /// Plain field holder for one poll cycle's outputs; it has no logic, so the code that fills
        /// it decides which fields are set.
        /// </summary>
        private sealed class PollCycleResult
        {
            public List<PollSampleUpdate> Updates;
            public List<SensorReading> ReadingsToSave;
            public HashSet<string> SeenSensorIds;
            public List<SensorReading> NewSensorKeys;
            public List<SensorReading> PendingHistorySeedKeys;
            public List<SensorSample> RawSamples;
            public DateTime Timestamp;
            public bool VisibleGroupsOnlyUiUpdate;
            public bool IsFullScan;
            public HashSet<string> ManualRefreshTargetIds;
        }

        /// <summary>
        /// Entry type of `_pollUpdateCache` and `_deferredPollSamples`; the local API sees only its
        /// value, reading flag and severity.
        /// </summary>
        private sealed class PollSampleUpdate
        {
            public SensorInfo Info;
            public double Value;
            public bool HasReading;
            public SensorSeverity Severity;
            public DateTime Timestamp;
            public AlertEntry LoggedAlert;
            public List<SensorReading> HistorySeed;
            public bool SkipMonitoring;
        }
    }

    public partial class MainViewModel
    {
        /// <summary>
        /// Retention choices in days (1, 7, 30, 365), each paired with the localization key of its
        /// label.
        /// </summary>
        private static readonly (string LabelKey, int Days)[] RetentionPresetDefinitions =
        {
            ("Main.Retention.Preset1", 1),
            ("Main.Retention.Preset2", 7),
            ("Main.Retention.Preset3", 30),
            ("Main.Retention.Preset4", 365),
        };

        /// <summary>
        /// Refresh intervals in seconds; the 0 entry carries the Disabled label, and the rest run
        /// from 3 seconds to 5 minutes.
        /// </summary>
        private static readonly (string LabelKey, double Seconds)[] RefreshOptionDefinitions =
        {
            ("Main.Refresh.Disabled", 0),
            ("Main.Refresh.3Seconds", 3),
            ("Main.Refresh.5Seconds", 5),
            ("Main.Refresh.10Seconds", 10),
            ("Main.Refresh.30Seconds", 30),
            ("Main.Refresh.1Minute", 60),
            ("Main.Refresh.5Minutes", 300),
        };

        /// <summary>
        /// `None` is first, so it is the default value of the enum.
        /// </summary>
        private enum SummaryTileBucket
        {
            None,
            ActiveNormal,
            ActiveWarning,
            ActiveCritical,
            Paused,
        }
    }

    /// <summary>
    /// `Label` is looked up on every read, and `ToString` returns it, so a picker shows text in the
    /// current language.
    /// </summary>
    public sealed class MonitoringProfileOption
    {
        public MonitoringProfileOption(MonitoringProfileId id, string nameKey)
        {
            Id = id;
            NameKey = nameKey;
        }

        public MonitoringProfileId Id { get; }
        public string NameKey { get; }
        public string Label => Loc.Get(NameKey);

        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>
    /// `Label` is taken from the language pack display name for the language's folder; `LabelKey`
    /// is stored but not used by `Label`.
    /// </summary>
    public class LanguageOption
    {
        public LanguageOption(AppLanguage language, string labelKey)
        {
            Language = language;
            LabelKey = labelKey;
        }

        public AppLanguage Language { get; }
        public string LabelKey { get; }
        public string Label => LanguagePackConfig.GetDisplayName(LocalizationService.GetLanguageFolder(Language));

        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>
    /// Pairs a retention day count with its localized label; `ToString` returns the label for
    /// display.
    /// </summary>
    public class RetentionPresetOption
    {
        public RetentionPresetOption(string labelKey, int days)
        {
            LabelKey = labelKey;
            Days = days;
        }

        public string LabelKey { get; }
        public int Days { get; }
        public string Label => Loc.Get(LabelKey);

        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>
    /// Pairs a refresh interval in seconds with its localized label; 0 seconds is the disabled
    /// choice.
    /// </summary>
    public class RefreshOption
    {
        public RefreshOption(string labelKey, double seconds)
        {
            LabelKey = labelKey;
            Seconds = seconds;
        }

        public string LabelKey { get; }
        public double Seconds { get; }
        public string Label => Loc.Get(LabelKey);

        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>
    /// Pairs an integer mode with its localized label, looked up on each read.
    /// </summary>
    public sealed class AktivhalterMethodOption
    {
        public AktivhalterMethodOption(int mode, string labelKey)
        {
            Mode = mode;
            LabelKey = labelKey;
        }

        public int Mode { get; }
        public string LabelKey { get; }
        public string Label => Loc.Get(LabelKey);

        public override string ToString()
        {
            return Label;
        }
    }
}

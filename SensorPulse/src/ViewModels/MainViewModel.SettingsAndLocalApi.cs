/*
 * Drives the poll countdown, builds the child view models for history, SQL admin, tools and the
 * system report, and runs settings export, import and factory reset. It also applies monitoring
 * profiles, refreshes smart tips after full scans, and manages the local sensor API and the
 * Aktivhalter settings. Shared state ties these together: `_countdownTimer` and `_nextPollDue` for
 * the countdown, cached display strings that suppress redundant notifications,
 * `_activeMonitoringProfile` with its rebuilt option list, and `_localApiSettings`, which the
 * start, token and connection-test paths all read. The local API handlers handed to
 * `_localApi.Start` are the `BuildLocalApi*Json` methods, and each one wraps its work in
 * `InvokeForLocalApi`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Arms the countdown only when monitoring, auto refresh and sensor readiness are all true;
        /// in any other state it stops the timer and raises notifications so the bound countdown
        /// properties re-evaluate to their idle form.
        /// </summary>
        private void ArmNextPollCountdown()
        {
            if (IsMonitoring && IsAutoRefreshEnabled && AreSensorsReadyForRefresh)
            {
                double seconds = GetEffectivePollSeconds();
                // The deadline is recomputed on every call, so each re-arm pushes it forward; with
                // an effective interval of 3 seconds the next poll is due 3 seconds from this
                // call.
                _nextPollDue = DateTime.Now.AddSeconds(seconds);
                UpdateNextPollCountdownDisplay();
                // An already running timer is left alone; only a stopped timer is started here.
                if (!_countdownTimer.IsEnabled)
                {
                    _countdownTimer.Start();
                }
            }
            else
            {
                // No display cache is updated on this branch, so the three notifications are
                // raised unconditionally to let the bindings read the idle values.
                _countdownTimer.Stop();
                OnPropertyChanged(nameof(NextUpdateDisplay));
                OnPropertyChanged(nameof(NextUpdateStatusText));
                OnPropertyChanged(nameof(ShowNextUpdateStatusInFooter));
            }
        }

        /// <summary>
        /// Compares the freshly computed texts against the cached last values with ordinal
        /// comparison and raises PropertyChanged only for texts that actually changed, so frequent
        /// timer ticks with identical text cause no rebinding; when monitoring is off it returns
        /// without touching the caches.
        /// </summary>
        private void UpdateNextPollCountdownDisplay()
        {
            if (!IsMonitoring)
            {
                return;
            }

            // Each computed property is read once, and the same string is both compared and
            // cached.
            string nextUpdate = NextUpdateDisplay;
            string countdown = NextUpdateStatusText;
            if (!string.Equals(nextUpdate, _lastNextUpdateDisplay, StringComparison.Ordinal))
            {
                _lastNextUpdateDisplay = nextUpdate;
                OnPropertyChanged(nameof(NextUpdateDisplay));
            }

            if (!string.Equals(countdown, _lastNextUpdateStatusText, StringComparison.Ordinal))
            {
                _lastNextUpdateStatusText = countdown;
                OnPropertyChanged(nameof(NextUpdateStatusText));
                // Footer visibility is derived from the status text, so it is notified together
                // with it.
                OnPropertyChanged(nameof(ShowNextUpdateStatusInFooter));
            }
        }


        /// <summary>
        /// Builds the sensor list for the history view from monitored sensors, and drops inactive
        /// ones unless ShowInactiveSensors is set. Energy cost entries are appended only when
        /// readings are saved to the database, and the whole list is sorted by display name in the
        /// current culture; a non-empty identifier preselects the sensor whose Identifier matches
        /// it exactly, and an unknown identifier leaves nothing preselected.
        /// </summary>
        public HistoryViewModel CreateHistoryViewModel(string initialSensorIdentifier = null)
        {
            // Runs first so that Sensors may be filled by a one-off poll before the option list is
            // taken from it.
            EnsureAdminDiagnosticsReady();
            var sensorOptions = Sensors
                .Where(s => s.IsMonitoringEnabled && (ShowInactiveSensors || !s.IsInactive))
                .Select(s => new SensorOption(s.Identifier, s.Name, s.HardwareName, s.Info.Unit, s.SensorType, s.Info.HardwareType))
                .ToList();
            if (SaveReadingsToDatabase)
            {
                // All energy cost entries share one localized hardware name and the fixed hardware
                // type "EnergyCost".
                string energyHardwareName = Loc.Get("EnergyCost.History.HardwareName");
                foreach (EnergyCostHistoryHelper.SensorDefinition definition in EnergyCostHistoryHelper.SensorDefinitions)
                {
                    sensorOptions.Add(new SensorOption(definition.Identifier, Loc.Get(definition.NameKey), energyHardwareName, definition.Unit, definition.SensorType, "EnergyCost"));
                }
            }

            // Sorting happens after the energy entries are appended, so they are interleaved with
            // real sensors by name instead of trailing them.
            sensorOptions = sensorOptions.OrderBy(o => o.DisplayName, StringComparer.CurrentCulture).ToList();

            var historyViewModel = new HistoryViewModel(_database, sensorOptions, _retentionDays);
            if (!string.IsNullOrEmpty(initialSensorIdentifier))
            {
                SensorOption match = sensorOptions.FirstOrDefault(s => s.Identifier == initialSensorIdentifier);
                if (match != null)
                {
                    historyViewModel.PrepareInitialSensor(match);
                }
            }

            return historyViewModel;
        }

        public SqlAdminViewModel CreateSqlAdminViewModel()
        {
            return new SqlAdminViewModel(_database, _scheduledTasks);
        }

        public ToolsViewModel CreateToolsViewModel()
        {
            EnsureAdminDiagnosticsReady();
            return new ToolsViewModel(this, _database, _alerts, _hardware);
        }

        /// <summary>
        /// Returns at once when the license is unlocked, the admin feature is unavailable or
        /// Sensors already holds entries. Otherwise it starts the hardware, waits for it and
        /// applies a single synchronous poll cycle; any exception is logged as a warning and not
        /// rethrown, so callers go on with whatever Sensors contains.
        /// </summary>
        public void EnsureAdminDiagnosticsReady()
        {
            if (IsLicenseUnlocked || !IsAdminFeatureAvailable || Sensors.Count > 0)
            {
                return;
            }

            try
            {
                EnsureHardwareStarted();
                WaitForHardwareReady();
                PollCycleResult result = CollectPollCycle(
                    ShowInactiveSensors,
                    false,
                    GetPollKnownSensorIdsSnapshot(),
                    GetPollDisabledSensorIdsSnapshot(),
                    true,
                    null,
                    false);
                // The result is stamped with the time it is applied, not with the start of
                // collection.
                result.Timestamp = DateTime.Now;
                ApplyPollResult(result);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Admin diagnostics refresh failed: " + ex.Message, nameof(MainViewModel));
            }
        }

        /// <summary>
        /// When the system report is unavailable, shows a license information box; otherwise it
        /// switches the main view to the report section instead of writing a file itself.
        /// </summary>
        private void ExportHtmlReport()
        {
            if (!IsSystemReportAvailable)
            {
                MessageBox.Show(Loc.Get("License.Feature.Export"), Loc.Get("License.Feature.Required.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SetMainSection(MainContentSection.SystemReport);
        }

        /// <summary>
        /// Returns early when the report is unavailable. The monitored sensor list is materialized
        /// on the calling thread, the report data is built on a pool thread, and
        /// ConfigureAwait(true) resumes on the captured context, so the field assignment and
        /// PropertyChanged happen there; on failure the error is logged and the previous source
        /// stays in place.
        /// </summary>
        public async Task RefreshSystemReportSourceAsync()
        {
            if (!IsSystemReportAvailable)
            {
                return;
            }

            EnsureAdminDiagnosticsReady();

            try
            {
                // ToList takes a snapshot so that the background work never enumerates the live
                // Sensors collection.
                List<SensorViewModel> sensorList = Sensors.Where(s => s.IsMonitoringEnabled).ToList();
                SystemReportSourceData source = await Task.Run(() => BuildSystemReportSourceData(sensorList)).ConfigureAwait(true);
                _systemReportSource = source;
                OnPropertyChanged(nameof(SystemReportSource));
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError(ex, "Failed to prepare system report.", nameof(MainViewModel));
            }
        }

        /// <summary>
        /// Runs on a pool thread and gathers system info, GPU panels, recent alerts, per-sensor
        /// stability statistics over the favorites, recent benchmarks and a throttling-risk flag
        /// derived from the stability stats and alerts.
        /// </summary>
        private SystemReportSourceData BuildSystemReportSourceData(List<SensorViewModel> sensorList)
        {
            Services.GpuInfoService gpuService = new Services.GpuInfoService();
            // The null-conditional leaves alerts null when the database returns null, and that
            // null is passed on both to RecentAlerts and to DetectThrottlingRisk.
            List<AlertEntry> alerts = _database.GetRecentAlerts(30, 100)?.ToList();
            IReadOnlyList<StabilitySensorStats> stability = StabilityReportHelper.CollectSensorStats(
                _database,
                sensorList,
                _favoriteSensorIds,
                7);

            return new SystemReportSourceData
            {
                SystemInfo = Services.SystemOverviewService.Collect(),
                GpuPanels = gpuService.GetGpuPanels(false),
                Sensors = sensorList,
                RecentAlerts = alerts,
                StabilityStats = stability,
                RecentBenchmarks = StabilityReportHelper.CollectRecentBenchmarks(_database, 8),
                ThrottlingRiskDetected = StabilityReportHelper.DetectThrottlingRisk(stability, alerts)
            };
        }


        /// <summary>
        /// Only monitored sensors are exported; the owner window is null when no Application is
        /// running.
        /// </summary>
        private void ExportDiagnosticBundle()
        {
            DiagnosticExportHelper.Export(
                Application.Current?.MainWindow,
                Sensors.Where(sensor => sensor.IsMonitoringEnabled),
                _database);
        }

        private void ExportSettingsBundle()
        {
            SettingsBackupHelper.Export(Application.Current?.MainWindow, _database);
        }

        /// <summary>
        /// The import writes to the database first, then the in-memory services and bound
        /// properties are reloaded so they reflect the imported values; swapping the order would
        /// reload the old settings.
        /// </summary>
        private void ImportSettingsBundle()
        {
            SettingsBackupHelper.Import(Application.Current?.MainWindow, _database, true);
            ReloadRuntimeSettingsAfterImport();
        }

        /// <summary>
        /// Asks for confirmation, runs the reset and then tries to restart the process. A reset
        /// error shows a dialog and returns with no restart, and a failed restart shows a dialog
        /// and leaves this instance running; only after a successful restart launch does it prepare
        /// for shutdown, release the single-instance mutex and shut down with exit code 0.
        /// </summary>
        private void PerformFactoryReset()
        {
            var owner = Application.Current?.MainWindow;
            if (!ThemedDialogHelper.ShowYesNo(owner,
                    Loc.Get("FactoryReset.Confirm.Title"),
                    Loc.Get("FactoryReset.Confirm.Message")))
            {
                return;
            }

            try
            {
                Services.FactoryResetService.Execute(_database);
            }
            catch (Exception ex)
            {
                ThemedDialogHelper.ShowOk(owner,
                    Loc.Get("FactoryReset.Title"),
                    Loc.Format("FactoryReset.Error", ex.Message),
                    ThemedDialogMode.Ok);
                return;
            }

            // The restart is requested before this instance shuts down, so the shutdown steps
            // below run only once the launch has been reported as successful.
            if (!ProcessElevationHelper.TryRestartApplication(Process.GetCurrentProcess().Id))
            {
                ThemedDialogHelper.ShowOk(owner,
                    Loc.Get("FactoryReset.Title"),
                    Loc.Get("FactoryReset.RestartFailed"),
                    ThemedDialogMode.Ok);
                return;
            }

            PrepareForShutdown();
            // The mutex release applies only when Application.Current is the App type; it runs
            // before Shutdown, while this process still holds the mutex.
            if (Application.Current is App app)
            {
                app.ReleaseSingleInstanceMutexForHandoff();
            }

            ApplicationLogger.LogInfo("Factory reset completed; restarting application.", nameof(MainViewModel));
            Application.Current.Shutdown(0);
        }

        /// <summary>
        /// Reloads the fan curve, alert actions and rule engine first, then rebuilds the option
        /// lists and re-syncs the local API and Aktivhalter from the reloaded stores. Last it
        /// raises PropertyChanged for each bound setting so the UI reads the new values.
        /// </summary>
        private void ReloadRuntimeSettingsAfterImport()
        {
            _fanCurveAuto.ReloadSettings();
            _alertActions.Reload();
            _ruleEngine.Reload();
            ReloadAlertSettings();
            LoadFeatureSettingStores();
            RebuildMonitoringProfileOptions();
            SyncLocalApi();
            SyncAktivhalter();
            RebuildAktivhalterMethodOptions();
            OnPropertyChanged(nameof(AktivhalterEnabled));
            OnPropertyChanged(nameof(AktivhalterPreventLock));
            OnPropertyChanged(nameof(AktivhalterKeepTeams));
            OnPropertyChanged(nameof(AktivhalterIntervalSeconds));
            NotifyLocalApiEndpointChanged();
            OnPropertyChanged(nameof(AlertSoundOnCritical));
            OnPropertyChanged(nameof(AlertSwitchProfileOnCritical));
            OnPropertyChanged(nameof(EnergyCostPerKwh));
            OnPropertyChanged(nameof(EnergyCostPerKwhCents));
            OnPropertyChanged(nameof(AutoQuietOnHighTemperature));
            OnPropertyChanged(nameof(MetricsCsvExportEnabled));
            OnPropertyChanged(nameof(MetricsCsvExportIntervalMinutes));
            OnPropertyChanged(nameof(MetricsCsvExportPath));
            OnPropertyChanged(nameof(ProcessOverlayRuleEnabled));
            OnPropertyChanged(nameof(ProcessOverlayImageName));
            OnPropertyChanged(nameof(OllamaEnabled));
            OnPropertyChanged(nameof(OllamaEndpoint));
            OnPropertyChanged(nameof(OllamaModel));
        }

        /// <summary>
        /// Keeps the current game overlay choice off the table, meaning the profile's overlay
        /// setting is applied; this single-argument form also serves as the callback passed to the
        /// rule engine.
        /// </summary>
        public void ApplyMonitoringProfile(MonitoringProfileId profileId)
        {
            ApplyMonitoringProfile(profileId, preserveGameOverlayPreference: false);
        }

        /// <summary>
        /// Custom and unknown profile ids are ignored. `_applyingMonitoringProfile` is true while
        /// the property setters below run, and the finally block clears it even if one of them
        /// throws.
        /// </summary>
        public void ApplyMonitoringProfile(MonitoringProfileId profileId, bool preserveGameOverlayPreference)
        {
            if (profileId == MonitoringProfileId.Custom)
            {
                return;
            }

            MonitoringProfileService.ProfileDefinition profile = MonitoringProfileService.Find(profileId);
            if (profile == null)
            {
                return;
            }

            _applyingMonitoringProfile = true;
            try
            {
                _activeMonitoringProfile = profileId;
                MonitoringProfileService.SaveActiveProfile(_database, profileId);
                RebuildMonitoringProfileOptions();

                // Picks the refresh option within 0.01 s of the profile's interval and otherwise
                // falls back to the 3-second option; for example a 2.5 s profile with options 1,
                // 2, 3 and 5 falls back to 3, and if neither exists the current selection stays as
                // it is.
                RefreshOption matchingOption = RefreshOptions
                    .FirstOrDefault(option => Math.Abs(option.Seconds - profile.RefreshSeconds) < 0.01)
                    ?? RefreshOptions.FirstOrDefault(option => option.Seconds == 3);
                if (matchingOption != null)
                {
                    SelectedRefreshOption = matchingOption;
                }

                EngineOnlyMode = profile.EngineOnlyMode;
                // When the preference is preserved, the current overlay setting is kept and the
                // profile's value is ignored.
                if (!preserveGameOverlayPreference)
                {
                    GameOverlayEnabled = profile.GameOverlayEnabled;
                }

                SlowRefreshInBackground = profile.SlowRefreshInBackground;

                // The fan preset and the fan-auto flag are applied after the refresh and display
                // settings; the tray text then names the applied profile.
                _fanCurveAuto.ApplyGlobalPreset(profile.FanPreset, profile.EnableFanAuto);
                TrayStatusText = Loc.Format("Profile.Applied", Loc.Get(profile.NameKey));
            }
            finally
            {
                _applyingMonitoringProfile = false;
            }
        }

        internal void ApplyGameOverlayStartupState()
        {
            SyncGameOverlayRefreshLoop();
        }

        /// <summary>
        /// Rebuilds the list with Custom first and the built-in profiles after it. The selection is
        /// written to the backing field, which bypasses the property setter, and then notified by
        /// hand; if the active id is missing from the list, the first entry (Custom) is selected.
        /// </summary>
        private void RebuildMonitoringProfileOptions()
        {
            MonitoringProfileOptions.Clear();
            MonitoringProfileOptions.Add(new MonitoringProfileOption(MonitoringProfileId.Custom, "Profile.Custom.Name"));
            foreach (MonitoringProfileService.ProfileDefinition profile in MonitoringProfileService.GetBuiltInProfiles())
            {
                MonitoringProfileOptions.Add(new MonitoringProfileOption(profile.Id, profile.NameKey));
            }

            _selectedMonitoringProfile = MonitoringProfileOptions.FirstOrDefault(option => option.Id == _activeMonitoringProfile)
                ?? MonitoringProfileOptions.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedMonitoringProfile));
        }

        /// <summary>
        /// Does nothing when the profile is already Custom, so repeated edits cause no extra
        /// database writes or list rebuilds.
        /// </summary>
        private void MarkMonitoringProfileCustom()
        {
            if (_activeMonitoringProfile == MonitoringProfileId.Custom)
            {
                return;
            }

            _activeMonitoringProfile = MonitoringProfileId.Custom;
            MonitoringProfileService.SaveActiveProfile(_database, MonitoringProfileId.Custom);
            RebuildMonitoringProfileOptions();
        }

        /// <summary>
        /// Skips null results, partial scans and visible-groups-only UI updates. For full scans it
        /// recomputes engine coverage and smart tips, and when automation is available and raw
        /// samples exist it evaluates the rules; it then applies the process overlay rule and
        /// raises DeviceHealthDataUpdated.
        /// </summary>
        private void ApplyFullScanUiSideEffects(PollCycleResult result)
        {
            if (result == null || !result.IsFullScan || result.VisibleGroupsOnlyUiUpdate)
            {
                return;
            }

            SensorCoverageService.CoverageReport coverage = SensorCoverageService.Analyze(Sensors.Where(sensor => sensor.IsMonitoringEnabled));
            EngineCoverageSummary = Loc.Format("Main.EngineCoverage.Summary", coverage.PercentCovered, coverage.EngineSensors, coverage.TotalSensors);
            RefreshSmartTips(coverage.PercentCovered);
            if (IsAutomationAvailable && result.RawSamples != null)
            {
                // The rule engine gets the single-argument ApplyMonitoringProfile, so profiles
                // switched by rules always apply their own game overlay setting.
                _ruleEngine.Evaluate(result.RawSamples, new Action<MonitoringProfileId>(ApplyMonitoringProfile), null);
            }
            ApplyProcessOverlayRule();
            DeviceHealthDataUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Coverage defaults to 0 when no value is passed. The tip actions are lambdas that run
        /// later against this view model, and the collection is cleared and refilled, so a
        /// dismissed tip returns on the next refresh if the analysis still produces it.
        /// </summary>
        private void RefreshSmartTips(int engineCoveragePercent = 0)
        {
            IReadOnlyList<SensorPulse.Models.HardwareHealthItem> health = HardwareHealthAnalyzer.Analyze(
                Sensors.Where(sensor => sensor.IsMonitoringEnabled));
            SmartTipService.AnalysisContext context = new SmartTipService.AnalysisContext
            {
                EngineCoveragePercent = engineCoveragePercent,
                EngineOnlyMode = EngineOnlyMode,
                SaveReadingsToDatabase = SaveReadingsToDatabase,
                FavoriteSensorCount = _favoriteSensorIds.Count,
                HealthItems = health,
                ApplyQuietProfile = () => ApplyMonitoringProfile(MonitoringProfileId.Quiet),
                EnableEngineOnly = () => { EngineOnlyMode = true; },
                EnableDatabaseSave = () => { SaveReadingsToDatabase = true; }
            };

            SmartTips.Clear();
            foreach (SensorPulse.Models.SmartTip tip in SmartTipService.Analyze(context))
            {
                SmartTips.Add(tip);
            }
        }

        /// <summary>
        /// Removes the tip only from the current collection and ignores parameters that are not
        /// tips.
        /// </summary>
        private void DismissSmartTip(object parameter)
        {
            if (parameter is SensorPulse.Models.SmartTip tip)
            {
                SmartTips.Remove(tip);
            }
        }

        /// <summary>
        /// Raises every local API property and CanExecute change; null-conditionals skip commands
        /// that have not been created yet. It finishes with RefreshLocalApiLanStatus, which
        /// re-raises some of the same names along with activity status.
        /// </summary>
        private void NotifyLocalApiEndpointChanged()
        {
            OnPropertyChanged(nameof(LocalApiEnabled));
            OnPropertyChanged(nameof(LocalApiRemoteAccessEnabled));
            OnPropertyChanged(nameof(LocalApiPort));
            OnPropertyChanged(nameof(ShowLocalApiEndpoint));
            OnPropertyChanged(nameof(LocalApiEndpointUrl));
            OnPropertyChanged(nameof(LocalApiLanEndpointUrl));
            OnPropertyChanged(nameof(ShowLocalApiLanEndpoint));
            OnPropertyChanged(nameof(LocalApiLanEndpointStatusText));
            OnPropertyChanged(nameof(LocalApiLanFirewallStatusText));
            OnPropertyChanged(nameof(LocalApiLanActionResultText));
            OnPropertyChanged(nameof(LocalApiHubPairingJson));
            _openLocalApiEndpointCommand?.RaiseCanExecuteChanged();
            _openLocalApiLanEndpointCommand?.RaiseCanExecuteChanged();
            _copyHubPairingCommand?.RaiseCanExecuteChanged();
            _regenerateLocalApiTokenCommand?.RaiseCanExecuteChanged();
            _testCompanionConnectionCommand?.RaiseCanExecuteChanged();
            _addCompanionFirewallRuleCommand?.RaiseCanExecuteChanged();
            RefreshLocalApiLanStatus();
        }

        /// <summary>
        /// Empty when the LAN endpoint is hidden; otherwise it checks the firewall rule for the
        /// current port on every evaluation.
        /// </summary>
        private string GetLocalApiLanFirewallStatusText()
        {
            if (!ShowLocalApiLanEndpoint)
            {
                return string.Empty;
            }

            return CompanionFirewallHelper.IsRulePresent(LocalApiPort)
                ? Loc.Get("LocalApi.Lan.FirewallRule.Ok")
                : Loc.Get("LocalApi.Lan.FirewallRule.Missing");
        }

        /// <summary>
        /// Does nothing when the LAN endpoint is hidden. An existing rule only produces an
        /// "already" message, and otherwise an elevated add is attempted; the "started" text only
        /// means the attempt began, and the status refresh re-queries whether the rule now exists.
        /// </summary>
        private void AddLocalApiLanFirewallRule(object parameter)
        {
            if (!ShowLocalApiLanEndpoint)
            {
                return;
            }

            if (CompanionFirewallHelper.IsRulePresent(LocalApiPort))
            {
                _localApiLanActionResultText = Loc.Get("LocalApi.Lan.FirewallRule.Already");
                OnPropertyChanged(nameof(LocalApiLanActionResultText));
                RefreshLocalApiLanStatus();
                return;
            }

            bool started = CompanionFirewallHelper.TryAddRuleElevated(LocalApiPort);
            _localApiLanActionResultText = started
                ? Loc.Get("LocalApi.Lan.FirewallRule.Started")
                : Loc.Get("LocalApi.Lan.FirewallRule.Cancelled");
            OnPropertyChanged(nameof(LocalApiLanActionResultText));
            RefreshLocalApiLanStatus();
        }

        /// <summary>
        /// Empty when the LAN endpoint is hidden, a "never" text when no remote activity has been
        /// recorded, and otherwise the last remote activity time and client.
        /// </summary>
        private string GetLocalApiLanLastSyncText()
        {
            if (!ShowLocalApiLanEndpoint)
            {
                return string.Empty;
            }

            DateTime? lastRemote = LocalSensorApiActivityTracker.LastRemoteActivityUtc;
            if (!lastRemote.HasValue)
            {
                return Loc.Get("LocalApi.Companion.LastSync.Never");
            }

            string client = LocalSensorApiActivityTracker.LastRemoteClient ?? "?";
            // The UTC timestamp is converted to local time and formatted with the "g" short date
            // and time pattern; a missing client name is shown as "?".
            return Loc.Format("LocalApi.Companion.LastSync.At", lastRemote.Value.ToLocalTime().ToString("g"), client);
        }

        private void RefreshLocalApiActivityStatus()
        {
            OnPropertyChanged(nameof(LocalApiLanLastSyncText));
            _copyHubPairingCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Chains into RefreshLocalApiActivityStatus, so the last-sync text and the pairing command
        /// refresh along with the firewall and endpoint status.
        /// </summary>
        private void RefreshLocalApiLanStatus()
        {
            OnPropertyChanged(nameof(LocalApiLanFirewallStatusText));
            OnPropertyChanged(nameof(LocalApiLanActionResultText));
            OnPropertyChanged(nameof(LocalApiLanEndpointStatusText));
            _testCompanionConnectionCommand?.RaiseCanExecuteChanged();
            _addCompanionFirewallRuleCommand?.RaiseCanExecuteChanged();
            _regenerateLocalApiTokenCommand?.RaiseCanExecuteChanged();
            RefreshLocalApiActivityStatus();
        }

        /// <summary>
        /// The activity event may be raised off the UI thread, so the refresh is always posted
        /// asynchronously to the UI dispatcher, without the access or null check used by
        /// OnAktivhalterStatusChanged.
        /// </summary>
        private void OnCompanionApiActivityRecorded(object sender, EventArgs e)
        {
            _uiDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(RefreshLocalApiActivityStatus));
        }

        /// <summary>
        /// An async void command handler: it shows a running text and re-queries CanExecute, runs
        /// the health check on a pool thread, then resumes on the captured context to show the ok
        /// or failed text and re-query CanExecute again.
        /// </summary>
        private async void TestLocalApiConnection(object parameter)
        {
            _localApiLanActionResultText = Loc.Get("LocalApi.Lan.Test.Running");
            OnPropertyChanged(nameof(LocalApiLanActionResultText));
            _testCompanionConnectionCommand?.RaiseCanExecuteChanged();

            bool ok = await Task.Run(() => TestLocalApiHealth()).ConfigureAwait(true);
            _localApiLanActionResultText = ok ? Loc.Get("LocalApi.Lan.Test.Ok") : Loc.Get("LocalApi.Lan.Test.Failed");
            OnPropertyChanged(nameof(LocalApiLanActionResultText));
            _testCompanionConnectionCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Returns false when the API is not running. Otherwise it sends a GET to the health URL
        /// with a 4-second timeout and a Bearer token when one is set; only HTTP 200 counts as
        /// success, and any exception, including the WebException raised for error statuses and
        /// timeouts, yields false.
        /// </summary>
        private bool TestLocalApiHealth()
        {
            if (!_localApi.IsRunning)
            {
                return false;
            }

            try
            {
                var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(LocalSensorApiStore.BuildHealthEndpointUrl(LocalApiPort));
                request.Method = "GET";
                request.Timeout = 4000;
                if (!string.IsNullOrWhiteSpace(_localApiSettings.ApiToken))
                {
                    request.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + _localApiSettings.ApiToken;
                }

                using (var response = (System.Net.HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == System.Net.HttpStatusCode.OK;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Saves a freshly generated token, calls SyncLocalApi so the new token reaches
        /// `_localApi.Start`, and then refreshes every endpoint-related binding such as the pairing
        /// JSON.
        /// </summary>
        private void RegenerateLocalApiToken()
        {
            _localApiSettings.ApiToken = LocalSensorApiStore.GenerateApiToken();
            LocalSensorApiStore.Save(_database, _localApiSettings);
            SyncLocalApi();
            NotifyLocalApiEndpointChanged();
        }

        /// <summary>
        /// The API runs only when automation is available and the settings enable it; the handlers
        /// are method groups on this view model. A start failure is logged and followed by Stop.
        /// Every path raises the LAN endpoint status text.
        /// </summary>
        private void SyncLocalApi()
        {
            if (IsAutomationAvailable && _localApiSettings.Enabled)
            {
                try
                {
                    _localApi.Start(_localApiSettings.Port, new LocalSensorApiHandlers
                    {
                        Sensors = BuildLocalApiSensorsJson,
                        Quicklook = BuildLocalApiQuicklookJson,
                        Alerts = BuildLocalApiAlertsJson,
                        Companion = BuildLocalApiCompanionJson,
                        History = BuildLocalApiHistoryJson
                    }, _localApiSettings.ApiToken, _localApiSettings.RemoteAccessEnabled);
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogWarning("Local sensor API failed to start: " + ex.Message, nameof(MainViewModel));
                    _localApi.Stop();
                }

                OnPropertyChanged(nameof(LocalApiLanEndpointStatusText));
                return;
            }

            _localApi.Stop();
            OnPropertyChanged(nameof(LocalApiLanEndpointStatusText));
        }

        /// <summary>
        /// Does nothing while `_settingsReady` is false; otherwise it persists the settings and
        /// applies them right away.
        /// </summary>
        private void SaveAktivhalterSettings()
        {
            if (!_settingsReady)
            {
                return;
            }

            AktivhalterStore.Save(_database, _aktivhalterSettings);
            SyncAktivhalter();
        }

        /// <summary>
        /// When Aktivhalter is unavailable, a default-constructed Settings is applied in place of
        /// the stored one; the stored settings themselves are left unchanged.
        /// </summary>
        private void SyncAktivhalter()
        {
            _aktivhalter.Apply(IsAktivhalterAvailable ? _aktivhalterSettings : new AktivhalterStore.Settings());
            OnPropertyChanged(nameof(AktivhalterStatusText));
        }

        /// <summary>
        /// Raises the notification directly when there is no dispatcher or the caller is already on
        /// the UI thread, and otherwise posts it asynchronously.
        /// </summary>
        private void OnAktivhalterStatusChanged()
        {
            Dispatcher dispatcher = _uiDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                OnPropertyChanged(nameof(AktivhalterStatusText));
                return;
            }

            dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => OnPropertyChanged(nameof(AktivhalterStatusText))));
        }

        /// <summary>
        /// Returns "[]" for a blank sensor id, non-positive minutes, an unknown sensor or a sensor
        /// without Info. Otherwise it reads the database readings since the local time now minus
        /// the given minutes; for example 15 returns readings from the last 15 minutes.
        /// </summary>
        private string BuildLocalApiHistoryJson(string sensorId, int minutes)
        {
            if (string.IsNullOrWhiteSpace(sensorId) || minutes <= 0)
            {
                return "[]";
            }

            return InvokeForLocalApi(() =>
            {
                if (!_sensorMap.TryGetValue(sensorId, out var sensor) || sensor?.Info == null)
                {
                    return "[]";
                }

                var since = DateTime.Now.AddMinutes(-minutes);
                var readings = _database.GetReadings(sensor.Identifier, sensor.Info.HardwareType, since);
                return LocalSensorApiJsonBuilder.BuildHistoryJson(readings);
            });
        }

        /// <summary>
        /// Deferred poll samples are added as extra entries only when their key is not yet in
        /// `_sensorMap` and they carry Info, so no sensor appears twice; both lists are then
        /// serialized with the current poll snapshot.
        /// </summary>
        private string BuildLocalApiSensorsJson()
        {
            return InvokeForLocalApi(() =>
            {
                var deferred = new List<LocalSensorApiJsonBuilder.LocalApiDeferredSensorEntry>();
                foreach (KeyValuePair<string, PollSampleUpdate> kvp in _deferredPollSamples)
                {
                    PollSampleUpdate s = kvp.Value;
                    if (s?.Info == null || _sensorMap.ContainsKey(kvp.Key))
                    {
                        continue;
                    }

                    deferred.Add(new LocalSensorApiJsonBuilder.LocalApiDeferredSensorEntry
                    {
                        Info = s.Info,
                        Reading = ToLocalApiReading(s)
                    });
                }

                return LocalSensorApiJsonBuilder.BuildSensorsJson(_sensorMap.Values, BuildLocalApiPollSnapshot(), deferred);
            });
        }

        /// <summary>
        /// Quicklook metrics are computed from the sensor map, the poll snapshot and the current
        /// alert count.
        /// </summary>
        private string BuildLocalApiQuicklookJson()
        {
            return InvokeForLocalApi(() =>
                LocalSensorApiJsonBuilder.BuildQuicklookJson(QuicklookMetricsHelper.FromSensorMap(_sensorMap.Values, BuildLocalApiPollSnapshot(), Alerts.Count)));
        }

        private string BuildLocalApiAlertsJson()
        {
            return InvokeForLocalApi(() => LocalSensorApiJsonBuilder.BuildAlertsJson(Alerts));
        }

        /// <summary>
        /// One snapshot feeds both the quicklook metrics and the sensor list, so the two sections
        /// of a companion response agree with each other.
        /// </summary>
        private string BuildLocalApiCompanionJson()
        {
            return InvokeForLocalApi(() =>
            {
                IReadOnlyDictionary<string, LocalApiSensorReading> snapshot = BuildLocalApiPollSnapshot();
                var quicklook = QuicklookMetricsHelper.FromSensorMap(_sensorMap.Values, snapshot, Alerts.Count);
                return LocalSensorApiJsonBuilder.BuildCompanionJson(Environment.MachineName, quicklook, Alerts, _sensorMap.Values, snapshot);
            });
        }
    }
}

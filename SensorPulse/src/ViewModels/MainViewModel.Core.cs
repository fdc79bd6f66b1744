/*
 * Runs the main window's dashboard, settings pages and polling. The constructor builds the
 * services, reads stored settings through ReadSetting and its typed helpers, builds option lists
 * and commands, arms the dispatcher timers and then starts monitoring; _settingsReady separates
 * loading from later edits that write back. A thread-pool timer posts RequestAutoPoll to the UI
 * thread, which copies the known and paused sensor ids and starts CollectPollCycle on a worker.
 * The worker reads the hardware, evaluates alerts, stores readings and parks its result in
 * _pendingUiResult, where the 250 ms UI timer collects it. Interlocked flags keep at most one
 * automatic and one manual poll running, and most bound setters persist their value and raise the
 * properties derived from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using SensorPulse.Controls;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.ViewModels
{
    /// <summary>
    /// Constructor, state, bound properties, commands and the polling engine of the main window's
    /// view model. The poll runs on a worker (<see cref="CollectPollCycle"/>); its result is handed
    /// to the UI thread through <see cref="_pendingUiResult"/> and applied by
    /// <see cref="ApplyPollResult"/>.
    /// </summary>
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        public const string LanguageSettingKey = "Language";
        private const string DashboardSeverityFilterSettingKey = "DashboardSeverityFilter";
        private const string ShowOnlyPausedSettingKey = "ShowOnlyPausedSensors";
        private const string GroupExpandedKeyPrefix = "GroupExpanded:";
        private const string DisabledSensorsSettingKey = "DisabledSensors";
        private const string RefreshIntervalSettingKey = "RefreshIntervalSeconds";
        private const string RetentionDaysSettingKey = "RetentionDays";
        private const string SaveReadingsSettingKey = "SaveReadingsToDatabase";
        private const string ShowInactiveSettingKey = "ShowInactiveSensors";
        private const string SlowRefreshSettingKey = "SlowRefreshInBackground";
        private const string EngineOnlySettingKey = "EngineOnlyMode";
        private const string GameOverlaySettingKey = "GameOverlay.Enabled";
        private const string GameOverlayFrametimeSettingKey = "GameOverlay.ShowFrametimeGraph";
        private const string GameOverlayFps1PercentLowSettingKey = "GameOverlay.ShowFps1PercentLow";
        private const string GameOverlayScaleSettingKey = "GameOverlay.ScalePercent";
        private const string MinimizeToTraySettingKey = "MinimizeToTray";
        private const string NotifyOnCriticalSettingKey = "NotifyOnCriticalAlerts";

        /// <summary>Startup polls tried before the dashboard is shown even when still empty.</summary>
        private const int MaxStartupHydrationAttempts = 5;
        /// <summary>How often the UI picks up the newest poll result.</summary>
        private const int UiRefreshIntervalMs = 250;
        /// <summary>
        /// The pause after the last edit of the search box before the text is applied; each change
        /// restarts the debounce timer, so typing "cpu" quickly applies the search once, 250 ms
        /// after the "u".
        /// </summary>
        private const int SearchDebounceMs = 250;
        /// <summary>
        /// Fallback when the stored retention is missing, unreadable, zero or negative (see
        /// LoadSettings).
        /// </summary>
        private const int DefaultRetentionDays = 30;
        /// <summary>
        /// Row limit handed to GetRecentReadingsForSensors when the sparklines of newly seen
        /// sensors are seeded from stored readings.
        /// </summary>
        private const int HistorySeedLimit = 60;
        /// <summary>
        /// Upper bound, in milliseconds, of the one-time wait in WaitForHardwareReady.
        /// </summary>
        private const int HardwareReadyTimeoutMs = 10000;
        /// <summary>
        /// Floor for the poll interval while the window is in the background and
        /// SlowRefreshInBackground is on: a 3 s choice then polls every 30 s, while a 60 s choice
        /// stays at 60 s because Math.Max keeps the larger value.
        /// </summary>
        private const double BackgroundPollSeconds = 30;
        private const int DefaultOverlayScalePercent = 100;

        private readonly DatabaseService _database;
        private readonly AlertService _alerts;
        private readonly HardwareMonitorService _hardware;
        private readonly FanControlService _fanControl;
        private readonly FanCurveAutoService _fanCurveAuto;
        private readonly AlertActionService _alertActions;
        private readonly MonitoringRuleEngine _ruleEngine;
        private readonly HardwareReaderWatchdogService _watchdog;
        private readonly ScheduledTaskService _scheduledTasks;
        private readonly LocalSensorApiServer _localApi = new LocalSensorApiServer();
        private readonly SnmpMonitorService _snmp;
        private readonly GameOverlayRefreshService _gameOverlayRefresh;
        private readonly AktivhalterService _aktivhalter;
        private readonly MetricsCsvExporter _metricsCsvExport = new MetricsCsvExporter();
        private readonly EnergyCostEstimatorService _energyCost = new EnergyCostEstimatorService();

        /// <summary>The dispatcher of the thread that created the view model (the UI thread).</summary>
        private readonly Dispatcher _uiDispatcher;
        /// <summary>
        /// Ticks once a second on the UI thread to redraw the next-poll countdown.
        /// </summary>
        private readonly DispatcherTimer _countdownTimer;
        /// <summary>
        /// Collects the newest poll result every UiRefreshIntervalMs and is started in the
        /// constructor, independently of monitoring.
        /// </summary>
        private readonly DispatcherTimer _uiRefreshTimer;
        /// <summary>
        /// Started again on every search edit and stopped by ApplyDebouncedSearch on its first
        /// tick, so it acts as a one-shot delay.
        /// </summary>
        private readonly DispatcherTimer _searchDebounceTimer;
        /// <summary>
        /// Thread-pool timer created disarmed; SyncPollingTimer sets its due time and period, and
        /// its callback only posts to the UI thread.
        /// </summary>
        private readonly Timer _pollScheduleTimer;

        /// <summary>
        /// Sensors that have a tile, by identifier; kept in step with Sensors by
        /// RemoveSensorsFromUi. It is copied on the UI thread before each poll, so workers do not
        /// read it.
        /// </summary>
        private readonly Dictionary<string, SensorViewModel> _sensorMap = new Dictionary<string, SensorViewModel>(StringComparer.Ordinal);
        /// <summary>
        /// Latest poll updates held back instead of being applied to a tile. UpdateSummary prefers
        /// such an update over the tile's own state, SetGroupMonitoring adds their ids to group
        /// pauses, and ReconcileActiveAlerts counts them as known sensors.
        /// </summary>
        private readonly Dictionary<string, PollSampleUpdate> _deferredPollSamples = new Dictionary<string, PollSampleUpdate>(StringComparer.Ordinal);
        /// <summary>
        /// Latest update per sensor known to the dashboard; UpdateSummary counts from here every id
        /// that has no tile in Sensors.
        /// </summary>
        private readonly Dictionary<string, PollSampleUpdate> _pollUpdateCache = new Dictionary<string, PollSampleUpdate>(StringComparer.Ordinal);
        /// <summary>
        /// The live alert per sensor id, kept in step with the Alerts collection by
        /// UpdateActiveAlert and RemoveActiveAlert.
        /// </summary>
        private readonly Dictionary<string, ActiveAlertViewModel> _activeAlertMap = new Dictionary<string, ActiveAlertViewModel>(StringComparer.Ordinal);
        private readonly HashSet<string> _favoriteSensorIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Paused sensor ids, stored serialized under DisabledSensorsSettingKey. Not readonly
        /// because LoadSettings replaces the whole set; each poll works on a copy of it.
        /// </summary>
        private HashSet<string> _disabledSensorIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Battery and drive-wear sensors seen so far; they are added to every manual refresh so
        /// their health values keep updating even when their tiles are not visible.
        /// </summary>
        private readonly HashSet<string> _backgroundHealthSensorIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Lowest and highest value seen per sensor this session, handed to the alert evaluation.
        /// It is locked because automatic and manual polls write it from workers.
        /// </summary>
        private readonly Dictionary<string, (double Min, double Max)> _sessionRanges =
            new Dictionary<string, (double Min, double Max)>(StringComparer.Ordinal);
        /// <summary>
        /// Guards the hand-over slot below; _pendingUiResult holds only the newest result, so a
        /// poll that finishes before the UI took the previous one replaces it.
        /// </summary>
        private readonly object _pendingUiLock = new object();
        private PollCycleResult? _pendingUiResult;
        private List<SensorSample> _lastRawSamples;
        private Dictionary<string, bool> _groupExpandedCache = new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>
        /// Int flags so Interlocked and Volatile can read and swap them across threads; 0 means off
        /// and 1 means on.
        /// </summary>
        private int _groupRebuildQueued;
        private int _applyGroupExpansionScheduled;
        private int _disposed;
        private int _modeSwitchInProgress;
        private int _autoPollPending;
        /// <summary>
        /// _manualRefreshPending remembers that a refresh was requested while one was running, and
        /// _manualRefreshActive marks the running one; the pending flag is a single bit, so several
        /// requests collapse into one follow-up.
        /// </summary>
        private int _manualRefreshPending;
        private int _manualRefreshActive;
        /// <summary>
        /// Bumped atomically each time tiles are removed (BumpSensorMapRevision).
        /// </summary>
        private int _sensorMapRevision;

        private bool _settingsReady;
        private bool _isMonitoring;
        private bool _isInitializing;
        private bool _showInactiveSensors;
        private bool _showOnlyPausedSensors;
        /// <summary>
        /// True until the startup polls have filled the dashboard. While it is set, every poll is a
        /// full, non-lightweight scan, the schedule timer stays disarmed, the refresh-now button is
        /// hidden and history seeds are handed back instead of being loaded on the worker.
        /// </summary>
        private bool _startupSensorHydrationActive = true;
        private bool _startupAwaitingFullCatalogPoll;
        private bool _preferLightweightPolls;
        private bool _applyGroupExpansionStateInProgress;
        private bool _suppressGroupExpandHydration;
        private bool _groupExpandedCacheLoaded;
        private bool _sensorsMonitoringStarted;
        private bool _programsLoaded;
        private bool _programsLoading;
        private bool _applyingMonitoringProfile;
        private bool _hardwareErrorFromRead;
        private bool _hardwareReadyWaited;
        /// <summary>
        /// Written from the progress callback given to _hardware.Start and polled in a loop by
        /// WaitForHardwareReady on a worker, hence volatile so each check sees the latest value.
        /// </summary>
        private volatile bool _hardwareWarmupDone;
        private bool _saveReadingsToDatabase;
        private bool _slowRefreshInBackground;
        private bool _gameOverlayEnabled;
        private bool _gameOverlayShowFrametimeGraph = true;
        private bool _gameOverlayShowFps1PercentLow = true;
        private bool _preferElevatedMode;
        private bool _isWindowInBackground;
        private bool _minimizeToTray;
        /// <summary>
        /// Stays true until ApplyDatabaseSaveGate reports a provider whose schema is not verified.
        /// </summary>
        private bool _isDatabaseSaveAvailable = true;
        private bool _notifyOnCriticalAlerts;
        private bool _showSearchEmptyState;
        private bool _marketingOverlaysSuppressed;
        /// <summary>
        /// Null means not yet known. HasStoredReadingHistory reads null as false, and StorePollData
        /// asks for a recheck after each save while the value is not true.
        /// </summary>
        private bool? _hasStoredReadingHistory;
        // Nullable so that the first call and InvalidateAccessLevelHintCache always compute the hint.
        private bool? _lastHintElevated;
        private bool? _lastHintSparseTemps;
        private bool? _lastHintCpuRestricted;
        private bool? _lastHintDirectCpu;
        private bool? _lastHintDirectGpu;
        private bool? _lastHintPawnIoMissing;
        private bool? _lastHintPawnIoBundled;

        private string _lastAccessLevelHint;
        private string _accessLevelHint;
        private string _hardwareError;
        private string _hardwareErrorDetail;
        /// <summary>
        /// _sensorSearchText is the text the filters use; _pendingSensorSearchText is what the
        /// search box shows and is copied over by ApplyDebouncedSearch.
        /// </summary>
        private string _sensorSearchText = string.Empty;
        private string _pendingSensorSearchText = string.Empty;
        private string _programSearchText = string.Empty;
        private string _programsStatusText;
        private string _lastNextUpdateDisplay;
        private string _lastNextUpdateStatusText;
        private string _localApiLanActionResultText = string.Empty;
        private string _engineCoverageSummary;
        private string _energyCostSummary;
        private string _startupSettingsStatusText;
        private string _trayStatusText;
        private string _initializationProgressText;

        private int _normalCount;
        private int _warningCount;
        private int _criticalCount;
        private int _sensorCount;
        private int _pausedSensorCount;
        private int _emptyPollStreak;
        private int _startupHydrationAttempts;
        private int _retentionDays = DefaultRetentionDays;
        private int _gameOverlayScalePercent = DefaultOverlayScalePercent;

        private DateTime _lastSummaryUpdateUtc;
        /// <summary>
        /// Local time of the next scheduled poll; NextUpdateDisplay subtracts DateTime.Now from it.
        /// </summary>
        private DateTime _nextPollDue;
        /// <summary>
        /// Starts at MinValue so IsFullScanDue finds a scan due at once; EngineOnlyMode resets it
        /// to force a full scan after the reader restarts.
        /// </summary>
        private DateTime _lastFullScanUtc = DateTime.MinValue;
        private DateTime _lastProcessOverlayActionUtc = DateTime.MinValue;
        private DateTime? _lastUpdate;
        private List<SensorReading> _pendingStartupHistorySeedKeys;

        private MainContentSection _mainSection = MainContentSection.Sensors;
        private SensorSeverityFilter _selectedSeverityFilter = SensorSeverityFilter.All;
        private LanguageOption _selectedLanguageOption;
        private RefreshOption _selectedRefreshOption;
        private RetentionPresetOption _selectedRetentionPreset;
        private AktivhalterMethodOption _selectedAktivhalterMethod;
        private MonitoringProfileOption _selectedMonitoringProfile;
        private MonitoringProfileId _activeMonitoringProfile = MonitoringProfileId.Custom;

        private EnergyCostStore.Settings _energyCostSettings;
        private LocalSensorApiStore.Settings _localApiSettings;
        private AktivhalterStore.Settings _aktivhalterSettings;
        private MetricsCsvExportStore.Settings _metricsCsvExportSettings;
        private ProcessOverlayRuleStore.Settings _processOverlaySettings;
        private OllamaSettingsStore.Settings _ollamaSettings;
        private SnmpMonitoringSettings _snmpSettings;

        private SystemReportSourceData _systemReportSource;
        private QuicklookMetrics _quicklookMetrics;
        private ToolsViewModel _toolsViewModel;
        private TaskManagerViewModel _taskManagerViewModel;

        private RelayCommand _exportHtmlReportCommand;
        private RelayCommand _exportDiagnosticCommand;
        private RelayCommand _openLocalApiEndpointCommand;
        private RelayCommand _openLocalApiLanEndpointCommand;
        private RelayCommand _copyHubPairingCommand;
        private RelayCommand _regenerateLocalApiTokenCommand;
        private RelayCommand _testCompanionConnectionCommand;
        private RelayCommand _addCompanionFirewallRuleCommand;

        public event EventHandler SystemReportRefreshRequested;

        public event EventHandler DeviceHealthDataUpdated;

        /// <summary>
        /// The order matters: the database and services exist before LoadSettings reads their
        /// stores, the option lists follow the settings they select from, and _settingsReady is set
        /// only after all of that, so PersistSetting skips any writes made while loading.
        /// Monitoring starts last.
        /// </summary>
        public MainViewModel()
        {
            // Captured on the creating thread so PostToUi and the dispatcher timers run there even
            // when calls come from workers.
            _uiDispatcher = Dispatcher.CurrentDispatcher;
            IsRunningElevated = ProcessElevationHelper.IsElevated();
            _preferElevatedMode = ElevationPreferenceStore.Load();

            _database = DatabaseService.CreateFromConfig();
            // The database is initialised before any setting or store is read from it.
            _database.Initialize();
            _alerts = new AlertService();
            _hardware = new HardwareMonitorService();
            ReloadAlertSettings();
            HardwareMonitorService.ReadTimedOut += OnHardwareReadTimedOut;
            _fanControl = new FanControlService(_hardware);
            _fanCurveAuto = new FanCurveAutoService(_fanControl, _database);
            _alertActions = new AlertActionService(_database);
            _ruleEngine = new MonitoringRuleEngine(_database);
            _watchdog = new HardwareReaderWatchdogService(_hardware, status => ApplicationLogger.LogInfo(status, nameof(MainViewModel)));
            _scheduledTasks = new ScheduledTaskService(_database);
            LocalSensorApiActivityTracker.ActivityRecorded += OnCompanionApiActivityRecorded;
            _snmp = new SnmpMonitorService();
            _snmpSettings = SnmpSettingsStore.Load(_database);
            _snmp.ApplySettings(_snmpSettings);
            // Binds the static SNMP provider that CollectPollCycle uses to add SNMP samples to
            // each regular poll.
            SnmpSensorProvider.Bind(_snmp);
            BenchmarkOverlay = new BenchmarkOverlayViewModel();
            // The overlay refresh service gets two callbacks: one reporting whether the overlay is
            // enabled and one pushing the newest raw samples to the overlay view model.
            _gameOverlayRefresh = new GameOverlayRefreshService(() => GameOverlayEnabled, RefreshGameOverlayFromLatestSamples);
            _aktivhalter = new AktivhalterService(OnAktivhalterStatusChanged);
            ProgramsLoading = new LoadingOverlayController();

            // LoadSettings must precede the Rebuild calls, which pick their selected entries from
            // the fields it fills; RebuildRetentionPresets, for one, looks up _retentionDays.
            LoadSettings();
            LoadFavoriteSensorsFromDatabase();
            RebuildRefreshOptions();
            RebuildRetentionPresets();
            RebuildLanguageOptions();
            RebuildAktivhalterMethodOptions();
            RebuildMonitoringProfileOptions();
            CreateCommands();

            LocalizationService.LanguageChanged += OnLanguageChanged;
            LanguagePackService.PacksChanged += OnLanguagePacksChanged;

            _countdownTimer = new DispatcherTimer(DispatcherPriority.Background, _uiDispatcher) { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += (_, __) => UpdateNextPollCountdownDisplay();
            // Normal priority puts poll results ahead of the countdown and search ticks, which run
            // at Background priority.
            _uiRefreshTimer = new DispatcherTimer(DispatcherPriority.Normal, _uiDispatcher) { Interval = TimeSpan.FromMilliseconds(UiRefreshIntervalMs) };
            _uiRefreshTimer.Tick += (_, __) => FlushPendingUiUpdate();
            _uiRefreshTimer.Start();
            _searchDebounceTimer = new DispatcherTimer(DispatcherPriority.Background, _uiDispatcher) { Interval = TimeSpan.FromMilliseconds(SearchDebounceMs) };
            _searchDebounceTimer.Tick += (_, __) => ApplyDebouncedSearch();
            // The schedule timer only posts to the UI thread; the poll itself runs on a worker.
            _pollScheduleTimer = new Timer(_ => PostToUi(RequestAutoPoll), null, Timeout.Infinite, Timeout.Infinite);

            // From here on PersistSetting writes, and the feature setters save their stores.
            _settingsReady = true;
            _scheduledTasks.Start();
            // Removes readings older than the stored retention once at start, on a worker.
            PurgeExpiredReadings();
            SyncLocalApi();
            SyncAktivhalter();
            RefreshStoredReadingHistoryCache(true);
            UpdateAccessLevelHint(null);
            ProgramsStatusText = Loc.Get("Main.Programs.Status.Initial");
            EnsureSensorsMonitoringStarted();
        }

        /// <summary>The feature settings kept in their own stores; read at start and after a settings import.</summary>
        private void LoadFeatureSettingStores()
        {
            _energyCostSettings = EnergyCostStore.Load(_database);
            _localApiSettings = LocalSensorApiStore.Load(_database);
            _aktivhalterSettings = AktivhalterStore.Load(_database);
            _metricsCsvExportSettings = MetricsCsvExportStore.Load(_database);
            _processOverlaySettings = ProcessOverlayRuleStore.Load(_database);
            _ollamaSettings = OllamaSettingsStore.Load(_database);
            // The active monitoring profile is read with the feature stores, so a settings import
            // refreshes it too.
            _activeMonitoringProfile = MonitoringProfileService.LoadActiveProfile(_database);
        }

        /// <summary>Reads the stored dashboard, polling and feature settings (before _settingsReady).</summary>
        private void LoadSettings()
        {
            // The feature stores are read first; the rest of the method reads plain keyed
            // settings.
            LoadFeatureSettingStores();
            _disabledSensorIds = DisabledSensorsSerializer.Deserialize(ReadSetting(DisabledSensorsSettingKey, null));

            // The stored interval is snapped to an offered value; a value that matches no option
            // becomes 3 s. The label stays empty here.
            _selectedRefreshOption = new RefreshOption(string.Empty,
                NormalizeAutoRefreshSeconds(ReadDouble(RefreshIntervalSettingKey, 3)));
            // The cast truncates, so a stored 7.9 gives 7; zero or a negative number falls back to
            // DefaultRetentionDays.
            _retentionDays = (int)ReadDouble(RetentionDaysSettingKey, DefaultRetentionDays);
            if (_retentionDays <= 0)
                _retentionDays = DefaultRetentionDays;
            _saveReadingsToDatabase = ReadBool(SaveReadingsSettingKey, true);
            _showInactiveSensors = ReadBool(ShowInactiveSettingKey, false);
            _slowRefreshInBackground = ReadBool(SlowRefreshSettingKey, true);
            _minimizeToTray = ReadBool(MinimizeToTraySettingKey, true);
            _notifyOnCriticalAlerts = ReadBool(NotifyOnCriticalSettingKey, true);
            // Written straight into the static SensorReadingOptions; the EngineOnlyMode property
            // reads it back from there instead of from a field.
            SensorReadingOptions.EngineOnlyMode = ReadBool(EngineOnlySettingKey, false);
            // A stored "1" turns the overlay on only if the licence capability allows it;
            // otherwise it loads as off.
            _gameOverlayEnabled = ReadBool(GameOverlaySettingKey, false) && LicenseCapabilities.CanUseOverlay;
            _gameOverlayShowFrametimeGraph = ReadBool(GameOverlayFrametimeSettingKey, true);
            _gameOverlayShowFps1PercentLow = ReadBool(GameOverlayFps1PercentLowSettingKey, true);
            _gameOverlayScalePercent = OverlayScaleHelper.ClampPercent((int)ReadDouble(GameOverlayScaleSettingKey, DefaultOverlayScalePercent));
            _showOnlyPausedSensors = ReadBool(ShowOnlyPausedSettingKey, false);
            // Enum.TryParse also accepts numeric text; a missing setting or an unknown name gives
            // All.
            _selectedSeverityFilter = Enum.TryParse(ReadSetting(DashboardSeverityFilterSettingKey, null), out SensorSeverityFilter filter)
                ? filter
                : SensorSeverityFilter.All;
        }

        /// <summary>
        /// Every keyed read goes through here: a database error is logged and the default returned,
        /// so one failing read cannot stop the constructor.
        /// </summary>
        private string ReadSetting(string key, string defaultValue)
        {
            try
            {
                return _database.GetSetting(key, defaultValue);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Setting " + key + " could not be read: " + ex.Message, nameof(MainViewModel));
                return defaultValue;
            }
        }

        /// <summary>
        /// Only the exact text "1" reads as true; empty or missing gives the default, and any other
        /// text, "true" included, reads as false.
        /// </summary>
        private bool ReadBool(string key, bool defaultValue)
        {
            var value = ReadSetting(key, null);
            return string.IsNullOrEmpty(value) ? defaultValue : value == "1";
        }

        /// <summary>
        /// Parsed with the invariant culture to match the double overload of PersistSetting, so
        /// "2.5" reads the same on a system whose decimal separator is a comma; unreadable text
        /// gives the default.
        /// </summary>
        private double ReadDouble(string key, double defaultValue) =>
            double.TryParse(ReadSetting(key, null), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
                ? value
                : defaultValue;

        /// <summary>Writes a setting once settings are loaded; failures are logged, not thrown.</summary>
        private void PersistSetting(string key, string value)
        {
            // Before the constructor sets _settingsReady, loading code must not write back what it
            // just read.
            if (!_settingsReady)
                return;

            try
            {
                _database.SetSetting(key, value);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Setting " + key + " could not be saved: " + ex.Message, nameof(MainViewModel));
            }
        }

        /// <summary>
        /// Booleans are stored as "1" and "0", the forms ReadBool reads.
        /// </summary>
        private void PersistSetting(string key, bool value) => PersistSetting(key, value ? "1" : "0");

        /// <summary>
        /// Invariant culture, so 2.5 is stored as "2.5" whatever the system culture is.
        /// </summary>
        private void PersistSetting(string key, double value) =>
            PersistSetting(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

        private void PersistRetentionDays() => PersistSetting(RetentionDaysSettingKey, _retentionDays);

        /// <summary>Queues work on the UI thread; nothing runs once the view model is disposed.</summary>
        private void PostToUi(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            // The disposal check happens when the work is posted; work queued before disposal
            // still runs.
            if (Volatile.Read(ref _disposed) != 0)
                return;
            // BeginInvoke queues and returns, so a worker never waits for the UI thread.
            _uiDispatcher.BeginInvoke(priority, action);
        }

        // ---- Collections -----------------------------------------------------------------

        public ObservableCollection<SensorViewModel> Sensors { get; } = new ObservableCollection<SensorViewModel>();

        public ObservableCollection<SensorGroupViewModel> SensorGroups { get; } = new ObservableCollection<SensorGroupViewModel>();

        public ObservableCollection<ActiveAlertViewModel> Alerts { get; } = new ObservableCollection<ActiveAlertViewModel>();

        public ObservableCollection<SmartTip> SmartTips { get; } = new ObservableCollection<SmartTip>();

        public ObservableCollection<RefreshOption> RefreshOptions { get; } = new ObservableCollection<RefreshOption>();

        public ObservableCollection<RetentionPresetOption> RetentionPresets { get; } = new ObservableCollection<RetentionPresetOption>();

        public ObservableCollection<LanguageOption> LanguageOptions { get; } = new ObservableCollection<LanguageOption>();

        public ObservableCollection<AktivhalterMethodOption> AktivhalterMethodOptions { get; } = new ObservableCollection<AktivhalterMethodOption>();

        public ObservableCollection<MonitoringProfileOption> MonitoringProfileOptions { get; } = new ObservableCollection<MonitoringProfileOption>();

        public ObservableCollection<InstalledAppCategoryViewModel> ProgramCategories { get; } = new ObservableCollection<InstalledAppCategoryViewModel>();

        public ObservableCollection<InstalledAppCategoryViewModel> FilteredProgramCategories { get; } = new ObservableCollection<InstalledAppCategoryViewModel>();

        public ObservableCollection<InstalledAppViewModel> FilteredPrograms { get; } = new ObservableCollection<InstalledAppViewModel>();

        public LoadingOverlayController ProgramsLoading { get; }

        // ---- Dashboard: summary, filters and search --------------------------------------

        public int NormalCount
        {
            get => _normalCount;
            private set => SetProperty(ref _normalCount, value);
        }

        public int WarningCount
        {
            get => _warningCount;
            private set => SetProperty(ref _warningCount, value);
        }

        public int CriticalCount
        {
            get => _criticalCount;
            private set => SetProperty(ref _criticalCount, value);
        }

        public int SensorCount
        {
            get => _sensorCount;
            private set => SetProperty(ref _sensorCount, value);
        }

        public int PausedSensorCount
        {
            get => _pausedSensorCount;
            private set => SetProperty(ref _pausedSensorCount, value);
        }

        /// <summary>
        /// Share of SensorCount, rounded to a whole percent; see FormatPercentOfTotal.
        /// </summary>
        public string NormalPercentDisplay => FormatPercentOfTotal(NormalCount);

        public string WarningPercentDisplay => FormatPercentOfTotal(WarningCount);

        public string CriticalPercentDisplay => FormatPercentOfTotal(CriticalCount);

        public string StatusBarSensorText => Loc.Format("Main.StatusBar.SensorCount", SensorCount);

        public SensorSeverityFilter SelectedSeverityFilter
        {
            get => _selectedSeverityFilter;
            set
            {
                if (_selectedSeverityFilter == value)
                    return;

                _selectedSeverityFilter = value;
                NotifyDashboardFilterStateChanged();
                PersistDashboardSeverityFilter();
                // The filter change rebuilds the groups at once instead of waiting for the next
                // poll.
                ApplyDashboardFilterChange();
            }
        }

        public bool ShowOnlyPausedSensors
        {
            get => _showOnlyPausedSensors;
            set
            {
                if (_showOnlyPausedSensors == value)
                    return;

                _showOnlyPausedSensors = value;
                NotifyDashboardFilterStateChanged();
                PersistSetting(ShowOnlyPausedSettingKey, value);
                ApplyDashboardFilterChange();
            }
        }

        public bool HasSeverityFilter => _selectedSeverityFilter != SensorSeverityFilter.All;

        public bool HasActiveDashboardFilter => HasSeverityFilter || _showOnlyPausedSensors;

        /// <summary>Any filter that hides tiles: severity, paused-only or a search text.</summary>
        public bool IsDashboardTileLayoutFilterActive =>
            HasActiveDashboardFilter || !string.IsNullOrWhiteSpace(_sensorSearchText);

        /// <summary>A filter under which a severity change moves a tile in or out of its group.</summary>
        public bool IsDashboardGroupLayoutFilterActive => HasSeverityFilter;

        public bool IsAllSummaryFilterActive => !HasActiveDashboardFilter;

        public bool IsNormalSummaryFilterActive => _selectedSeverityFilter == SensorSeverityFilter.Normal;

        public bool IsWarningSummaryFilterActive => _selectedSeverityFilter == SensorSeverityFilter.Warning;

        public bool IsCriticalSummaryFilterActive => _selectedSeverityFilter == SensorSeverityFilter.Critical;

        public bool IsPausedSummaryFilterActive => _showOnlyPausedSensors;

        public string SeverityFilterHint => _selectedSeverityFilter switch
        {
            SensorSeverityFilter.Normal => Loc.Get("Main.FilterHint.Normal"),
            SensorSeverityFilter.Warning => Loc.Get("Main.FilterHint.Warning"),
            SensorSeverityFilter.Critical => Loc.Get("Main.FilterHint.Critical"),
            _ => string.Empty,
        };

        public SensorSeverity SeverityFilterHintSeverity => _selectedSeverityFilter switch
        {
            SensorSeverityFilter.Normal => SensorSeverity.Normal,
            SensorSeverityFilter.Warning => SensorSeverity.Warning,
            SensorSeverityFilter.Critical => SensorSeverity.Critical,
            _ => SensorSeverity.Unknown,
        };

        public string ActiveFilterHint => _showOnlyPausedSensors ? Loc.Get("Main.FilterHint.Paused") : SeverityFilterHint;

        public SensorSeverity ActiveFilterHintSeverity => _showOnlyPausedSensors ? SensorSeverity.Unknown : SeverityFilterHintSeverity;

        /// <summary>The search box text; the dashboard follows it after a short pause in typing.</summary>
        public string SensorSearchText
        {
            // The getter returns the pending text, so the box keeps what was typed while the
            // dashboard still filters by the previously applied text.
            get => _pendingSensorSearchText;
            set
            {
                // Null is stored as empty so the ordinal comparison in ApplyDebouncedSearch sees
                // no change between null and "".
                value ??= string.Empty;
                // An unchanged value does not restart the debounce.
                if (!SetProperty(ref _pendingSensorSearchText, value))
                    return;

                // Stop then Start restarts the interval, so the search is applied SearchDebounceMs
                // after the last edit.
                _searchDebounceTimer.Stop();
                _searchDebounceTimer.Start();
            }
        }

        public bool ShowSearchEmptyState
        {
            get => _showSearchEmptyState;
            private set => SetProperty(ref _showSearchEmptyState, value);
        }

        /// <summary>
        /// Search plus a filter is checked first, then search only, then paused-only, then the
        /// severity filter; with neither search nor filter the message is empty.
        /// </summary>
        public string SearchEmptyMessage
        {
            get
            {
                var hasSearch = !string.IsNullOrWhiteSpace(_sensorSearchText);
                if (hasSearch && HasActiveDashboardFilter)
                    return Loc.Get("Main.SearchEmpty.Both");
                if (hasSearch)
                    return Loc.Format("Main.SearchEmpty.SearchOnly", _sensorSearchText.Trim());
                if (_showOnlyPausedSensors)
                    return Loc.Get("Main.SearchEmpty.PausedOnly");
                return HasSeverityFilter ? Loc.Get("Main.SearchEmpty.SeverityOnly") : string.Empty;
            }
        }

        public bool ShowInactiveSensors
        {
            get => _showInactiveSensors;
            set
            {
                if (!SetProperty(ref _showInactiveSensors, value))
                    return;

                PersistSetting(ShowInactiveSettingKey, value);
                // Switching off removes the inactive tiles and recounts at once; switching on
                // leaves it to the poll requested below to bring them in.
                if (!value)
                {
                    RemoveInactiveSensorsFromUi();
                    RebuildSensorGroups();
                    UpdateSummary();
                }

                RequestAutoPoll();
            }
        }

        public DateTime? LastUpdate
        {
            get => _lastUpdate;
            private set
            {
                if (SetProperty(ref _lastUpdate, value))
                    NotifyStatusLineChanged();
            }
        }

        public string HardwareError
        {
            get => _hardwareError;
            private set => SetProperty(ref _hardwareError, value);
        }

        public string AccessLevelHint
        {
            get => _accessLevelHint;
            private set => SetProperty(ref _accessLevelHint, value);
        }

        public string EngineCoverageSummary
        {
            get => _engineCoverageSummary;
            private set => SetProperty(ref _engineCoverageSummary, value);
        }

        public string ActiveAlertsTitle => Loc.Format("Main.Alerts.TitleWithCount", Alerts.Count);

        /// <summary>Pausing single sensors is part of the free edition.</summary>
        public bool IsPerSensorMonitoringAvailable => IsLicensedFeatureAvailable;

        // ---- Monitoring and status -------------------------------------------------------

        public bool IsMonitoring
        {
            get => _isMonitoring;
            private set
            {
                // Only a real change goes on; the derived texts and the schedule follow it.
                if (!SetProperty(ref _isMonitoring, value))
                    return;

                OnPropertyChanged(nameof(MonitoringButtonText));
                OnPropertyChanged(nameof(MonitoringStatusText));
                NotifyStatusLineChanged();
                // Pausing disarms the schedule timer and resuming arms it again, via the
                // IsMonitoring test in SyncPollingTimer.
                SyncPollingTimer();
            }
        }

        public string MonitoringButtonText =>
            Loc.Get(IsMonitoring ? "Main.Button.Monitoring.Pause" : "Main.Button.Monitoring.Start");

        public string MonitoringStatusText
        {
            get
            {
                if (IsInitializing)
                    return Loc.Get("Main.Status.Starting");
                if (!IsMonitoring)
                    return Loc.Get("Main.Status.Paused");
                if (CriticalCount > 0)
                    return Loc.Get("Main.Status.Critical");
                return Loc.Get(WarningCount > 0 ? "Main.Status.Warning" : "Main.Status.Normal");
            }
        }

        public RefreshOption SelectedRefreshOption
        {
            get => _selectedRefreshOption;
            set
            {
                // Compared by reference, since the options are instances from RefreshOptions; null
                // is ignored so a binding that clears its selection cannot clear the interval.
                if (value == null || ReferenceEquals(_selectedRefreshOption, value))
                    return;

                _selectedRefreshOption = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(RefreshIntervalText));
                OnPropertyChanged(nameof(IsAutoRefreshEnabled));
                OnPropertyChanged(nameof(ShowManualRefreshButton));
                OnPropertyChanged(nameof(ShowRefreshNowButton));
                PersistSetting(RefreshIntervalSettingKey, value.Seconds);
                // A change made while a monitoring profile is being applied keeps that profile; a
                // change by hand switches the profile to Custom.
                if (!_applyingMonitoringProfile)
                    MarkMonitoringProfileCustom();
                SyncPollingTimer();
                NotifyStatusLineChanged();
            }
        }

        public string RefreshIntervalText => _selectedRefreshOption?.Label ?? string.Empty;

        /// <summary>
        /// Zero seconds means manual refresh only.
        /// </summary>
        public bool IsAutoRefreshEnabled => (_selectedRefreshOption?.Seconds ?? 0) > 0;

        public bool ShowManualRefreshButton => !IsAutoRefreshEnabled;

        public bool ShowRefreshNowButton => IsMonitoring && AreSensorsReadyForRefresh;

        /// <summary>
        /// From one minute up it shows m:ss, below that whole seconds rounded up: 75.4 s left gives
        /// "1:15" and 4.2 s gives "5 s". An overdue poll is clamped to zero and shows "0 s".
        /// </summary>
        public string NextUpdateDisplay
        {
            get
            {
                if (!IsMonitoring || !IsAutoRefreshEnabled)
                    return Loc.Get("Main.Refresh.ManualShort");

                var remaining = _nextPollDue - DateTime.Now;
                if (remaining < TimeSpan.Zero)
                    remaining = TimeSpan.Zero;
                return remaining.TotalMinutes >= 1
                    ? ((int)remaining.TotalMinutes) + ":" + remaining.Seconds.ToString("00")
                    : Math.Ceiling(remaining.TotalSeconds) + " s";
            }
        }

        public string NextUpdateStatusText =>
            IsMonitoring && IsAutoRefreshEnabled && AreSensorsReadyForRefresh
                ? Loc.Format("Main.StatusBar.NextUpdate", NextUpdateDisplay)
                : Loc.Get("Main.StatusBar.ManualRefresh");

        public bool ShowNextUpdateStatusInFooter => IsMonitoring && AreSensorsReadyForRefresh;

        /// <summary>
        /// Parts are joined with " · ": the refresh interval when automatic, the retention while
        /// readings are saved, then the time of the last update; a paused state replaces the whole
        /// line.
        /// </summary>
        public string StatusLineText
        {
            get
            {
                if (!IsMonitoring)
                    return Loc.Get("Main.StatusLine.Paused");

                var parts = new List<string>();
                if (IsAutoRefreshEnabled)
                    parts.Add(Loc.Format("Main.StatusLine.Refreshing", RefreshIntervalText));
                if (SaveReadingsToDatabase)
                    parts.Add(RetentionText);
                parts.Add(Loc.Format("Main.StatusLine.LastUpdate",
                    LastUpdate.HasValue ? LastUpdate.Value.ToString("T") : Loc.Get("Main.StatusLine.NoUpdate")));
                return string.Join(" · ", parts);
            }
        }

        public string TrayStatusText
        {
            get => _trayStatusText;
            private set => SetProperty(ref _trayStatusText, value);
        }

        /// <summary>Set by the main window while it is minimised or hidden in the tray.</summary>
        public bool IsWindowInBackground
        {
            get => _isWindowInBackground;
            set
            {
                // The background state changes the interval only when slowing down in the
                // background is on.
                if (SetProperty(ref _isWindowInBackground, value) && _slowRefreshInBackground)
                    SyncPollingTimer();
            }
        }

        /// <summary>Minimising hides the window in the notification area.</summary>
        public bool MinimizeToTray
        {
            get => _minimizeToTray;
            set
            {
                if (SetProperty(ref _minimizeToTray, value))
                    PersistSetting(MinimizeToTraySettingKey, value);
            }
        }

        /// <summary>A new critical alert shows a tray balloon while the window is hidden.</summary>
        public bool NotifyOnCriticalAlerts
        {
            get => _notifyOnCriticalAlerts;
            set
            {
                if (SetProperty(ref _notifyOnCriticalAlerts, value))
                    PersistSetting(NotifyOnCriticalSettingKey, value);
            }
        }

        public bool SlowRefreshInBackground
        {
            get => _slowRefreshInBackground;
            set
            {
                if (!SetProperty(ref _slowRefreshInBackground, value))
                    return;
                PersistSetting(SlowRefreshSettingKey, value);
                SyncPollingTimer();
            }
        }

        public bool EngineOnlyMode
        {
            // Backed by the static SensorReadingOptions, which LoadSettings also sets.
            get => SensorReadingOptions.EngineOnlyMode;
            set
            {
                if (SensorReadingOptions.EngineOnlyMode == value)
                    return;

                SensorReadingOptions.EngineOnlyMode = value;
                OnPropertyChanged();
                PersistSetting(EngineOnlySettingKey, value);
                // The reader picks its sources when it starts, so a switch restarts it.
                if (_settingsReady && _sensorsMonitoringStarted)
                {
                    // The restart runs on a worker so the UI thread is not held while the reader
                    // restarts.
                    Task.Run(() => _hardware.Restart());
                    // Makes the next poll a full scan so sensors from the newly chosen sources are
                    // picked up.
                    _lastFullScanUtc = DateTime.MinValue;
                }
            }
        }

        public bool SaveReadingsToDatabase
        {
            get => _saveReadingsToDatabase;
            set
            {
                if (!SetProperty(ref _saveReadingsToDatabase, value))
                    return;
                PersistSetting(SaveReadingsSettingKey, value);
                NotifyStatusLineChanged();
            }
        }

        /// <summary>
        /// With SQL Server or Oracle, storing readings is offered only once the connection was
        /// tested and the tables were found there.
        /// </summary>
        public bool IsDatabaseSaveAvailable
        {
            get => _isDatabaseSaveAvailable;
            private set
            {
                if (SetProperty(ref _isDatabaseSaveAvailable, value))
                    OnPropertyChanged(nameof(DatabaseSaveToolTip));
            }
        }

        public string DatabaseSaveToolTip => Loc.Get(IsDatabaseSaveAvailable
            ? "Main.DatabaseSave.Enabled.ToolTip"
            : "Main.DatabaseSave.RemoteSchemaRequired.ToolTip");

        /// <summary>The database settings page reports the chosen provider and whether its schema is verified.</summary>
        public void ApplyDatabaseSaveGate(DatabaseProviderKind provider, bool schemaVerified)
        {
            // SQLite needs no schema check; any other provider needs a verified schema before
            // readings can be stored.
            IsDatabaseSaveAvailable = provider == DatabaseProviderKind.Sqlite || schemaVerified;
        }

        public RetentionPresetOption SelectedRetentionPreset
        {
            get => _selectedRetentionPreset;
            set
            {
                if (value == null || ReferenceEquals(_selectedRetentionPreset, value))
                    return;

                _selectedRetentionPreset = value;
                _retentionDays = value.Days;
                OnPropertyChanged();
                OnPropertyChanged(nameof(RetentionText));
                PersistRetentionDays();
                NotifyStatusLineChanged();
                // A shorter period takes effect right away: expired rows are purged on a worker.
                PurgeExpiredReadings();
            }
        }

        /// <summary>
        /// The singular text is used only for exactly one day.
        /// </summary>
        public string RetentionText => Loc.Format(
            _retentionDays == 1 ? "Main.StatusLine.RetentionDay" : "Main.StatusLine.RetentionDays", _retentionDays);

        public bool IsInitializing
        {
            get => _isInitializing;
            private set
            {
                if (!SetProperty(ref _isInitializing, value))
                    return;
                OnPropertyChanged(nameof(MonitoringStatusText));
                NotifyMainNavigationLockChanged();
            }
        }

        public string InitializationProgressText
        {
            // Falls back to the generic startup message until a step text has been set.
            get => _initializationProgressText ?? Loc.Get("Main.Startup.Message");
            private set => SetProperty(ref _initializationProgressText, value);
        }

        public bool IsMainNavigationLocked => IsInitializing;

        /// <summary>False while the startup poll cycles are still filling the dashboard.</summary>
        public bool AreSensorsReadyForRefresh => !_startupSensorHydrationActive;

        public string ApplicationVersionDisplay => Loc.Format("Common.Version", AppPaths.ApplicationVersion);

        // ---- Navigation --------------------------------------------------------------------

        public bool ShowSensorsSection => _mainSection == MainContentSection.Sensors;

        public bool ShowProgramsSection => _mainSection == MainContentSection.Programs;

        public bool ShowToolsSection => _mainSection == MainContentSection.Tools;

        public bool ShowTaskManagerSection => _mainSection == MainContentSection.TaskManager;

        public bool ShowSystemReportSection => _mainSection == MainContentSection.SystemReport;

        public SystemReportSourceData SystemReportSource => _systemReportSource;

        /// <summary>The Tools hub embedded in the main window, created on first use.</summary>
        public ToolsViewModel ToolsViewModel => _toolsViewModel ??= CreateToolsViewModel();

        /// <summary>The task manager embedded in the main window, created on first use.</summary>
        public TaskManagerViewModel TaskManagerViewModel => _taskManagerViewModel ??= CreateTaskManagerViewModel();

        // ---- Programs ----------------------------------------------------------------------

        public string ProgramSearchText
        {
            get => _programSearchText;
            set
            {
                // Null becomes empty, and the program list is filtered again only when the text
                // really changed.
                if (SetProperty(ref _programSearchText, value ?? string.Empty))
                    RebuildFilteredProgramCategories();
            }
        }

        public string ProgramsStatusText
        {
            get => _programsStatusText;
            private set => SetProperty(ref _programsStatusText, value);
        }

        // ---- Hardware access ---------------------------------------------------------------

        public bool IsRunningElevated { get; }

        public bool PreferElevatedMode
        {
            get => _preferElevatedMode;
            private set => SetProperty(ref _preferElevatedMode, value);
        }

        public bool ShowRestartAsAdmin => !IsRunningElevated;

        public bool ShowRestartAsNormalUser => IsRunningElevated;

        public bool IsPawnIoInstalled => LibreHardwareMonitor.PawnIo.PawnIo.IsInstalled;

        public bool ShowInstallPawnIoButton => !IsPawnIoInstalled && PawnIoSetupHelper.IsBundledInstallerAvailable;

        public string AdminModeStatusText =>
            Loc.Get(IsRunningElevated ? "Main.Settings.Admin.Active" : "Main.Settings.Admin.Standard");

        public string AdminModeBannerDetail =>
            Loc.Get(IsRunningElevated ? "Main.AccessLevel.Admin" : "Main.AccessLevel.NonAdmin");

        public string HardwareAccessDetailText => IsPawnIoInstalled
            ? Loc.Get("Main.Settings.PawnIo.Installed")
            : Loc.Get(PawnIoSetupHelper.IsBundledInstallerAvailable ? "Main.Settings.PawnIo.MissingBundled" : "Main.Settings.PawnIo.Missing");

        public string PawnIoBadgeText =>
            Loc.Get(IsPawnIoInstalled ? "Main.Settings.PawnIo.Badge.Installed" : "Main.Settings.PawnIo.Badge.Missing");

        /// <summary>Forces the next access-level hint to be computed anew (after a language switch).</summary>
        private void InvalidateAccessLevelHintCache()
        {
            _lastHintElevated = null;
            _lastHintSparseTemps = null;
            _lastHintCpuRestricted = null;
            _lastHintDirectCpu = null;
            _lastHintDirectGpu = null;
            _lastHintPawnIoMissing = null;
            _lastHintPawnIoBundled = null;
            _lastAccessLevelHint = null;
        }

        // ---- Licence and history gates -----------------------------------------------------
        // The free edition: no key is validated anywhere, so the licence stays locked, and every
        // feature the strings call free is available. Remote databases and server tools are not
        // gated here (LicenseCapabilities).

        public bool IsLicenseUnlocked => false;

        public bool IsLicensedFeatureAvailable => true;

        public bool IsAdminFeatureAvailable => true;

        public bool IsToolsHubAvailable => IsLicensedFeatureAvailable;

        public bool IsTaskManagerAvailable => IsLicensedFeatureAvailable;

        public bool IsSystemReportAvailable => IsLicensedFeatureAvailable;

        public bool IsDiagnosticExportAvailable => true;

        public bool IsSqlAdminAvailable => IsLicensedFeatureAvailable;

        public bool IsAktivhalterAvailable => IsLicensedFeatureAvailable;

        public bool IsAutomationAvailable => IsLicensedFeatureAvailable;

        public bool IsGroupMonitoringAvailable => IsLicensedFeatureAvailable;

        /// <summary>
        /// Unknown history counts as none until the cache has been filled.
        /// </summary>
        public bool HasStoredReadingHistory => _hasStoredReadingHistory ?? false;

        public bool IsHistoryAvailable => IsLicensedFeatureAvailable;

        public bool HasReadingHistoryAccess => IsHistoryAvailable && HasStoredReadingHistory;

        public bool IsSensorHistoryAvailable => HasReadingHistoryAccess;

        public string SqlAdminButtonToolTip => GatedToolTip(IsSqlAdminAvailable, "Main.Button.SqlAdmin");

        public string AktivhalterSectionToolTip => IsAktivhalterAvailable ? Loc.Get("Aktivhalter.Lead") : Loc.Get("License.Feature.Aktivhalter");

        public string AutomationSectionToolTip => IsAutomationAvailable ? string.Empty : Loc.Get("License.Feature.Automation");

        public string ToolsButtonToolTip => GatedToolTip(IsToolsHubAvailable, "Main.Button.Tools");

        public string TaskManagerButtonToolTip => GatedToolTip(IsTaskManagerAvailable, "Main.Button.TaskManager");

        public string HistoryButtonToolTip => !IsHistoryAvailable
            ? Loc.Get("Main.Button.History.LicenseRequired.ToolTip")
            : Loc.Get(HasStoredReadingHistory ? "Main.Button.History.ToolTip" : "Main.Button.History.NoStoredData.ToolTip");

        public string SystemReportButtonToolTip => GatedToolTip(IsSystemReportAvailable, "Main.Button.SystemReport");

        public string GroupMonitoringMenuToolTip => Loc.Get(IsGroupMonitoringAvailable
            ? "Main.Sensors.Group.Monitoring.Menu.ToolTip"
            : "Main.Sensors.Group.Monitoring.LicenseRequired.ToolTip");

        /// <summary>Hides the free-edition banners for the website screenshots.</summary>
        public bool ShowMarketingOverlays => !_marketingOverlaysSuppressed && !ScreenshotMode.IsActive;

        /// <summary>
        /// Builds the text key from the button key: "Main.Button.Tools" gives
        /// "Main.Button.Tools.ToolTip" when available and
        /// "Main.Button.Tools.LicenseRequired.ToolTip" otherwise.
        /// </summary>
        private static string GatedToolTip(bool available, string buttonKey) =>
            Loc.Get(available ? buttonKey + ".ToolTip" : buttonKey + ".LicenseRequired.ToolTip");

        /// <summary>Re-reads the licence state and refreshes every gated property.</summary>
        public void RefreshLicenseState()
        {
            NotifyLicensedFeaturePropertiesChanged();
        }

        public void SuppressMarketingOverlaysForScreenshot()
        {
            _marketingOverlaysSuppressed = true;
            OnPropertyChanged(nameof(ShowMarketingOverlays));
        }

        // ---- Language and profiles ---------------------------------------------------------

        public LanguageOption SelectedLanguageOption
        {
            get => _selectedLanguageOption;
            set
            {
                if (value == null || ReferenceEquals(_selectedLanguageOption, value))
                    return;

                _selectedLanguageOption = value;
                OnPropertyChanged();
                ApplyLanguage(value.Language);
            }
        }

        public MonitoringProfileOption SelectedMonitoringProfile
        {
            get => _selectedMonitoringProfile;
            set
            {
                if (value == null || ReferenceEquals(_selectedMonitoringProfile, value))
                    return;

                // Picking Custom applies nothing; it only marks the current settings as the custom
                // profile.
                if (value.Id == MonitoringProfileId.Custom)
                {
                    MarkMonitoringProfileCustom();
                    return;
                }

                ApplyMonitoringProfile(value.Id);
            }
        }

        // ---- Game overlay ------------------------------------------------------------------

        private object _overlayViewModel;

        /// <summary>The in-game overlay's data, created on first use.</summary>
        public OverlayViewModel Overlay => (OverlayViewModel)(_overlayViewModel ??= new OverlayViewModel());

        /// <summary>
        /// Reading Overlay creates the overlay view model if none exists yet, which is then
        /// disposed.
        /// </summary>
        private void DisposeGameOverlayViewModel() => Overlay.Dispose();

        public bool GameOverlayEnabled
        {
            get => _gameOverlayEnabled;
            set
            {
                // The licence capability is applied on every set, so setting true without it
                // leaves the overlay off and raises no change when it was already off.
                value = value && LicenseCapabilities.CanUseOverlay;
                if (!SetProperty(ref _gameOverlayEnabled, value))
                    return;

                PersistSetting(GameOverlaySettingKey, value);
                SyncGameOverlayRefreshLoop();
            }
        }

        public bool GameOverlayShowFrametimeGraph
        {
            get => _gameOverlayShowFrametimeGraph;
            set
            {
                if (!SetProperty(ref _gameOverlayShowFrametimeGraph, value))
                    return;
                PersistSetting(GameOverlayFrametimeSettingKey, value);
                SyncOverlayDisplayOptions();
            }
        }

        public bool GameOverlayShowFps1PercentLow
        {
            get => _gameOverlayShowFps1PercentLow;
            set
            {
                if (!SetProperty(ref _gameOverlayShowFps1PercentLow, value))
                    return;
                PersistSetting(GameOverlayFps1PercentLowSettingKey, value);
                SyncOverlayDisplayOptions();
            }
        }

        /// <summary>Overlay size, 25 to 130 percent.</summary>
        public int GameOverlayScalePercent
        {
            get => _gameOverlayScalePercent;
            set
            {
                // The clamped value is what gets stored; since the scale goes into the
                // OverlayWindow constructor, an open window is closed and opened again to take the
                // new size.
                if (!SetProperty(ref _gameOverlayScalePercent, OverlayScaleHelper.ClampPercent(value)))
                    return;
                PersistSetting(GameOverlayScaleSettingKey, _gameOverlayScalePercent);
                if (_overlayWindow != null)
                {
                    CloseGameOverlayWindow();
                    SyncGameOverlayWindow();
                }
            }
        }

        public bool ProcessOverlayRuleEnabled
        {
            get => _processOverlaySettings.Enabled;
            set
            {
                if (_processOverlaySettings.Enabled == value)
                    return;
                _processOverlaySettings.Enabled = value;
                SaveProcessOverlaySettings();
            }
        }

        public string ProcessOverlayImageName
        {
            get => _processOverlaySettings.ProcessImageName;
            set
            {
                // Trimmed before comparing; the ordinal comparison treats a change of letter case
                // as a change.
                value = (value ?? string.Empty).Trim();
                if (string.Equals(_processOverlaySettings.ProcessImageName, value, StringComparison.Ordinal))
                    return;
                _processOverlaySettings.ProcessImageName = value;
                SaveProcessOverlaySettings();
            }
        }

        private void SaveProcessOverlaySettings()
        {
            // Saved only after startup; the change notifications go out either way.
            if (_settingsReady)
                ProcessOverlayRuleStore.Save(_database, _processOverlaySettings);
            OnPropertyChanged(nameof(ProcessOverlayRuleEnabled));
            OnPropertyChanged(nameof(ProcessOverlayImageName));
        }

        // ---- Keep-alive (Aktivhalter) -------------------------------------------------------

        public bool AktivhalterEnabled
        {
            // Reports off while the feature is not available, whatever the store holds.
            get => IsAktivhalterAvailable && _aktivhalterSettings.Enabled;
            set => UpdateAktivhalter(s => s.Enabled = value, nameof(AktivhalterEnabled));
        }

        public bool AktivhalterPreventLock
        {
            get => _aktivhalterSettings.PreventLock;
            set => UpdateAktivhalter(s => s.PreventLock = value, nameof(AktivhalterPreventLock));
        }

        public bool AktivhalterKeepTeams
        {
            get => _aktivhalterSettings.KeepTeams;
            set => UpdateAktivhalter(s => s.KeepTeams = value, nameof(AktivhalterKeepTeams));
        }

        public int AktivhalterIntervalSeconds
        {
            get => _aktivhalterSettings.IntervalSeconds;
            set => UpdateAktivhalter(s => s.IntervalSeconds = AktivhalterStore.ClampInterval(value), nameof(AktivhalterIntervalSeconds));
        }

        public AktivhalterMethodOption SelectedAktivhalterMethod
        {
            get => _selectedAktivhalterMethod;
            set
            {
                if (value == null || ReferenceEquals(_selectedAktivhalterMethod, value))
                    return;
                _selectedAktivhalterMethod = value;
                // The option's Mode is cast to the store's method enum, so the two enums must keep
                // the same numeric values.
                UpdateAktivhalter(s => s.Method = (AktivhalterStore.Method)value.Mode, nameof(SelectedAktivhalterMethod));
            }
        }

        public string AktivhalterStatusText => _aktivhalter.StatusText;

        /// <summary>
        /// The shared path of the keep-alive setters: the settings object is changed in place, the
        /// property is raised, then SaveAktivhalterSettings runs.
        /// </summary>
        private void UpdateAktivhalter(Action<AktivhalterStore.Settings> change, string propertyName)
        {
            change(_aktivhalterSettings);
            OnPropertyChanged(propertyName);
            SaveAktivhalterSettings();
        }

        // ---- Automation --------------------------------------------------------------------

        public bool AlertSoundOnCritical
        {
            get => IsAutomationAvailable && _alertActions.Settings.PlaySoundOnCritical;
            set
            {
                _alertActions.Settings.PlaySoundOnCritical = value;
                _alertActions.Save();
                OnPropertyChanged();
            }
        }

        public bool AlertSwitchProfileOnCritical
        {
            get => IsAutomationAvailable && _alertActions.Settings.SwitchProfileOnCritical;
            set
            {
                _alertActions.Settings.SwitchProfileOnCritical = value;
                _alertActions.Save();
                OnPropertyChanged();
            }
        }

        public bool AutoQuietOnHighTemperature
        {
            get => IsAutomationAvailable && HasEnabledHighTemperatureRule();
            set => SetHighTemperatureRule(value);
        }

        public bool MetricsCsvExportEnabled
        {
            get => IsAutomationAvailable && _metricsCsvExportSettings.Enabled;
            set => UpdateMetricsCsvExport(s => s.Enabled = value, nameof(MetricsCsvExportEnabled));
        }

        public int MetricsCsvExportIntervalMinutes
        {
            get => _metricsCsvExportSettings.IntervalMinutes;
            set => UpdateMetricsCsvExport(s => s.IntervalMinutes = MetricsCsvExportStore.ClampInterval(value), nameof(MetricsCsvExportIntervalMinutes));
        }

        public string MetricsCsvExportPath
        {
            get => _metricsCsvExportSettings.Path;
            set => UpdateMetricsCsvExport(s => s.Path = value?.Trim(), nameof(MetricsCsvExportPath));
        }

        public bool MetricsCsvExportUseLoggingSet
        {
            get => _metricsCsvExportSettings.UseLoggingSet;
            set => UpdateMetricsCsvExport(s => s.UseLoggingSet = value, nameof(MetricsCsvExportUseLoggingSet));
        }

        /// <summary>
        /// The settings object is changed in place; the store is written only once settings are
        /// ready, while the notification is raised either way.
        /// </summary>
        private void UpdateMetricsCsvExport(Action<MetricsCsvExportStore.Settings> change, string propertyName)
        {
            change(_metricsCsvExportSettings);
            if (_settingsReady)
                MetricsCsvExportStore.Save(_database, _metricsCsvExportSettings);
            OnPropertyChanged(propertyName);
        }

        // ---- Local sensor API --------------------------------------------------------------

        public bool LocalApiEnabled
        {
            get => IsAutomationAvailable && _localApiSettings.Enabled;
            set => UpdateLocalApi(s => s.Enabled = value);
        }

        public bool LocalApiRemoteAccessEnabled
        {
            get => _localApiSettings.RemoteAccessEnabled;
            set => UpdateLocalApi(s => s.RemoteAccessEnabled = value);
        }

        public int LocalApiPort
        {
            get => _localApiSettings.Port;
            // A port outside 1 to 65535, such as 0 or 70000, falls back to the store's default
            // port.
            set => UpdateLocalApi(s => s.Port = value > 0 && value <= 65535 ? value : LocalSensorApiStore.DefaultPort);
        }

        public bool ShowLocalApiEndpoint => LocalApiEnabled;

        public string LocalApiEndpointUrl => LocalSensorApiStore.BuildBrowserEndpointUrl(LocalApiPort, _localApiSettings.ApiToken);

        public bool ShowLocalApiLanEndpoint => LocalApiEnabled && LocalApiRemoteAccessEnabled;

        /// <summary>
        /// Each read detects the LAN address anew, so the URL follows address changes.
        /// </summary>
        public string LocalApiLanEndpointUrl =>
            LocalSensorApiStore.BuildLanEndpointUrl(LocalApiPort, LocalSensorApiServer.DetectLanIPv4Address(), _localApiSettings.ApiToken);

        public string LocalApiLanEndpointStatusText
        {
            get
            {
                if (!ShowLocalApiLanEndpoint)
                    return string.Empty;
                // Shows active only while the server is running and listening on the LAN.
                return Loc.Get(_localApi.IsRunning && _localApi.IsLanListening ? "LocalApi.Status.LanActive" : "LocalApi.Status.LanFailed");
            }
        }

        public string LocalApiLanFirewallStatusText => GetLocalApiLanFirewallStatusText();

        public string LocalApiLanActionResultText => _localApiLanActionResultText;

        public string LocalApiLanLastSyncText => GetLocalApiLanLastSyncText();

        /// <summary>What the Hub app needs to pair with this PC: address, port, token and name.</summary>
        public string LocalApiHubPairingJson
        {
            get
            {
                if (!ShowLocalApiLanEndpoint)
                    return string.Empty;

                // Built by hand with JsonString for the text values; the port is written unquoted
                // in invariant culture, giving for example
                // {"host":"…","port":8085,"token":"…","name":"PC-1"}.
                return "{\"host\":" + JsonString(LocalSensorApiServer.DetectLanIPv4Address())
                       + ",\"port\":" + LocalApiPort.ToString(System.Globalization.CultureInfo.InvariantCulture)
                       + ",\"token\":" + JsonString(_localApiSettings.ApiToken)
                       + ",\"name\":" + JsonString(Environment.MachineName) + "}";
            }
        }

        /// <summary>
        /// Change, save once settings are ready, then apply to the running server and raise the
        /// endpoint properties.
        /// </summary>
        private void UpdateLocalApi(Action<LocalSensorApiStore.Settings> change)
        {
            change(_localApiSettings);
            if (_settingsReady)
                LocalSensorApiStore.Save(_database, _localApiSettings);
            SyncLocalApi();
            NotifyLocalApiEndpointChanged();
        }

        /// <summary>
        /// Backslashes are escaped before quotes, so the backslash added for a quote is not doubled
        /// again: the input a"b becomes "a\"b". Null becomes the JSON literal null.
        /// </summary>
        private static string JsonString(string value) =>
            value == null
                ? "null"
                : "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        // ---- Local AI (Ollama), saved with the startup page's button ---------------------

        public bool OllamaEnabled
        {
            get => _ollamaSettings.Enabled;
            set => _ollamaSettings.Enabled = value;
        }

        public string OllamaEndpoint
        {
            get => _ollamaSettings.Endpoint;
            set => _ollamaSettings.Endpoint = value;
        }

        /// <summary>Blank: the first model the server lists.</summary>
        public string OllamaModel
        {
            get => _ollamaSettings.Model;
            set => _ollamaSettings.Model = value;
        }

        public string StartupSettingsStatusText
        {
            get => _startupSettingsStatusText;
            private set => SetProperty(ref _startupSettingsStatusText, value);
        }

        /// <summary>
        /// Writes only the Ollama settings; the status text confirms the save.
        /// </summary>
        private void SaveStartupSettings()
        {
            OllamaSettingsStore.Save(_database, _ollamaSettings);
            StartupSettingsStatusText = Loc.Get("Startup.Saved");
        }

        // ---- Energy cost -------------------------------------------------------------------

        /// <summary>Electricity price in EUR per kWh.</summary>
        public double EnergyCostPerKwh
        {
            get => _energyCostSettings.EurPerKwh;
            set
            {
                // Zero, negative prices and changes smaller than 0.00001 are ignored.
                if (value <= 0 || Math.Abs(_energyCostSettings.EurPerKwh - value) < 0.00001)
                    return;
                _energyCostSettings.EurPerKwh = value;
                if (_settingsReady)
                    EnergyCostStore.Save(_database, _energyCostSettings);
                OnPropertyChanged();
                OnPropertyChanged(nameof(EnergyCostPerKwhCents));
                RefreshEnergyCostSummary();
            }
        }

        /// <summary>The same price in cents, as the settings page shows it (35 = 0.35 EUR).</summary>
        public double EnergyCostPerKwhCents
        {
            // Rounded to two decimals for display: 0.3456 EUR gives 34.56; setting 35 stores 0.35
            // through EnergyCostPerKwh and its checks.
            get => Math.Round(EnergyCostPerKwh * 100, 2);
            set => EnergyCostPerKwh = value / 100.0;
        }

        public string EnergyCostSummary
        {
            get => _energyCostSummary;
            private set => SetProperty(ref _energyCostSummary, value);
        }

        // ---- Commands ----------------------------------------------------------------------

        public ICommand ToggleMonitoringCommand { get; private set; }
        public ICommand RefreshNowCommand { get; private set; }
        public ICommand FilterBySeverityCommand { get; private set; }
        public ICommand ToggleOnlyPausedSensorsCommand { get; private set; }
        public ICommand ClearSearchCommand { get; private set; }
        public ICommand ExpandAllGroupsCommand { get; private set; }
        public ICommand CollapseAllGroupsCommand { get; private set; }
        public ICommand ShowSensorsSectionCommand { get; private set; }
        public ICommand ShowProgramsSectionCommand { get; private set; }
        public ICommand ShowToolsSectionCommand { get; private set; }
        public ICommand ShowTaskManagerSectionCommand { get; private set; }
        public ICommand ShowSystemReportSectionCommand { get; private set; }
        public ICommand RefreshProgramsCommand { get; private set; }
        public ICommand LaunchProgramCommand { get; private set; }
        public ICommand RestartAsAdminCommand { get; private set; }
        public ICommand RestartAsNormalUserCommand { get; private set; }
        public ICommand InstallPawnIoCommand { get; private set; }
        public ICommand DismissSmartTipCommand { get; private set; }
        public ICommand ToggleFavoriteCommand { get; private set; }
        public ICommand CopySensorIdCommand { get; private set; }
        public ICommand ToggleMuteAlertsCommand { get; private set; }
        public ICommand EditSensorThresholdCommand { get; private set; }
        public ICommand ToggleSensorMonitoringCommand { get; private set; }
        public ICommand PauseGroupMonitoringCommand { get; private set; }
        public ICommand ResumeGroupMonitoringCommand { get; private set; }
        public ICommand ResumeVisibleGroupSensorsCommand { get; private set; }
        public ICommand ToggleGameOverlayCommand { get; private set; }
        public ICommand ShowLicenseInfoCommand { get; private set; }
        public ICommand ExportHtmlReportCommand => _exportHtmlReportCommand;
        public ICommand ExportDiagnosticCommand => _exportDiagnosticCommand;
        public ICommand ExportSettingsCommand { get; private set; }
        public ICommand ImportSettingsCommand { get; private set; }
        public ICommand FactoryResetCommand { get; private set; }
        public ICommand SaveStartupSettingsCommand { get; private set; }
        public ICommand OpenLocalApiEndpointCommand => _openLocalApiEndpointCommand;
        public ICommand OpenLocalApiLanEndpointCommand => _openLocalApiLanEndpointCommand;
        public ICommand CopyHubPairingCommand => _copyHubPairingCommand;
        public ICommand RegenerateLocalApiTokenCommand => _regenerateLocalApiTokenCommand;
        public ICommand TestCompanionConnectionCommand => _testCompanionConnectionCommand;
        public ICommand AddCompanionFirewallRuleCommand => _addCompanionFirewallRuleCommand;

        private void CreateCommands()
        {
            // The CanExecute lambdas read the current state each time they are asked; for
            // RefreshNowCommand, RaiseManualRefreshCommandState makes the button ask again.
            ToggleMonitoringCommand = new RelayCommand(_ => ToggleMonitoring(), _ => !IsMainNavigationLocked && ShowSensorsSection);
            // Disabled while a manual refresh is running, as _manualRefreshActive records.
            RefreshNowCommand = new RelayCommand(_ => RequestManualRefresh(),
                _ => IsMonitoring && AreSensorsReadyForRefresh && Volatile.Read(ref _manualRefreshActive) == 0);
            FilterBySeverityCommand = new RelayCommand(ApplySeverityFilter, _ => !IsMainNavigationLocked);
            ToggleOnlyPausedSensorsCommand = new RelayCommand(_ => ToggleOnlyPausedSensorsFilter(), _ => IsPerSensorMonitoringAvailable);
            ClearSearchCommand = new RelayCommand(_ => ClearSensorSearch());
            ExpandAllGroupsCommand = new RelayCommand(_ => SetAllGroupsExpanded(true), _ => SensorGroups.Count > 0);
            CollapseAllGroupsCommand = new RelayCommand(_ => SetAllGroupsExpanded(false), _ => SensorGroups.Count > 0);
            ShowSensorsSectionCommand = CreateSectionCommand(MainContentSection.Sensors);
            ShowProgramsSectionCommand = CreateSectionCommand(MainContentSection.Programs);
            ShowToolsSectionCommand = CreateSectionCommand(MainContentSection.Tools);
            ShowTaskManagerSectionCommand = CreateSectionCommand(MainContentSection.TaskManager);
            ShowSystemReportSectionCommand = CreateSectionCommand(MainContentSection.SystemReport);
            RefreshProgramsCommand = new RelayCommand(_ => RefreshPrograms(), _ => !_programsLoading);
            LaunchProgramCommand = new RelayCommand(LaunchProgram);
            RestartAsAdminCommand = new RelayCommand(_ => RestartAsAdministrator(), _ => !IsRunningElevated);
            RestartAsNormalUserCommand = new RelayCommand(_ => RestartAsNormalUser(), _ => IsRunningElevated);
            InstallPawnIoCommand = new RelayCommand(_ => InstallPawnIo(), _ => ShowInstallPawnIoButton);
            DismissSmartTipCommand = new RelayCommand(DismissSmartTip);
            ToggleFavoriteCommand = new RelayCommand(ToggleFavoriteSensor);
            CopySensorIdCommand = new RelayCommand(CopySensorIdentifier);
            ToggleMuteAlertsCommand = new RelayCommand(ToggleMuteSensorAlerts);
            EditSensorThresholdCommand = new RelayCommand(EditSensorThreshold);
            ToggleSensorMonitoringCommand = new RelayCommand(ToggleSensorMonitoring, _ => IsPerSensorMonitoringAvailable);
            // A parameter that is not a group arrives as null, which SetGroupMonitoring ignores.
            PauseGroupMonitoringCommand = new RelayCommand(p => SetGroupMonitoring(p as SensorGroupViewModel, false, visibleOnly: false), _ => IsGroupMonitoringAvailable);
            ResumeGroupMonitoringCommand = new RelayCommand(p => SetGroupMonitoring(p as SensorGroupViewModel, true, visibleOnly: false), _ => IsGroupMonitoringAvailable);
            ResumeVisibleGroupSensorsCommand = new RelayCommand(p => SetGroupMonitoring(p as SensorGroupViewModel, true, visibleOnly: true), _ => IsGroupMonitoringAvailable);
            ToggleGameOverlayCommand = new RelayCommand(_ => ToggleGameOverlayDebounced());
            ShowLicenseInfoCommand = new RelayCommand(_ => ShowLicenseInfo());
            _exportHtmlReportCommand = new RelayCommand(_ => ExportHtmlReport(), _ => IsSystemReportAvailable && !IsMainNavigationLocked);
            _exportDiagnosticCommand = new RelayCommand(_ => ExportDiagnosticBundle(), _ => IsDiagnosticExportAvailable);
            ExportSettingsCommand = new RelayCommand(_ => ExportSettingsBundle());
            ImportSettingsCommand = new RelayCommand(_ => ImportSettingsBundle());
            FactoryResetCommand = new RelayCommand(_ => PerformFactoryReset());
            SaveStartupSettingsCommand = new RelayCommand(_ => SaveStartupSettings());
            _openLocalApiEndpointCommand = new RelayCommand(_ => OpenUrl(LocalApiEndpointUrl), _ => ShowLocalApiEndpoint);
            _openLocalApiLanEndpointCommand = new RelayCommand(_ => OpenUrl(LocalApiLanEndpointUrl),
                _ => ShowLocalApiLanEndpoint && !string.IsNullOrEmpty(LocalApiLanEndpointUrl));
            _copyHubPairingCommand = new RelayCommand(_ => CopyTextToClipboard(LocalApiHubPairingJson), _ => ShowLocalApiLanEndpoint);
            _regenerateLocalApiTokenCommand = new RelayCommand(_ => RegenerateLocalApiToken(), _ => ShowLocalApiLanEndpoint);
            _testCompanionConnectionCommand = new RelayCommand(TestLocalApiConnection, _ => ShowLocalApiEndpoint);
            _addCompanionFirewallRuleCommand = new RelayCommand(AddLocalApiLanFirewallRule, _ => ShowLocalApiLanEndpoint);
        }

        private RelayCommand CreateSectionCommand(MainContentSection section) =>
            new RelayCommand(_ => SetMainSection(section), _ => !IsMainNavigationLocked && CanActivateMainSection(section));

        /// <summary>
        /// RelayCommand does not requery by itself, so the command state and the button's
        /// visibility property are raised together.
        /// </summary>
        private void RaiseManualRefreshCommandState()
        {
            (RefreshNowCommand as RelayCommand)?.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(ShowRefreshNowButton));
        }

        private void ToggleMonitoring()
        {
            if (IsMonitoring)
            {
                IsMonitoring = false;
                ArmNextPollCountdown();
                return;
            }

            StartMonitoring();
        }

        private void ClearSensorSearch()
        {
            SensorSearchText = string.Empty;
            // Applied at once instead of waiting for the debounce tick.
            ApplyDebouncedSearch();
        }

        private void SetAllGroupsExpanded(bool expanded)
        {
            // The cache is set first so that hydration of the newly expanded groups sees them open.
            _suppressGroupExpandHydration = true;
            try
            {
                foreach (var group in SensorGroups)
                    SetGroupExpanded(group.ExpanderKey, expanded);
                SetAllExpandersExpanded(expanded);
            }
            finally
            {
                _suppressGroupExpandHydration = false;
            }

            // Collapsing needs no further work; expanding gives every deferred sensor a tile and
            // then recomputes the search match state.
            if (expanded)
            {
                HydrateAllDeferredSensors();
                UpdateSearchMatchState();
            }
        }

        private static void SetAllExpandersExpanded(bool expanded) =>
            GroupExpanderBehavior.SetAllExpanded(expanded, persist: false);

        private void ShowLicenseInfo()
        {
            // Modal; RefreshLicenseState is handed over as the callback.
            var window = new ActivationWindow(System.Windows.Application.Current?.MainWindow, RefreshLicenseState);
            window.ShowDialog();
        }

        private static void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;

            try
            {
                // With UseShellExecute the URL opens in the default handler; Start may return null
                // then, which using accepts, and a returned process object is disposed at once.
                using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }))
                {
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Could not open " + url + ": " + ex.Message, nameof(MainViewModel));
            }
        }

        private static void CopyTextToClipboard(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;

            try
            {
                System.Windows.Clipboard.SetText(text);
            }
            catch
            {
                // Another program may hold the clipboard.
            }
        }

        // ---- Polling engine ----------------------------------------------------------------

        private void StartMonitoring()
        {
            // A disposed view model does not start again.
            if (Volatile.Read(ref _disposed) != 0)
                return;

            // Until the startup polls finish, the main navigation is locked and the progress text
            // names the sensor step.
            if (_startupSensorHydrationActive)
            {
                IsInitializing = true;
                InitializationProgressText = Loc.Get("Main.Startup.Step.Sensors");
            }

            IsMonitoring = true;
            RequestAutoPoll();
        }

        /// <summary>
        /// Starts one regular poll on a worker unless one is already running. Runs on the UI
        /// thread, where the id snapshots are taken; the result is applied by the UI refresh timer.
        /// </summary>
        private void RequestAutoPoll()
        {
            if (Volatile.Read(ref _disposed) != 0 || !IsMonitoring)
                return;
            // Claims the single pending slot; a request while a poll runs is dropped, and a later
            // timer tick or request tries again.
            if (Interlocked.CompareExchange(ref _autoPollPending, 1, 0) != 0)
                return;

            // Everything the worker needs is copied here on the UI thread, so the worker never
            // reads the live settings or collections.
            var showInactive = _showInactiveSensors;
            // Lightweight reads are not used while the startup polls are still filling the
            // dashboard.
            var lightweight = _preferLightweightPolls && !_startupSensorHydrationActive;
            var knownIds = GetPollKnownSensorIdsSnapshot();
            var disabledIds = GetPollDisabledSensorIdsSnapshot();
            var fullScan = IsFullScanDue(knownIds);
            // Stamped before the worker starts, so a request right after this one does not
            // schedule a second full scan.
            if (fullScan)
                _lastFullScanUtc = DateTime.UtcNow;

            Task.Run(() =>
            {
                PollCycleResult result;
                try
                {
                    // Both run on every poll; WaitForHardwareReady returns at once after its first
                    // run.
                    EnsureHardwareStarted();
                    WaitForHardwareReady();
                    result = CollectPollCycle(showInactive, lightweight, knownIds, disabledIds, fullScan, null, false);
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogError(ex, "Sensor poll failed.", nameof(MainViewModel));
                    PostToUi(() => SetHardwareError(ex.Message, true));
                    // An empty result still runs the startup retries, so a failing first read
                    // cannot leave the dashboard initializing for ever.
                    result = new PollCycleResult
                    {
                        Updates = new List<PollSampleUpdate>(),
                        RawSamples = new List<SensorSample>(),
                        SeenSensorIds = new HashSet<string>(StringComparer.Ordinal),
                        IsFullScan = fullScan,
                    };
                }
                finally
                {
                    // Cleared before the result is handed over, so a poll the result asks for
                    // (the startup catalog pass) is never dropped as a duplicate.
                    Interlocked.Exchange(ref _autoPollPending, 0);
                }

                // Stamped at hand-over time, after any long first wait.
                result.Timestamp = DateTime.Now;
                QueuePollResultForUi(result);
            });
        }

        /// <summary>
        /// Refreshes the sensors of the expanded groups now, on a worker. A request while one runs
        /// is remembered and served right after it.
        /// </summary>
        private void RequestManualRefresh()
        {
            if (Volatile.Read(ref _disposed) != 0 || !IsMonitoring)
                return;
            // Three clicks during a running refresh produce one follow-up refresh, not three,
            // because the pending flag is a single bit.
            if (Interlocked.CompareExchange(ref _manualRefreshActive, 1, 0) != 0)
            {
                Interlocked.Exchange(ref _manualRefreshPending, 1);
                return;
            }

            RaiseManualRefreshCommandState();
            // The targets are the sensors the dashboard shows plus the remembered
            // background-health sensors.
            var targetIds = BuildDashboardVisibleSensorIds();
            AppendBackgroundHealthSensorIds(targetIds);
            // With nothing to refresh, the flag is released and a regular poll is asked for
            // instead.
            if (targetIds.Count == 0)
            {
                Interlocked.Exchange(ref _manualRefreshActive, 0);
                RaiseManualRefreshCommandState();
                RequestAutoPoll();
                return;
            }

            var showInactive = _showInactiveSensors;
            var knownIds = GetPollKnownSensorIdsSnapshot();
            var disabledIds = GetPollDisabledSensorIdsSnapshot();
            Task.Run(() =>
            {
                try
                {
                    // Lightweight, no full scan, with targets and visibleGroupsOnly set, so
                    // CollectPollCycle reads only the targets at high priority and skips SNMP, fan
                    // curves, energy observation and the population report.
                    var result = CollectPollCycle(showInactive, true, knownIds, disabledIds, false, targetIds, true);
                    result.Timestamp = DateTime.Now;
                    QueuePollResultForUi(result);
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogError(ex, "Manual sensor refresh failed.", nameof(MainViewModel));
                }
                finally
                {
                    // Cleared on the worker before the follow-up is posted, so that follow-up can
                    // claim the slot again.
                    Interlocked.Exchange(ref _manualRefreshActive, 0);
                    PostToUi(() =>
                    {
                        RaiseManualRefreshCommandState();
                        if (Interlocked.Exchange(ref _manualRefreshPending, 0) != 0)
                            RequestManualRefresh();
                    });
                }
            });
        }

        /// <summary>
        /// Overwrites a result the UI has not taken yet; only the newest one is applied.
        /// </summary>
        private void QueuePollResultForUi(PollCycleResult result)
        {
            lock (_pendingUiLock)
                _pendingUiResult = result;
        }

        /// <summary>
        /// Full catalog scans run at start, while nothing is known yet, and then every 30 s; less
        /// often while another section is shown (90 s) or the window is in the background (120 s).
        /// In between only the known sensors are read.
        /// </summary>
        private bool IsFullScanDue(HashSet<string> knownIds)
        {
            // Startup, a missing id set and an empty id set all get a full scan.
            if (_startupSensorHydrationActive || knownIds == null || knownIds.Count == 0)
                return true;

            // The background state takes precedence over the section being shown.
            var interval = _isWindowInBackground
                ? FullSensorScanIntervalBackground
                : ShowSensorsSection ? FullSensorScanInterval : FullSensorScanIntervalIdle;
            return DateTime.UtcNow - _lastFullScanUtc >= interval;
        }

        /// <summary>Every id the dashboard knows: tiles, deferred samples and cached updates.</summary>
        private HashSet<string> GetPollKnownSensorIdsSnapshot()
        {
            // A union of all three, since a sensor may be known only through its deferred or
            // cached update.
            var ids = new HashSet<string>(_sensorMap.Keys, StringComparer.Ordinal);
            ids.UnionWith(_deferredPollSamples.Keys);
            ids.UnionWith(_pollUpdateCache.Keys);
            return ids;
        }

        /// <summary>
        /// A copy, so pausing a sensor during a poll does not change the set the worker is reading.
        /// </summary>
        private HashSet<string> GetPollDisabledSensorIdsSnapshot() =>
            new HashSet<string>(_disabledSensorIds, StringComparer.Ordinal);

        /// <summary>Arms the schedule timer for the effective interval, or stops it.</summary>
        private void SyncPollingTimer()
        {
            if (_pollScheduleTimer == null || Volatile.Read(ref _disposed) != 0)
                return;

            var seconds = GetEffectivePollSeconds();
            // The timer runs only while monitoring, with an automatic interval and after startup;
            // otherwise it is disarmed with Timeout.Infinite.
            var run = IsMonitoring && seconds > 0 && AreSensorsReadyForRefresh;
            // Seconds to milliseconds for both due time and period: 2.5 s gives 2500.
            var period = run ? (int)Math.Round(seconds * 1000) : Timeout.Infinite;
            _pollScheduleTimer.Change(period, period);
            // The watchdog gets the same on/off state and interval.
            _watchdog.Configure(run, seconds);
            ArmNextPollCountdown();
            OnPropertyChanged(nameof(ShowRefreshNowButton));
            OnPropertyChanged(nameof(ShowNextUpdateStatusInFooter));
        }

        /// <summary>The selected interval; at least 30 s in the background when slowing down is on.</summary>
        private double GetEffectivePollSeconds()
        {
            // 3 s when no option is selected yet.
            var seconds = _selectedRefreshOption?.Seconds ?? 3;
            // A manual interval (0) stays manual in the background too.
            if (seconds > 0 && _slowRefreshInBackground && _isWindowInBackground)
                seconds = Math.Max(seconds, BackgroundPollSeconds);
            return seconds;
        }

        /// <summary>One of the offered intervals; anything else becomes the 3 s default.</summary>
        private static double NormalizeAutoRefreshSeconds(double seconds)
        {
            // The 0.01 tolerance absorbs rounding in the stored text.
            foreach (var (_, optionSeconds) in RefreshOptionDefinitions)
            {
                if (Math.Abs(optionSeconds - seconds) < 0.01)
                    return optionSeconds;
            }

            return 3;
        }

        private void EnsureHardwareStarted()
        {
            // The progress text is posted to the UI thread; reaching done >= total, for example 4
            // of 4, marks the warm-up as done.
            _hardware.Start((done, total) =>
            {
                if (done >= total)
                    _hardwareWarmupDone = true;
                PostToUi(() => InitializationProgressText = Loc.Format("Main.Startup.Step.Hardware", done, total));
            });
        }

        /// <summary>Waits once, at most 10 s, for the reader's start-up warm-up passes to finish.</summary>
        private void WaitForHardwareReady()
        {
            if (_hardwareReadyWaited)
                return;

            var watch = Stopwatch.StartNew();
            // Stops when the warm-up is done, the catalog is ready, 10 s have passed or the view
            // model is disposed, checking every 50 ms; the worker thread is blocked meanwhile.
            while (!_hardwareWarmupDone && !_hardware.IsSensorCatalogReady
                   && watch.ElapsedMilliseconds < HardwareReadyTimeoutMs && Volatile.Read(ref _disposed) == 0)
                Thread.Sleep(50);
            // Set after a timeout too, so later polls skip the wait.
            _hardwareReadyWaited = true;
        }

        /// <summary>
        /// Reads the sensors (all, the known ones, or the manual targets) and turns each sample into
        /// an update: alert evaluation, alert actions, readings to store and history seeds for new
        /// sensors. Runs on a worker thread; it touches no bound state.
        /// </summary>
        private static readonly object AnomalyDetectionSync = new object();

        private PollCycleResult CollectPollCycle(
            bool showInactive,
            bool lightweight,
            HashSet<string> knownIds,
            HashSet<string> disabledIds,
            bool fullScan,
            HashSet<string> manualTargetIds,
            bool visibleGroupsOnly)
        {
            var timestamp = DateTime.Now;
            List<SensorSample> samples;
            // Manual targets come first; a full scan or no known ids reads everything; otherwise
            // only the known ids are requested.
            if (manualTargetIds != null && manualTargetIds.Count > 0)
                samples = _hardware.ReadSensors(manualTargetIds, highPriority: true);
            else if (fullScan || knownIds == null || knownIds.Count == 0)
                samples = _hardware.ReadAll(0, lightweight);
            else
                samples = _hardware.ReadSensors(knownIds);
            // A null read counts as empty, so the rest still runs and the watchdog is not told of
            // success.
            samples ??= new List<SensorSample>();
            // The first full read is audited once in the log (why tabs may show few values).
            if (fullScan && !visibleGroupsOnly)
                HardwareSensorPopulationReport.LogOnce(samples, IsRunningElevated);
            // SNMP samples join the regular polls only, not a manual refresh of visible groups.
            if (!visibleGroupsOnly)
                SnmpSensorProvider.AppendSamples(samples, timestamp);

            // IsFullScan stays false whenever manual targets were given, and the seen ids start
            // empty so duplicates can be spotted below.
            var result = new PollCycleResult
            {
                Updates = new List<PollSampleUpdate>(samples.Count),
                ReadingsToSave = new List<SensorReading>(),
                SeenSensorIds = new HashSet<string>(StringComparer.Ordinal),
                NewSensorKeys = new List<SensorReading>(),
                RawSamples = samples,
                Timestamp = timestamp,
                IsFullScan = fullScan && manualTargetIds == null,
                VisibleGroupsOnlyUiUpdate = visibleGroupsOnly,
                ManualRefreshTargetIds = manualTargetIds,
            };
            var loggedAlerts = new List<AlertEntry>();
            // Read once, so a toggle during the loop cannot split one poll between saving and not
            // saving.
            var saveReadings = _saveReadingsToDatabase;

            foreach (var sample in samples)
            {
                var info = sample?.Info;
                // Samples without info or identifier are skipped, and a later sample with an id
                // already seen in this poll is dropped, so the first one wins.
                if (info == null || string.IsNullOrEmpty(info.Identifier) || !result.SeenSensorIds.Add(info.Identifier))
                    continue;

                var id = info.Identifier;
                // NaN means no reading: such a sensor still gets an update, with Unknown severity,
                // but is not evaluated, alerted on or stored. A sample without its own timestamp
                // takes the poll time.
                var hasReading = !double.IsNaN(sample.Value);
                var update = new PollSampleUpdate
                {
                    Info = info,
                    Value = sample.Value,
                    HasReading = hasReading,
                    Severity = SensorSeverity.Unknown,
                    Timestamp = sample.Timestamp == default ? timestamp : sample.Timestamp,
                    SkipMonitoring = disabledIds != null && disabledIds.Contains(id),
                };

                // Paused sensors skip anomaly detection, alert evaluation and storage, but still
                // produce an update.
                if (hasReading && !update.SkipMonitoring)
                {
                    // The detector keeps unlocked state; the auto and manual polls may overlap.
                    lock (AnomalyDetectionSync)
                        LocalAnomalyDetectionService.Observe(id, update.Value, info.SensorType, DateTime.UtcNow);
                    update.LoggedAlert = ProcessSensorSample(info, update.Value, update.Timestamp, out var severity);
                    update.Severity = severity;
                    // The logged alert of a muted sensor is neither saved nor acted on; its
                    // severity still reaches the update.
                    if (update.LoggedAlert != null && !_alerts.IsMuted(id))
                    {
                        loggedAlerts.Add(update.LoggedAlert);
                        // A profile switch asked for by an alert action is posted to the UI
                        // thread, since this runs on a worker.
                        _alertActions.HandleAlert(severity,
                            profile => PostToUi(() => ApplyMonitoringProfile(profile)),
                            AlertSoundOnCritical);
                    }

                    // Only monitored sensors with a reading are stored.
                    if (saveReadings)
                        result.ReadingsToSave.Add(CreateReading(info, update.Value, update.Severity, update.Timestamp));
                }

                // A sensor absent from the known-id copy is new to the dashboard; when no ids are
                // known yet, every sensor is.
                if (knownIds == null || !knownIds.Contains(id))
                    result.NewSensorKeys.Add(new SensorReading { SensorIdentifier = id, HardwareType = info.HardwareType });

                result.Updates.Add(update);
            }

            // After startup the seeds of new sensors are read from the database here, on the
            // worker.
            if (result.NewSensorKeys.Count > 0)
            {
                // During startup the seeds are loaded after the first render (EnqueueStartupHistorySeeds).
                if (_startupSensorHydrationActive)
                    result.PendingHistorySeedKeys = result.NewSensorKeys;
                else
                    AttachHistorySeeds(result.Updates, result.NewSensorKeys);
            }

            // Runs on every poll; empty lists lead to no database call.
            StorePollData(result.ReadingsToSave, loggedAlerts);
            if (!visibleGroupsOnly)
            {
                // Fan curves and the energy estimate take only the regular polls, which read
                // everything or all known sensors.
                _fanCurveAuto.Apply(samples);
                _energyCost.ObserveSamples(samples);
            }

            // An empty read does not count as a success for the watchdog.
            if (samples.Count > 0)
                _watchdog.NotifyPollSuccess();
            return result;
        }

        /// <summary>
        /// Evaluates one reading against the thresholds with the sensor's range this session (a
        /// value that never moved counts as stable); returns the alert to log, if any.
        /// </summary>
        private AlertEntry ProcessSensorSample(SensorInfo info, double value, DateTime timestamp, out SensorSeverity severity)
        {
            double min, max;
            bool hasStats;
            // Locked because automatic and manual polls can evaluate the same sensor at the same
            // time.
            lock (_sessionRanges)
            {
                hasStats = _sessionRanges.TryGetValue(info.Identifier, out var range);
                // Without history the range goes out as MaxValue and MinValue with hasStats false,
                // and storage starts at (value, value). Values 40, 42, 38: the third call
                // evaluates with min 40 and max 42, then stores (38, 42); the current value is not
                // part of the range it is judged against.
                min = hasStats ? range.Min : double.MaxValue;
                max = hasStats ? range.Max : double.MinValue;
                _sessionRanges[info.Identifier] = hasStats ? (Math.Min(min, value), Math.Max(max, value)) : (value, value);
            }

            return _alerts.Process(info, value, timestamp, min, max, hasStats, out severity);
        }

        private static SensorReading CreateReading(SensorInfo info, double value, SensorSeverity severity, DateTime timestamp) =>
            new SensorReading
            {
                SensorIdentifier = info.Identifier,
                SensorName = info.Name,
                HardwareName = info.HardwareName,
                HardwareType = info.HardwareType,
                SensorType = info.SensorType,
                Unit = info.Unit,
                Value = value,
                Severity = severity,
                Timestamp = timestamp,
            };

        /// <summary>
        /// Seeds are matched to updates by identifier; sensors without stored readings get no seed.
        /// </summary>
        private void AttachHistorySeeds(List<PollSampleUpdate> updates, List<SensorReading> keys)
        {
            var seeds = LoadHistorySeeds(keys);
            if (seeds == null || seeds.Count == 0)
                return;

            foreach (var update in updates)
            {
                if (seeds.TryGetValue(update.Info.Identifier, out var history) && history != null && history.Count > 0)
                    update.HistorySeed = history;
            }
        }

        private Dictionary<string, List<SensorReading>> LoadHistorySeeds(List<SensorReading> keys)
        {
            // No query until the database is known to hold readings.
            if (!HasStoredReadingHistory || keys == null || keys.Count == 0)
                return null;

            try
            {
                return _database.GetRecentReadingsForSensors(keys, HistorySeedLimit);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Sparkline history could not be loaded: " + ex.Message, nameof(MainViewModel));
                return null;
            }
        }

        /// <summary>
        /// Loads the stored history of the sensors found at startup off the UI thread and seeds
        /// their sparklines afterwards.
        /// </summary>
        private void EnqueueStartupHistorySeeds(List<SensorReading> keys)
        {
            // The continuation runs on the thread pool; a load that did not complete yields no
            // seeds.
            Task.Run(() => LoadHistorySeeds(keys)).ContinueWith(task =>
            {
                var seeds = task.Status == TaskStatus.RanToCompletion ? task.Result : null;
                if (seeds == null || seeds.Count == 0)
                    return;

                PostToUi(() =>
                {
                    foreach (var pair in seeds)
                    {
                        // Sensors removed or paused while the load ran get no seed.
                        if (_sensorMap.TryGetValue(pair.Key, out var sensor) && sensor.IsMonitoringEnabled && pair.Value?.Count > 0)
                            sensor.SeedHistory(pair.Value);
                    }
                }, DispatcherPriority.Background);
            }, TaskScheduler.Default);
        }

        private void StorePollData(List<SensorReading> readings, List<AlertEntry> alerts)
        {
            try
            {
                if (readings.Count > 0)
                {
                    _database.SaveReadings(readings);
                    // After the first saved readings the history flag is checked again on the UI
                    // thread, so HasStoredReadingHistory can turn true.
                    if (_hasStoredReadingHistory != true)
                        PostToUi(() => RefreshStoredReadingHistoryCache());
                }

                if (alerts.Count > 0)
                    _database.SaveAlerts(alerts);
            }
            catch (Exception ex)
            {
                // A storage failure is logged and the poll result is still handed to the UI.
                ApplicationLogger.LogWarning("Poll data could not be stored: " + ex.Message, nameof(MainViewModel));
            }
        }

        /// <summary>Deletes stored readings and alerts older than the retention period.</summary>
        private void PurgeExpiredReadings()
        {
            // The retention is read here on the UI thread before the worker starts.
            var retention = TimeSpan.FromDays(_retentionDays);
            Task.Run(() =>
            {
                try
                {
                    _database.PurgeOldData(retention);
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogWarning("Retention purge failed: " + ex.Message, nameof(MainViewModel));
                }
            });
        }

        /// <summary>
        /// Ends the startup state in the UI: IsInitializing false unlocks navigation, and
        /// everything that depends on AreSensorsReadyForRefresh is raised again.
        /// </summary>
        private void NotifySensorRefreshReadinessChanged()
        {
            IsInitializing = false;
            InitializationProgressText = Loc.Get("Main.Startup.Step.Ready");
            OnPropertyChanged(nameof(AreSensorsReadyForRefresh));
            OnPropertyChanged(nameof(NextUpdateStatusText));
            RaiseManualRefreshCommandState();
        }

        // ---- Dashboard: summary, groups, filters -------------------------------------------

        /// <summary>
        /// Counts every known sensor once: tiles by their own state (an unpaused tile whose group is
        /// collapsed by its newer deferred sample), sensors without a tile by their latest cached update.
        /// </summary>
        private void UpdateSummary()
        {
            // Tiles are counted before the cache, so a sensor with a tile is classified by its
            // tile or deferred update, not by a cached one.
            int warning = 0, critical = 0, monitored = 0, paused = 0;
            var counted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var sensor in Sensors)
            {
                // A deferred update wins over the tile unless the tile itself is paused.
                if (counted.Add(sensor.Identifier))
                    AccumulateSummaryBucket(
                        _deferredPollSamples.TryGetValue(sensor.Identifier, out var deferred) && !IsSensorIndividuallyPaused(sensor)
                            ? ClassifyUpdate(deferred)
                            : ClassifySensor(sensor),
                        ref warning, ref critical, ref monitored, ref paused);
            }

            foreach (var pair in _pollUpdateCache)
            {
                if (counted.Add(pair.Key))
                    AccumulateSummaryBucket(ClassifyUpdate(pair.Value), ref warning, ref critical, ref monitored, ref paused);
            }

            ApplySummaryCounts(warning, critical, monitored, paused);
            OnPropertyChanged(nameof(MonitoringStatusText));
        }

        /// <summary>
        /// Paused first, then no reading, then severity; a sensor without a reading counts in no
        /// bucket.
        /// </summary>
        private SummaryTileBucket ClassifySensor(SensorViewModel sensor)
        {
            if (IsSensorIndividuallyPaused(sensor))
                return SummaryTileBucket.Paused;
            if (!sensor.HasReading)
                return SummaryTileBucket.None;
            return BucketForSeverity(sensor.Severity);
        }

        private SummaryTileBucket ClassifyUpdate(PollSampleUpdate update)
        {
            if (IsUpdateIndividuallyPaused(update))
                return SummaryTileBucket.Paused;
            // Hidden sensors, such as inactive ones while those are hidden or ones filtered as
            // misleading, are not counted.
            if (!update.HasReading || !ShouldShowSensorOnDashboard(update, _showInactiveSensors))
                return SummaryTileBucket.None;
            return BucketForSeverity(ResolveEffectiveAlertSeverity(update));
        }

        /// <summary>
        /// Unknown and Normal both count as normal.
        /// </summary>
        private static SummaryTileBucket BucketForSeverity(SensorSeverity severity) => severity switch
        {
            SensorSeverity.Critical => SummaryTileBucket.ActiveCritical,
            SensorSeverity.Warning => SummaryTileBucket.ActiveWarning,
            _ => SummaryTileBucket.ActiveNormal,
        };

        /// <summary>
        /// Rounded half away from zero: 1 of 8 sensors gives 12.5, shown as 13%; with no sensors it
        /// shows 0%.
        /// </summary>
        private string FormatPercentOfTotal(int count) =>
            (SensorCount > 0 ? (int)Math.Round(count * 100.0 / SensorCount, MidpointRounding.AwayFromZero) : 0) + "%";

        /// <summary>The tray tooltip: status and the main temperatures (Windows allows 63 characters).</summary>
        private void UpdateTrayStatusText(IReadOnlyList<SensorSample> samples)
        {
            // Built as the status first, then CPU and GPU temperatures when the samples contain
            // them.
            var text = "SensorPulse – " + MonitoringStatusText;
            if (samples != null && samples.Count > 0)
            {
                var metrics = QuicklookMetricsHelper.FromSamples(samples, Alerts.Count);
                if (metrics.CpuTempC.HasValue)
                    text += " · CPU " + Math.Round(metrics.CpuTempC.Value) + " °C";
                if (metrics.GpuTempC.HasValue)
                    text += " · GPU " + Math.Round(metrics.GpuTempC.Value) + " °C";
            }

            // Cut to 63 characters, so a long status with both temperatures can lose its tail.
            TrayStatusText = text.Length > 63 ? text.Substring(0, 63) : text;
        }

        /// <summary>
        /// Shows the energy estimate and, while readings are stored, writes its pseudo sensors to
        /// the history.
        /// </summary>
        private void RefreshEnergyCostSummary()
        {
            // The price is read once and used for both the summary and the snapshot.
            var price = EnergyCostPerKwh;
            if (!_energyCost.HasData)
            {
                EnergyCostSummary = Loc.Get("EnergyCost.NoData");
                return;
            }

            EnergyCostSummary = _energyCost.BuildSummary(price);
            // The pseudo readings are stored only while saving readings is on.
            if (!SaveReadingsToDatabase)
                return;

            var readings = EnergyCostHistoryHelper.BuildReadings(_energyCost.CreateSnapshot(price), DateTime.Now);
            if (readings == null || readings.Count == 0)
                return;
            // Saved on a worker through the same path as poll data, with no alerts.
            Task.Run(() => StorePollData(readings, new List<AlertEntry>()));
        }

        private void BumpSensorMapRevision()
        {
            Interlocked.Increment(ref _sensorMapRevision);
        }

        /// <summary>
        /// Makes SensorGroups match the desired groups in order, keeping existing group instances
        /// (and so their expanders) by expander key.
        /// </summary>
        private void ReconcileSensorGroups(List<SensorGroupViewModel> desired)
        {
            // Empty groups are dropped before matching.
            var wanted = desired.Where(group => group.Count > 0).ToList();
            var wantedKeys = new HashSet<string>(wanted.Select(group => group.ExpanderKey), StringComparer.Ordinal);
            // Backwards, so RemoveAt does not shift indexes still to be visited.
            for (var i = SensorGroups.Count - 1; i >= 0; i--)
            {
                if (!wantedKeys.Contains(SensorGroups[i].ExpanderKey))
                    SensorGroups.RemoveAt(i);
            }

            // After removal, each position i gets a new group or has the existing one moved there.
            // Current [A, B, C], wanted [C, A]: B is removed giving [A, C], C moves from 1 to 0,
            // and A stays at 1.
            for (var i = 0; i < wanted.Count; i++)
            {
                var group = wanted[i];
                var index = FindSensorGroupIndex(group.ExpanderKey);
                if (index < 0)
                {
                    SensorGroups.Insert(i, group);
                    continue;
                }

                var existing = SensorGroups[index];
                existing.SyncSensors(group.Sensors);
                existing.DeferredCount = group.DeferredCount;
                existing.RefreshLocalizedDisplayName(group.DisplayName);
                if (index != i)
                    SensorGroups.Move(index, i);
            }
        }

        private int FindSensorGroupIndex(string expanderKey)
        {
            for (var i = 0; i < SensorGroups.Count; i++)
            {
                if (string.Equals(SensorGroups[i].ExpanderKey, expanderKey, StringComparison.Ordinal))
                    return i;
            }

            return -1;
        }

        private SensorGroupViewModel BuildSensorGroupViewModel(IGrouping<string, SensorViewModel> group)
        {
            var sensors = group.OrderBy(sensor => sensor.Name, StringComparer.CurrentCulture).ToList();
            // Treated as the favorites group only if every sensor is a favorite and the key equals
            // the localized favorites name; it then keeps that name and gets no merge key.
            var isFavorites = sensors.All(sensor => sensor.IsFavorite)
                              && string.Equals(group.Key, Loc.Get("Favorites.GroupName"), StringComparison.Ordinal);
            var title = isFavorites
                ? group.Key
                : SensorGroupDisplayHelper.ChooseBestGroupTitle(sensors.Select(sensor => sensor.Info));
            // The first sensor by name supplies the merge key used to match deferred samples to
            // the group.
            var groupKey = isFavorites ? null : GetSensorMergeKey(sensors[0].Info);
            return new SensorGroupViewModel(group.Key, title, groupKey, isFavorites, sensors);
        }

        /// <summary>The deferred samples of a group that the current filters and search let through.</summary>
        private List<PollSampleUpdate> FilterDeferredForCurrentView(List<PollSampleUpdate> updates)
        {
            var result = new List<PollSampleUpdate>();
            if (updates == null)
                return result;

            foreach (var update in updates)
            {
                if (update?.Info == null)
                    continue;
                // A paused sensor stays even when it would be hidden, so the paused-only filter
                // can list it.
                if (!ShouldShowSensorOnDashboard(update, _showInactiveSensors) && !IsUpdateIndividuallyPaused(update))
                    continue;
                if (!MatchesCurrentSummaryTileFilter(update) || !MatchesSearchText(update.Info, null))
                    continue;
                result.Add(update);
            }

            return result;
        }

        /// <summary>Search text, severity filter and paused-only filter applied to one tile.</summary>
        private bool SensorMatchesSearch(SensorViewModel sensor)
        {
            if (sensor == null || !MatchesSearchText(sensor.Info, sensor.TileTitle))
                return false;

            var paused = IsSensorIndividuallyPaused(sensor);
            if (_showOnlyPausedSensors && !paused)
                return false;

            // The severity filter excludes paused tiles and tiles without a reading.
            return _selectedSeverityFilter == SensorSeverityFilter.All
                   || (!paused && sensor.HasReading && MatchesSeverityFilter(sensor.Severity));
        }

        private bool MatchesSearchText(SensorInfo info, string tileTitle)
        {
            // An empty or whitespace search matches everything; otherwise a case-insensitive
            // substring of name, hardware, type or tile title, so "gpu" matches a hardware name
            // containing "GPU".
            var query = _sensorSearchText?.Trim();
            if (string.IsNullOrEmpty(query))
                return true;

            return Contains(info?.Name, query)
                   || Contains(info?.HardwareName, query)
                   || Contains(info?.SensorType, query)
                   || Contains(tileTitle, query);
        }

        private static bool Contains(string text, string query) =>
            !string.IsNullOrEmpty(text) && text.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;

        /// <summary>
        /// The Normal filter lets Unknown through, since it only excludes Warning and Critical.
        /// </summary>
        private bool MatchesSeverityFilter(SensorSeverity severity) => _selectedSeverityFilter switch
        {
            SensorSeverityFilter.Normal => severity != SensorSeverity.Warning && severity != SensorSeverity.Critical,
            SensorSeverityFilter.Warning => severity == SensorSeverity.Warning,
            SensorSeverityFilter.Critical => severity == SensorSeverity.Critical,
            _ => true,
        };

        /// <summary>The summary-card filter (severity or paused-only) for a sensor known by its update.</summary>
        private bool MatchesCurrentSummaryTileFilter(PollSampleUpdate update)
        {
            if (update?.Info == null)
                return false;

            // A sensor counts as paused if either its update or its tile says so.
            var paused = IsUpdateIndividuallyPaused(update)
                         || (_sensorMap.TryGetValue(update.Info.Identifier, out var sensor) && IsSensorIndividuallyPaused(sensor));
            if (_showOnlyPausedSensors)
                return paused;

            return _selectedSeverityFilter == SensorSeverityFilter.All
                   || (!paused && update.HasReading && MatchesSeverityFilter(ResolveEffectiveAlertSeverity(update)));
        }

        private bool ShouldShowSensorOnDashboard(PollSampleUpdate update, bool showInactive) =>
            update != null && ShouldShowSensorOnDashboard(update.Info, showInactive);

        private bool ShouldShowSensorOnDashboard(SensorSample sample, bool showInactive) =>
            sample != null && ShouldShowSensorOnDashboard(sample.Info, showInactive);

        /// <summary>Misleading limit sensors never show; inactive ones only when asked for.</summary>
        private static bool ShouldShowSensorOnDashboard(SensorInfo info, bool showInactive)
        {
            if (info == null || string.IsNullOrEmpty(info.Identifier) || MisleadingSensorFilter.ShouldHide(info))
                return false;
            return showInactive || !info.IsInactive;
        }

        /// <summary>Battery and drive-wear sensors keep feeding alerts and health even when hidden.</summary>
        private static bool ShouldBypassDashboardFilter(PollSampleUpdate update) =>
            update?.Info != null && HardwareSensorHealthHelper.IsBackgroundHealthSensor(update.Info);

        private void TrackBackgroundHealthSensor(SensorInfo info)
        {
            if (info != null && !string.IsNullOrEmpty(info.Identifier) && HardwareSensorHealthHelper.IsBackgroundHealthSensor(info))
                _backgroundHealthSensorIds.Add(info.Identifier);
        }

        private void AppendBackgroundHealthSensorIds(HashSet<string> ids)
        {
            if (ids != null && _backgroundHealthSensorIds.Count > 0)
                ids.UnionWith(_backgroundHealthSensorIds);
        }

        private bool IsUpdateIndividuallyPaused(PollSampleUpdate update) =>
            update?.Info != null && (update.SkipMonitoring || _disabledSensorIds.Contains(update.Info.Identifier));

        private bool IsSensorIndividuallyPaused(SensorViewModel sensor) =>
            sensor != null && (!sensor.IsMonitoringEnabled || _disabledSensorIds.Contains(sensor.Identifier));

        /// <summary>
        /// An empty identifier starts enabled.
        /// </summary>
        private bool ResolveInitialMonitoringEnabled(string identifier) =>
            string.IsNullOrEmpty(identifier) || !_disabledSensorIds.Contains(identifier);

        /// <summary>
        /// While inactive sensors are hidden, a sensor that reads only zero when its tile is made
        /// (a parked fan, an unused header) starts paused; the user can resume it.
        /// </summary>
        private bool ShouldAutoPauseZeroSensorOnInit(PollSampleUpdate update)
        {
            if (_showInactiveSensors || update?.Info == null || !update.HasReading || update.SkipMonitoring)
                return false;
            // Favorites and background-health sensors are not auto-paused.
            if (_favoriteSensorIds.Contains(update.Info.Identifier) || ShouldBypassDashboardFilter(update))
                return false;
            // Judged as if no range were known yet, with the same MaxValue and MinValue pair
            // ProcessSensorSample uses for a sensor without history.
            return SensorReadingStateHelper.ShouldTreatAsInactive(update.Info, update.Value, double.MaxValue, double.MinValue, false);
        }

        private static void AutoPauseZeroSensorOnInit(SensorViewModel sensor)
        {
            sensor.IsMonitoringEnabled = false;
        }

        /// <summary>Removes the tiles of sensors the full scan no longer reports.</summary>
        private bool RemoveStaleSensors(HashSet<string> seenSensorIds)
        {
            // Nothing to compare without a seen set or tiles; the result tells whether any tile
            // was removed.
            if (seenSensorIds == null || _sensorMap.Count == 0)
                return false;

            var stale = _sensorMap.Values.Where(sensor => !seenSensorIds.Contains(sensor.Identifier)).ToList();
            if (stale.Count == 0)
                return false;

            RemoveSensorsFromUi(stale);
            return true;
        }

        /// <summary>
        /// Map, collection, health set and alerts are updated together; the revision is bumped once
        /// per batch.
        /// </summary>
        private void RemoveSensorsFromUi(List<SensorViewModel> sensors)
        {
            foreach (var sensor in sensors)
            {
                _sensorMap.Remove(sensor.Identifier);
                Sensors.Remove(sensor);
                _backgroundHealthSensorIds.Remove(sensor.Identifier);
                RemoveActiveAlert(sensor.Identifier);
            }

            BumpSensorMapRevision();
        }

        private void ApplyDashboardFilterChange()
        {
            // Filtering needs tiles for sensors in collapsed groups too, so those are hydrated
            // first.
            if (HasActiveDashboardFilter)
                HydrateSensorsForDashboardFilter();
            RebuildSensorGroups();
            UpdateSearchMatchState();
        }

        private void ApplyDebouncedSearch()
        {
            _searchDebounceTimer.Stop();
            // The tick also fires when the text went back to the applied value; then nothing is
            // rebuilt.
            if (string.Equals(_sensorSearchText, _pendingSensorSearchText, StringComparison.Ordinal))
                return;

            // A non-blank search hydrates every deferred sensor before the groups are rebuilt.
            _sensorSearchText = _pendingSensorSearchText;
            OnPropertyChanged(nameof(SearchEmptyMessage));
            // Sensors of collapsed groups get tiles, so the search finds them too.
            if (!string.IsNullOrWhiteSpace(_sensorSearchText))
                HydrateAllDeferredSensors();
            RebuildSensorGroups();
            UpdateSearchMatchState();
        }

        private void RebuildRetentionPresets()
        {
            RetentionPresets.Clear();
            foreach (var (labelKey, days) in RetentionPresetDefinitions)
                RetentionPresets.Add(new RetentionPresetOption(labelKey, days));

            // A stored day count that matches no preset leaves the selection null, while
            // RetentionText still shows the days.
            _selectedRetentionPreset = RetentionPresets.FirstOrDefault(option => option.Days == _retentionDays);
            OnPropertyChanged(nameof(SelectedRetentionPreset));
            OnPropertyChanged(nameof(RetentionText));
        }

        // ---- Per-sensor and group monitoring ----------------------------------------------

        /// <summary>Pauses or resumes monitoring of one sensor; the paused ids are stored.</summary>
        private void ToggleSensorMonitoring(object parameter)
        {
            if (parameter is not SensorViewModel sensor || !IsPerSensorMonitoringAvailable)
                return;

            // The flag passed means enable and equals the current paused state: a paused tile is
            // resumed, an active one paused.
            SetSensorMonitoring(sensor.Identifier, IsSensorIndividuallyPaused(sensor));
            CompleteMonitoringChange();
        }

        /// <summary>Pauses or resumes every sensor of a group, or only the paused tiles it shows.</summary>
        private void SetGroupMonitoring(SensorGroupViewModel group, bool enable, bool visibleOnly)
        {
            if (group == null || !group.SupportsGroupMonitoring || !IsGroupMonitoringAvailable)
                return;

            // Tiles first; without visibleOnly, deferred sensors with the group's merge key are
            // added as well.
            var ids = new HashSet<string>(group.Sensors.Select(sensor => sensor.Identifier), StringComparer.Ordinal);
            if (!visibleOnly)
            {
                foreach (var update in _deferredPollSamples.Values)
                {
                    if (update?.Info != null && string.Equals(GetSensorMergeKey(update.Info), group.GroupKey, StringComparison.Ordinal))
                        ids.Add(update.Info.Identifier);
                }
            }

            foreach (var id in ids)
                SetSensorMonitoring(id, enable);
            CompleteMonitoringChange();
        }

        /// <summary>
        /// Works for ids without a tile too: the id set changes and only an existing tile is
        /// updated.
        /// </summary>
        private void SetSensorMonitoring(string identifier, bool enable)
        {
            if (enable)
                _disabledSensorIds.Remove(identifier);
            else
                _disabledSensorIds.Add(identifier);

            if (_sensorMap.TryGetValue(identifier, out var sensor))
                sensor.IsMonitoringEnabled = enable;
            if (!enable)
                RemoveActiveAlert(identifier);
        }

        private void CompleteMonitoringChange()
        {
            // Saved once per batch, not once per sensor.
            PersistSetting(DisabledSensorsSettingKey, DisabledSensorsSerializer.Serialize(_disabledSensorIds));
            ReconcileActiveAlerts();
            RebuildSensorGroups();
            UpdateSummary();
            UpdateSearchMatchState();
        }

        // ---- Active alerts -----------------------------------------------------------------

        /// <summary>
        /// Adds or refreshes the live alert of a sensor in warning or critical state; any other
        /// state, a muted or a paused sensor removes it.
        /// </summary>
        private void UpdateActiveAlert(SensorInfo info, double value, SensorSeverity severity, DateTime timestamp)
        {
            if (info == null || string.IsNullOrEmpty(info.Identifier))
                return;

            var id = info.Identifier;
            // Normal or unknown severity, a mute or a pause removes the alert.
            if ((severity != SensorSeverity.Warning && severity != SensorSeverity.Critical)
                || _alerts.IsMuted(id) || _disabledSensorIds.Contains(id))
            {
                RemoveActiveAlert(id);
                return;
            }

            var message = AlertService.BuildMessage(info, value, severity);
            if (_activeAlertMap.TryGetValue(id, out var alert))
            {
                // Occurrences counts severity changes: Warning, then Critical, then Warning again
                // gives 3.
                if (alert.Severity != severity)
                    alert.Occurrences++;
                alert.Severity = severity;
                alert.Value = value;
                alert.Message = message;
                alert.Timestamp = timestamp;
                return;
            }

            alert = new ActiveAlertViewModel
            {
                SensorIdentifier = id,
                SensorName = info.Name,
                HardwareName = info.HardwareName,
                Unit = info.Unit,
                FirstSeen = timestamp,
                Value = value,
                Severity = severity,
                Message = message,
                Timestamp = timestamp,
                Occurrences = 1,
            };
            _activeAlertMap[id] = alert;
            // Newest alerts go to the top.
            Alerts.Insert(0, alert);
            OnPropertyChanged(nameof(ActiveAlertsTitle));
        }

        private void RemoveActiveAlert(string identifier)
        {
            if (string.IsNullOrEmpty(identifier) || !_activeAlertMap.TryGetValue(identifier, out var alert))
                return;

            _activeAlertMap.Remove(identifier);
            Alerts.Remove(alert);
            OnPropertyChanged(nameof(ActiveAlertsTitle));
        }

        /// <summary>Drops alerts of sensors that are gone, paused or muted.</summary>
        private void ReconcileActiveAlerts()
        {
            // ToList copies the keys because RemoveActiveAlert changes the map during the loop.
            foreach (var id in _activeAlertMap.Keys.ToList())
            {
                // A sensor counts as known by tile or by deferred update; without a tile, sensor
                // stays null.
                var known = _sensorMap.TryGetValue(id, out var sensor) || _deferredPollSamples.ContainsKey(id);
                if (!known || _alerts.IsMuted(id) || _disabledSensorIds.Contains(id)
                    || (sensor != null && IsSensorIndividuallyPaused(sensor)))
                    RemoveActiveAlert(id);
            }
        }

        // ---- Overlay windows ---------------------------------------------------------------
        // The windows are kept as plain objects so the view model itself loads without WPF; only
        // the members that show them need it.

        private object _benchmarkOverlayWindowHandle;
        private object _benchmarkStatsOverlayWindowHandle;
        private object _overlayWindowHandle;
        private DateTime _lastOverlayToggleUtc = DateTime.MinValue;

        private BenchmarkOverlayWindow _benchmarkOverlayWindow
        {
            get => (BenchmarkOverlayWindow)_benchmarkOverlayWindowHandle;
            set => _benchmarkOverlayWindowHandle = value;
        }

        private BenchmarkStatsOverlayWindow _benchmarkStatsOverlayWindow
        {
            get => (BenchmarkStatsOverlayWindow)_benchmarkStatsOverlayWindowHandle;
            set => _benchmarkStatsOverlayWindowHandle = value;
        }

        private OverlayWindow _overlayWindow
        {
            get => (OverlayWindow)_overlayWindowHandle;
            set => _overlayWindowHandle = value;
        }

        /// <summary>Shows or closes the overlay window and starts or stops its refresh loop.</summary>
        private void SyncGameOverlayRefreshLoop()
        {
            if (GameOverlayEnabled && Volatile.Read(ref _disposed) == 0)
            {
                ShowGameOverlayWindow();
                _gameOverlayRefresh.Start();
            }
            else
            {
                _gameOverlayRefresh.Stop();
                if (_overlayWindowHandle != null)
                    CloseGameOverlayWindow();
            }
        }

        private void SyncGameOverlayWindow()
        {
            if (GameOverlayEnabled)
                ShowGameOverlayWindow();
        }

        private void ShowGameOverlayWindow()
        {
            if (_overlayWindow == null)
            {
                var window = new OverlayWindow(Overlay, _gameOverlayScalePercent);
                // The handler clears the handle only if it still points at this window, so a
                // replacement opened meanwhile is kept.
                window.Closed += (_, __) =>
                {
                    if (ReferenceEquals(_overlayWindowHandle, window))
                        _overlayWindowHandle = null;
                };
                _overlayWindow = window;
            }

            SyncOverlayDisplayOptions();
            _overlayWindow.Show();
        }

        private void CloseGameOverlayWindow()
        {
            var window = _overlayWindow;
            // The field is cleared before Close, so the Closed handler finds no match and any work
            // triggered by closing sees no window.
            _overlayWindow = null;
            window?.Close();
        }

        /// <summary>Hotkey and tray toggle; a second toggle within 350 ms (a key repeat) is ignored.</summary>
        private void ToggleGameOverlayDebounced()
        {
            var now = DateTime.UtcNow;
            if (now - _lastOverlayToggleUtc < OverlayToggleDebounce)
                return;
            _lastOverlayToggleUtc = now;
            GameOverlayEnabled = !GameOverlayEnabled;
        }

        /// <summary>A game started from the Programs section gets the overlay.</summary>
        private void EnsureGameOverlayForLaunch()
        {
            if (!GameOverlayEnabled && LicenseCapabilities.CanUseOverlay)
                GameOverlayEnabled = true;
        }

        /// <summary>The overlay's 0.5 s tick: newest poll samples, shown on the UI thread.</summary>
        private void RefreshGameOverlayFromLatestSamples()
        {
            // A local copy of the reference, so the posted action uses the list seen here even if
            // a newer poll replaces _lastRawSamples.
            var samples = _lastRawSamples;
            if (samples == null || samples.Count == 0)
                return;
            PostToUi(() => Overlay.UpdateFromSamples(samples));
        }

        // ---- Factories and screenshot support ----------------------------------------------

        public SnmpMonitorViewModel CreateSnmpMonitorViewModel()
        {
            // The callback keeps this view model's copy and the running service in step whenever
            // the SNMP view model reports new settings.
            return new SnmpMonitorViewModel(_database, _snmp, _snmpSettings, settings =>
            {
                _snmpSettings = settings;
                _snmp.ApplySettings(settings);
            });
        }

        /// <summary>A fixed program list for the website screenshots.</summary>
        public void ApplyScreenshotDemoPrograms()
        {
            var now = DateTime.Now;
            // Sizes use shifts: 48L << 30 is 48 GiB and 300L << 20 is 300 MiB.
            var entries = new List<InstalledAppEntry>
            {
                DemoProgram("Racing Simulator", "Games", true, 48L << 30, now),
                DemoProgram("Space Strategy", "Games", true, 21L << 30, now),
                DemoProgram("Photo Studio", "Apps", false, 3L << 30, now),
                DemoProgram("Office Suite", "Apps", false, 5L << 30, now),
                DemoProgram("Media Player", "General", false, 300L << 20, now),
                DemoProgram("Code Editor", "General", false, 900L << 20, now),
            };
            _programsLoaded = true;
            ApplyProgramScanResults(entries);
        }

        private static InstalledAppEntry DemoProgram(string name, string category, bool isGame, long diskBytes, DateTime scannedAt) =>
            new InstalledAppEntry
            {
                Name = name,
                CategoryKey = category,
                IsGame = isGame,
                DiskBytes = diskBytes,
                LaunchPath = string.Empty,
                ScannedAt = scannedAt,
            };
    }
}

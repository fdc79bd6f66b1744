/*
 * Backs the Tools window, with one tab of state and commands per tool. The constructor wires the
 * commands, services, a localized compression level list and a two-second dispatcher timer. The
 * SelectedTabIndex setter then loads each tab's data when the tab is chosen. InitializeAsync fills
 * thresholds, histories, fans and the GPU, CPU and system panels behind a progress overlay. Heavy
 * reads run on Task.Run and are applied back on the UI synchronization context, guarded by
 * _disposed, a current cancellation source or a load version so late or superseded results are
 * dropped. OnActivated and OnDeactivated start and stop the live timer, and Dispose unhooks
 * events, cancels pending work and stops the two test services.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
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
    /// The Tools hub: construction, lifetime and the tabs 0 Thresholds, 1 Alert history, 2 System,
    /// 3 Health, 4 Storage, 5 Fan control, 6 CPU info, 7 GPU info, 8 Benchmark, 9 Compression,
    /// 10 Editor, 11 Server, 12 Logs (ZIP browser, health check, benchmark runs and log loading
    /// are in the other two pieces).
    /// </summary>
    public sealed partial class ToolsViewModel
    {
        /// <summary>
        /// Values stored in SelectedLogSection; IsWindowsLogSection compares against
        /// LogSectionWindows ordinally, so the text must match exactly, including case.
        /// </summary>
        public const string LogSectionWindows = "Windows";
        public const string LogSectionSensorPulse = "SensorPulse";
        /// <summary>
        /// These indices must match the tab order bound to SelectedTabIndex; the tab setter, the
        /// live timer and IsTabLoading all switch on them. Tabs 0–2, 10 and 11 have no constant and
        /// trigger no load when selected.
        /// </summary>
        public const int TabHealth = 3;
        public const int TabStorage = 4;
        public const int TabFans = 5;
        public const int TabCpu = 6;
        public const int TabGpu = 7;
        public const int TabBenchmark = 8;
        public const int TabCompression = 9;
        public const int TabLogs = 12;
        /// <summary>
        /// Caps both the rows read from the database and the length of the list built for display.
        /// </summary>
        private const int AlertHistoryLimit = 500;
        /// <summary>
        /// Passed with the live alerts and the severity filter to the display helper each time the
        /// alert history list is rebuilt.
        /// </summary>
        private static readonly TimeSpan AlertDuplicateWindow = TimeSpan.FromMinutes(5);

        private readonly MainViewModel _main;
        private readonly DatabaseService _database;
        private readonly AlertService _alerts;
        private readonly HardwareMonitorService _hardware;
        /// <summary>
        /// Services created inline are owned by this view model; Dispose stops and disposes the
        /// network speed test and performance test services.
        /// </summary>
        private readonly ArchiveCompressionService _archiveCompression = new ArchiveCompressionService();
        private readonly BenchmarkHistoryService _benchmarkHistory;
        private readonly NetworkSpeedTestService _networkSpeedTest = new NetworkSpeedTestService();
        private readonly PerformanceTestService _performanceTest = new PerformanceTestService();
        private readonly LogViewerService _logViewer = new LogViewerService();
        private readonly WindowsEventLogService _windowsEventLog = new WindowsEventLogService();
        /// <summary>
        /// Taken from the main view model, so fan curve state is shared with it; the fan code reads
        /// it through ?. and falls back to the Manual preset.
        /// </summary>
        private readonly FanCurveAutoService _fanCurveAuto;
        private readonly FanControlService _fanControl;
        private readonly GpuInfoService _gpuInfo = new GpuInfoService();
        /// <summary>
        /// Created stopped in the constructor; OnActivated starts it, OnDeactivated stops it, and
        /// Dispose stops it and removes its Tick handler.
        /// </summary>
        private readonly DispatcherTimer _liveTimer;
        private Window _ownerWindow;
        /// <summary>
        /// Set once by Dispose; continuations and queued dispatcher callbacks check it before
        /// touching bound collections.
        /// </summary>
        private bool _disposed;
        private int _selectedTabIndex;
        private string _exportStatus;

        private CancellationTokenSource _compressionCancellation;
        private bool _compressionSuppressDriveNavigation;
        private string _compressionStatus;
        private string _compressionCurrentPath;
        private string _compressionPathInput;
        private string _selectedCompressionDrive;
        private CompressionBrowserEntry _selectedCompressionEntry;
        private CompressionLevelOption _selectedCompressionLevel;
        private double _compressionProgress;
        private bool _isCompressionBusy;

        private bool _isWindowsHealthBusy;
        private string _windowsHealthStatus;
        private string _windowsHealthOverallHeadline;
        private string _windowsHealthOverallDetail;
        private string _windowsHealthOverallStatusLabel;
        private SensorSeverity _windowsHealthOverallSeverity;
        private WindowsHealthFinding _selectedWindowsHealthFinding;
        private int _windowsHealthRefreshGeneration;

        private int _alertHistoryDays = 7;
        private AlertHistorySeverityFilter _alertHistorySeverityFilter = AlertHistorySeverityFilter.All;

        private StorageDriveRow _selectedStorageDrive;
        private LargeFileRow _selectedLargeFile;
        private CancellationTokenSource _largeFileScanCancellation;
        private string _storageStatus;
        private bool _isLargeFileScanRunning;
        private NetworkAdapterRow _selectedNetworkAdapter;

        private GpuStressGlControl _gpu3DControl;
        private int _benchmarkRunSerial;
        private int _activeBenchmarkRunSerial;
        private int _lastRecordedBenchmarkSerial;
        private int _benchmarkStopInProgress;
        private int _benchmarkTempSampleInFlight;
        private PerformanceTestType _activeBenchmarkRunType;
        private BenchmarkScoreboardSnapshot? _lastSavedBenchmarkScoreboard;
        private PerformanceTestType _selectedBenchmarkType = PerformanceTestType.Cpu;
        private CpuStressProfile _selectedCpuStressProfile = CpuStressProfile.SmallFft;
        private bool _gpu3DLiteMode;
        /// <summary>
        /// Starts at 30 seconds; the constructor replaces it with a positive saved value, and the
        /// property setter never lets it drop below 5.
        /// </summary>
        private int _benchmarkDurationSeconds = 30;
        private StorageDriveRow _selectedBenchmarkDiskDrive;
        private GpuBenchmarkRow _selectedBenchmarkGpu;
        private string _benchmarkStatus;
        private string _benchmarkLiveValue;
        private double _benchmarkProgress;
        private bool _isBenchmarkRunning;
        private bool _isBenchmarkStopping;
        private bool _isBenchmarkHistoryExpanded = true;
        private int _benchmarkCpuScore;
        private int _benchmarkMemoryScore;
        private int _benchmarkDiskScore;
        private int _benchmarkNetworkScore;
        private int _benchmarkGpuScore;

        private EditorDocumentViewModel _activeEditorDocument;
        private string _editorFindText;
        private string _editorReplaceText;
        private bool _editorMatchCase;
        private bool _editorWholeWord;
        private bool _editorUseRegex;
        private bool _isEditorFindVisible;
        private bool _isEditorReplaceVisible;
        private string _editorFindFolderPath;
        private string _editorFindSummary;
        private string _editorStatus;
        private string _editorGoToLineText;
        private bool _editorWordWrap;
        private bool _editorShowLineNumbers = true;
        private bool _isEditorFolderSearchRunning;
        private CancellationTokenSource _editorFolderSearchCancellation;

        private string _selectedLogSection = LogSectionSensorPulse;
        private LogViewerService.LogTypeFilter _sensorPulseLogTypeFilter = LogViewerService.LogTypeFilter.All;
        private string _windowsEventLogName = "Application";
        private string _windowsLogLevelFilter = "All";
        private string _logSearchText;
        /// <summary>
        /// 1440 minutes is the 24-hour preset of the time filter.
        /// </summary>
        private int _logTimeFilterMinutes = 1440;
        /// <summary>
        /// While true, LogTimeFilterMinutes reports -1 and log queries use the two custom UTC
        /// bounds instead of a minute count.
        /// </summary>
        private bool _logTimeFilterCustom;
        private DateTime? _logCustomFromUtc;
        private DateTime? _logCustomToUtc;
        private string _logsStatus;
        private bool _isLogsLoading;
        private bool _logsAutoRefresh;
        /// <summary>
        /// Each log load is tagged with a version; ApplyLogEntries discards results whose version
        /// is no longer this value.
        /// </summary>
        private int _logsRefreshVersion;
        private CancellationTokenSource _logLoadCancellation;
        private Stopwatch _logsLoadingStopwatch;

        public ToolsViewModel(MainViewModel main, DatabaseService database, AlertService alerts, HardwareMonitorService hardware)
        {
            // Only main is required; _alerts and _database are used through null checks in the
            // threshold and alert history paths. main.FanCurveAuto is read just below, which is
            // why main must not be null.
            _main = main ?? throw new ArgumentNullException(nameof(main));
            _database = database;
            _alerts = alerts;
            _hardware = hardware;
            // The benchmark history service works on the same database instance as the rest of the
            // view model.
            _benchmarkHistory = new BenchmarkHistoryService(database);
            _fanCurveAuto = main.FanCurveAuto;
            _fanControl = new FanControlService(hardware);

            // Commands first: the refresh paths below raise CanExecute on them.
            CreateCommands();
            InitializeWindowsHealthTab();
            BenchmarkCards = CreateBenchmarkCards();
            UpdateBenchmarkCardAvailability();
            UpdateBenchmarkCardSelection();
            // Four display choices map onto three System.IO.Compression levels; the order matters
            // because the default below is picked by index.
            CompressionLevels = new[]
            {
                new CompressionLevelOption(Loc.Get("Compression.Level.Store"), CompressionLevel.NoCompression),
                new CompressionLevelOption(Loc.Get("Compression.Level.Fast"), CompressionLevel.Fastest),
                new CompressionLevelOption(Loc.Get("Compression.Level.Normal"), CompressionLevel.Optimal),
                new CompressionLevelOption(Loc.Get("Compression.Level.Maximum"), CompressionLevel.Optimal)
            };
            // Index 2 is the Normal entry (CompressionLevel.Optimal), used until the user picks
            // another level.
            _selectedCompressionLevel = CompressionLevels[2];
            // The drive list is filled once here; the Compression tab navigates to the first of
            // these drives when it opens with no current path.
            foreach (var drive in _archiveCompression.GetRootDrives())
                CompressionDrives.Add(drive);

            EditorWorkspace = new EditorWorkspaceViewModel();
            EditorColors = CreateEditorColors();
            _benchmarkStatus = Loc.Get("Benchmark.Idle");
            // A saved value of 0 or below leaves the 30-second default; a positive value below 5
            // is raised, e.g. 3 becomes 5 and 45 stays 45.
            var savedDuration = ToolsUiSettingsStore.LoadBenchmarkDurationSeconds();
            if (savedDuration > 0)
                _benchmarkDurationSeconds = Math.Max(5, savedDuration);
            // The folder search of the editor starts in the user's Documents folder.
            _editorFindFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // Both test services share one handler; OnTestProgressChanged copes with being called
            // on any thread.
            _networkSpeedTest.ProgressChanged += OnTestProgressChanged;
            _performanceTest.ProgressChanged += OnTestProgressChanged;
            // LanguageChanged is a static event, so this subscription keeps the view model
            // reachable until Dispose removes it.
            LocalizationService.LanguageChanged += OnLanguageChanged;

            // The timer is not started here; ticks begin only after OnActivated.
            _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _liveTimer.Tick += OnLiveTimerTick;
        }

        public LoadingOverlayController LoadingOverlay { get; } = new LoadingOverlayController();
        public LoadingOverlayController BenchmarkStoppingOverlay { get; } = new LoadingOverlayController();

        public Action RequestEditorFindFocus { get; set; }
        public Action RequestEditorFindFolderFocus { get; set; }

        /// <summary>
        /// SyncGpu3DIdlePreview raises exactly one of these two events on every call, so handlers
        /// receive repeated requests or releases and must tolerate them.
        /// </summary>
        public event EventHandler Gpu3DIdlePreviewRequested;
        public event EventHandler Gpu3DIdlePreviewReleased;

        /// <summary>
        /// Shared status line for threshold, alert history and fan operations as well as exports.
        /// </summary>
        public string ExportStatus
        {
            get => _exportStatus;
            set => SetProperty(ref _exportStatus, value);
        }

        /// <summary>Each tab loads on its first visit.</summary>
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            // When SetProperty reports no change, such as the same tab being set again, every load
            // below is skipped. Fans and Logs reload on each change to their tab, while Storage,
            // CPU, GPU, the benchmark lists and the compression browser load only while their data
            // is still empty.
            set
            {
                if (!SetProperty(ref _selectedTabIndex, value))
                    return;

                switch (value)
                {
                    case TabHealth:
                        EnsureWindowsHealthTabLoaded();
                        break;
                    case TabStorage:
                        if (StorageDrives.Count == 0)
                            RefreshStorage();
                        break;
                    case TabFans:
                        RefreshFans();
                        break;
                    case TabCpu:
                        if (CpuPanels.Count == 0)
                            RefreshCpuInfo();
                        break;
                    case TabGpu:
                        if (GpuPanels.Count == 0)
                            RefreshGpuInfo();
                        break;
                    case TabBenchmark:
                        if (NetworkAdapters.Count == 0)
                            RefreshNetworkAdapters();
                        // The disk benchmark picks its drive from the storage list.
                        if (StorageDrives.Count == 0)
                            RefreshStorage();
                        break;
                    case TabCompression:
                        // Navigates only when no folder is open yet and at least one drive was
                        // found at construction.
                        if (string.IsNullOrWhiteSpace(CompressionCurrentPath) && CompressionDrives.Count > 0)
                            NavigateCompressionTo(CompressionDrives[0]);
                        break;
                    case TabLogs:
                        RefreshLogs();
                        break;
                }

                // Runs after every tab change, so leaving the Benchmark tab releases the GPU 3D
                // preview and coming back can request it again.
                SyncGpu3DIdlePreview();
            }
        }

        /// <summary>
        /// Every dialog and save dialog shown by this view model uses this owner; until it is set,
        /// they get a null owner.
        /// </summary>
        public void SetOwnerWindow(Window owner)
        {
            _ownerWindow = owner;
        }

        public async Task InitializeAsync()
        {
            // The synchronous refreshes run on the caller's thread. The three Task.Run steps read
            // hardware off the UI thread, and ConfigureAwait(true) resumes on the UI context
            // before the observable collections are filled. An exception ends the sequence at that
            // step and is logged, leaving the later panels empty; the overlay is completed in
            // every case.
            LoadingOverlay.Begin("Tools.Loading.Title", "Tools.Loading.Step.Thresholds");
            try
            {
                RefreshThresholds();
                LoadingOverlay.Report(15, "Tools.Loading.Step.Alerts");
                RefreshAlertHistory();
                RefreshBenchmarkHistoryCore();
                RefreshBenchmarkScoreSnapshotHistoryCore();
                LoadingOverlay.Report(35, "Tools.Loading.Step.Fans");
                RefreshFans();
                LoadingOverlay.Report(50, "Tools.Loading.Step.Gpu");
                var gpuPanels = await Task.Run(() => _gpuInfo.GetGpuPanels(false)).ConfigureAwait(true);
                ApplyGpuPanels(gpuPanels);
                LoadingOverlay.Report(70, "Tools.Loading.Step.Cpu");
                var cpuPanels = await Task.Run(() => CpuInfoService.GetCpuPanels()).ConfigureAwait(true);
                ReplaceAll(CpuPanels, cpuPanels);
                LoadingOverlay.Report(85, "Tools.Loading.Step.System");
                var rows = await Task.Run(() => SystemOverviewService.Collect()).ConfigureAwait(true);
                ReplaceAll(SystemInfo, rows);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError(ex, "Tools initialization failed", nameof(ToolsViewModel));
            }
            finally
            {
                LoadingOverlay.Complete();
            }
        }

        /// <summary>
        /// After Dispose the timer is not restarted; the preview sync still runs, and because
        /// ShouldRunGpu3DIdlePreview is false once disposed it raises the release event.
        /// </summary>
        public void OnActivated()
        {
            if (!_disposed)
                _liveTimer.Start();
            SyncGpu3DIdlePreview();
        }

        /// <summary>
        /// Only the timer stops; the GPU 3D preview state is left to the view's handling of the
        /// release and request events.
        /// </summary>
        public void OnDeactivated()
        {
            _liveTimer.Stop();
        }

        public void Dispose()
        {
            // Repeated calls return here, so unsubscribing and disposing happen once.
            if (_disposed)
                return;

            _disposed = true;
            _liveTimer.Stop();
            _liveTimer.Tick -= OnLiveTimerTick;
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            _networkSpeedTest.ProgressChanged -= OnTestProgressChanged;
            _performanceTest.ProgressChanged -= OnTestProgressChanged;
            // Cancelling lets background scans, searches and loads end; the ?. covers tools that
            // were never used.
            _compressionCancellation?.Cancel();
            _largeFileScanCancellation?.Cancel();
            _editorFolderSearchCancellation?.Cancel();
            DisposeLogLoadCancellation();
            try
            {
                // A failure while stopping is logged rather than thrown, so both services are
                // still disposed below.
                _networkSpeedTest.Stop();
                _performanceTest.Stop();
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Stopping benchmarks failed: " + ex.Message, nameof(ToolsViewModel));
            }

            _networkSpeedTest.Dispose();
            _performanceTest.Dispose();
        }

        private void OnTestProgressChanged(object sender, EventArgs e)
        {
            // With no WPF application dispatcher, or when already on the UI thread, the status
            // updates immediately. Otherwise the update is queued without waiting and skipped if
            // Dispose ran in between.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                UpdateBenchmarkStatus();
                return;
            }

            dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_disposed)
                    UpdateBenchmarkStatus();
            }));
        }

        private void OnLiveTimerTick(object sender, EventArgs e)
        {
            // Every two seconds the Fans tab gets fresh readings. The Logs tab reloads only with
            // auto-refresh on and no load in progress, so slow loads do not stack; other tabs do
            // nothing on a tick.
            if (SelectedTabIndex == TabFans)
                RefreshFanReadings();
            else if (SelectedTabIndex == TabLogs && LogsAutoRefresh && !IsLogsLoading)
                RefreshLogs();
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // Existing entries only re-raise their localized texts; the collections are not
            // rebuilt. The count texts and card availability follow below.
            foreach (var entry in AlertHistory)
                entry.NotifyLocalizedTextChanged();
            foreach (var run in BenchmarkHistory)
                run.NotifyLocalizedTextChanged();
            OnPropertyChanged(nameof(BenchmarkHistoryEntryCountDisplay));
            OnPropertyChanged(nameof(BenchmarkScoreSnapshotEntryCountDisplay));
            OnPropertyChanged(nameof(BenchmarkHistoryRailToolTip));
            UpdateBenchmarkCardAvailability();
        }

        /// <summary>
        /// Clears first, so a null source leaves the target empty rather than unchanged; each Add
        /// raises its own change notification.
        /// </summary>
        private static void ReplaceAll<T>(ObservableCollection<T> target, IEnumerable<T> items)
        {
            target.Clear();
            if (items == null)
                return;
            foreach (var item in items)
                target.Add(item);
        }

        private bool Confirm(string titleKey, string message)
        {
            // The title is a localization key while the message is already localized text; the
            // result is true only for a Yes answer.
            return ThemedDialogHelper.ShowYesNo(_ownerWindow, Loc.Get(titleKey), message);
        }

        // ---- Commands --------------------------------------------------------------------

        public ICommand SaveThresholdsCommand { get; private set; }
        public ICommand ResetThresholdsCommand { get; private set; }
        public ICommand EditThresholdCommand { get; private set; }
        public ICommand RefreshAlertHistoryCommand { get; private set; }
        public RelayCommand ClearAlertHistoryCommand { get; private set; }
        public ICommand ExportAlertHistoryCommand { get; private set; }
        public ICommand RefreshSystemInfoCommand { get; private set; }
        public ICommand RefreshStorageCommand { get; private set; }
        public ICommand ScanLargeFilesCommand { get; private set; }
        public ICommand CancelLargeFileScanCommand { get; private set; }
        public ICommand OpenStorageDrivePropertiesCommand { get; private set; }
        public ICommand RefreshFansCommand { get; private set; }
        public ICommand ApplyFanCommand { get; private set; }
        public ICommand ApplyAllFansCommand { get; private set; }
        public ICommand ReleaseFanCommand { get; private set; }
        public ICommand ReleaseAllFansCommand { get; private set; }
        public ICommand SaveFanCurvesCommand { get; private set; }
        public ICommand RefreshCpuInfoCommand { get; private set; }
        public ICommand RefreshGpuInfoCommand { get; private set; }
        public ICommand StartBenchmarkCommand { get; private set; }
        public ICommand StopBenchmarkCommand { get; private set; }
        public ICommand SelectBenchmarkCommand { get; private set; }
        public RelayCommand SaveBenchmarkScoreSnapshotCommand { get; private set; }
        public RelayCommand ClearBenchmarkHistoryCommand { get; private set; }
        public RelayCommand ClearBenchmarkScoreSnapshotsCommand { get; private set; }
        public ICommand ToggleBenchmarkHistoryCommand { get; private set; }
        public ICommand CompressionRefreshBrowserCommand { get; private set; }
        public ICommand CompressionGoUpCommand { get; private set; }
        public ICommand CompressionGoToPathCommand { get; private set; }
        public ICommand CompressionNavigateDriveCommand { get; private set; }
        public ICommand CompressionOpenEntryCommand { get; private set; }
        public ICommand CompressionSelectAllCommand { get; private set; }
        public ICommand CompressionDeselectAllCommand { get; private set; }
        public ICommand CompressionCreateArchiveCommand { get; private set; }
        public ICommand CompressionExtractArchiveCommand { get; private set; }
        public ICommand CompressionCancelCommand { get; private set; }
        public ICommand CompressLargeFileCommand { get; private set; }
        public ICommand RefreshLogsCommand { get; private set; }
        public ICommand CancelLogLoadCommand { get; private set; }
        public ICommand ClearLogsCommand { get; private set; }
        public ICommand ExportLogsCommand { get; private set; }
        public ICommand OpenLogFolderCommand { get; private set; }

        private void CreateCommands()
        {
            // Commands with a CanExecute condition are re-evaluated only when a setter or refresh
            // calls RaiseCanExecuteChanged. Properties typed as ICommand are cast back to
            // RelayCommand for that purpose.
            SaveThresholdsCommand = new RelayCommand(_ => SaveThresholds());
            ResetThresholdsCommand = new RelayCommand(_ => ResetThresholds());
            EditThresholdCommand = new RelayCommand(p => EditThreshold(p as ThresholdItemViewModel), p => p is ThresholdItemViewModel);
            RefreshAlertHistoryCommand = new RelayCommand(_ => RefreshAlertHistory());
            ClearAlertHistoryCommand = new RelayCommand(_ => ClearAlertHistory(), _ => AlertHistory.Count > 0);
            ExportAlertHistoryCommand = new RelayCommand(_ => ExportAlertHistory());
            RefreshSystemInfoCommand = new RelayCommand(_ => RefreshSystemInfo());
            RefreshStorageCommand = new RelayCommand(_ => RefreshStorage());
            ScanLargeFilesCommand = new RelayCommand(_ => ScanLargeFiles(), _ => !IsLargeFileScanRunning && SelectedStorageDrive != null);
            CancelLargeFileScanCommand = new RelayCommand(_ => _largeFileScanCancellation?.Cancel(), _ => IsLargeFileScanRunning);
            // A row passed as the command parameter wins; with none, the selected storage drive is
            // used.
            OpenStorageDrivePropertiesCommand = new RelayCommand(p => OpenStorageDriveProperties(p as StorageDriveRow ?? SelectedStorageDrive));
            RefreshFansCommand = new RelayCommand(_ => RefreshFans());
            ApplyFanCommand = new RelayCommand(p => ApplyFan(p as FanControlRowViewModel), p => p is FanControlRowViewModel fan && fan.CanControl);
            ApplyAllFansCommand = new RelayCommand(_ => ApplyAllFans(), _ => Fans.Any(f => f.CanControl));
            ReleaseFanCommand = new RelayCommand(p => ReleaseFan(p as FanControlRowViewModel), p => p is FanControlRowViewModel fan && fan.CanControl);
            ReleaseAllFansCommand = new RelayCommand(_ => ReleaseAllFans(), _ => Fans.Any(f => f.CanControl));
            SaveFanCurvesCommand = new RelayCommand(_ => SaveFanCurveSettings(), _ => Fans.Count > 0);
            RefreshCpuInfoCommand = new RelayCommand(_ => RefreshCpuInfo());
            RefreshGpuInfoCommand = new RelayCommand(_ => RefreshGpuInfo());
            // The task returned by StartBenchmarkAsync is discarded, so nothing here observes its
            // completion or faults.
            StartBenchmarkCommand = new RelayCommand(_ => _ = StartBenchmarkAsync(), _ => !IsBenchmarkStopping);
            StopBenchmarkCommand = new RelayCommand(_ => StopBenchmark(), _ => IsBenchmarkRunning && !IsBenchmarkStopping);
            // Picking another benchmark is blocked during a run; SetBenchmarkRunning re-raises
            // this command's CanExecute.
            SelectBenchmarkCommand = new RelayCommand(SelectBenchmark, _ => !IsBenchmarkRunning);
            SaveBenchmarkScoreSnapshotCommand = new RelayCommand(_ => SaveBenchmarkScoreSnapshot(), _ => CanSaveBenchmarkScoreSnapshot);
            ClearBenchmarkHistoryCommand = new RelayCommand(_ => ClearBenchmarkHistory(), _ => BenchmarkHistory.Count > 0);
            ClearBenchmarkScoreSnapshotsCommand = new RelayCommand(_ => ClearBenchmarkScoreSnapshots(), _ => BenchmarkScoreSnapshots.Count > 0);
            ToggleBenchmarkHistoryCommand = new RelayCommand(_ => IsBenchmarkHistoryExpanded = !IsBenchmarkHistoryExpanded);

            CompressionRefreshBrowserCommand = new RelayCommand(_ => RefreshCompressionBrowser(), _ => CanUseCompressionBrowser);
            CompressionGoUpCommand = new RelayCommand(_ => CompressionGoUp(), _ => CanUseCompressionBrowser && CanCompressionGoUp());
            CompressionGoToPathCommand = new RelayCommand(_ => CompressionGoToPath(), _ => CanUseCompressionBrowser);
            CompressionNavigateDriveCommand = new RelayCommand(CompressionNavigateDrive, _ => CanUseCompressionBrowser);
            CompressionOpenEntryCommand = new RelayCommand(CompressionOpenEntry, CanCompressionOpenEntry);
            CompressionSelectAllCommand = new RelayCommand(_ => SetCompressionSelection(true), _ => CanUseCompressionBrowser);
            CompressionDeselectAllCommand = new RelayCommand(_ => SetCompressionSelection(false), _ => CanUseCompressionBrowser);
            CompressionCreateArchiveCommand = new RelayCommand(_ => StartCompressionCreateArchive(), _ => CanCreateCompressionArchive);
            CompressionExtractArchiveCommand = new RelayCommand(_ => StartCompressionExtractArchive(), _ => CanExtractCompressionArchive);
            CompressionCancelCommand = new RelayCommand(_ => CancelCompressionOperation(), _ => IsCompressionBusy);
            CompressLargeFileCommand = new RelayCommand(CompressLargeFile, CanCompressLargeFile);

            RefreshLogsCommand = new RelayCommand(_ => RefreshLogs());
            CancelLogLoadCommand = new RelayCommand(_ => CancelLogLoad(), _ => IsLogsLoading);
            // Clearing is offered only in the SensorPulse section; SelectedLogSection re-raises
            // this command's CanExecute when the section changes.
            ClearLogsCommand = new RelayCommand(_ => ClearLogs(), _ => !IsWindowsLogSection);
            ExportLogsCommand = new RelayCommand(_ => ExportLogs());
            OpenLogFolderCommand = new RelayCommand(_ => OpenLogFolder());
            CreateEditorCommands();
        }

        public void RaiseClearHistoryCommandsCanExecuteChanged()
        {
            // The ?. makes this callable before CreateCommands has assigned the commands.
            ClearAlertHistoryCommand?.RaiseCanExecuteChanged();
            ClearBenchmarkHistoryCommand?.RaiseCanExecuteChanged();
            ClearBenchmarkScoreSnapshotsCommand?.RaiseCanExecuteChanged();
        }

        // ---- Thresholds (tab 0) ------------------------------------------------------------

        public ObservableCollection<ThresholdItemViewModel> Thresholds { get; } = new ObservableCollection<ThresholdItemViewModel>();

        private void RefreshThresholds()
        {
            // New wrappers are built from the alert service each time, so unsaved edits in the old
            // wrappers are dropped; with no alert service the list is empty.
            ReplaceAll(Thresholds, (_alerts?.GetAllThresholds() ?? Array.Empty<SensorThreshold>())
                .Select(t => new ThresholdItemViewModel(t)));
        }

        private void SaveThresholds()
        {
            // Without an alert service nothing is applied or stored, and the status line is left
            // unchanged.
            if (_alerts == null)
                return;
            var thresholds = Thresholds.Select(t => t.ToModel()).ToList();
            // Thresholds are applied to the running alert service before they are persisted, so
            // the live checks use them even if the store write throws.
            _alerts.ApplyThresholds(thresholds);
            AlertThresholdStore.Save(_database, thresholds);
            ExportStatus = Loc.Get("Thresholds.Saved");
        }

        private void ResetThresholds()
        {
            if (_alerts == null)
                return;
            // Resets the service, persists its defaults, then rebuilds the list from the service,
            // so the list shows exactly what was stored.
            _alerts.ResetToDefaults();
            AlertThresholdStore.Save(_database, _alerts.GetAllThresholds());
            RefreshThresholds();
            ExportStatus = Loc.Get("Thresholds.ResetDone");
        }

        private void EditThreshold(ThresholdItemViewModel item)
        {
            if (item == null)
                return;
            // Only the status line changes here; SaveThresholds later reads the wrappers to apply
            // and persist them.
            var window = new ThresholdEditWindow(item) { Owner = _ownerWindow };
            if (window.ShowDialog() == true)
                ExportStatus = Loc.Get("Thresholds.Updated");
        }

        // ---- Alert history (tab 1) ---------------------------------------------------------

        public ObservableCollection<AlertEntry> AlertHistory { get; } = new ObservableCollection<AlertEntry>();

        public int AlertHistoryDays
        {
            get => _alertHistoryDays;
            set
            {
                // Any change re-queries; e.g. going from 7 to 30 asks the database for up to 500
                // alerts with a day count of 30.
                if (SetProperty(ref _alertHistoryDays, value))
                    RefreshAlertHistory();
            }
        }

        public AlertHistorySeverityFilter AlertHistorySeverityFilter
        {
            get => _alertHistorySeverityFilter;
            set
            {
                if (SetProperty(ref _alertHistorySeverityFilter, value))
                    RefreshAlertHistory();
            }
        }

        private void RefreshAlertHistory()
        {
            List<AlertEntry> stored;
            try
            {
                // A missing or failing database yields an empty stored list. The display helper
                // still receives _main.Alerts, so the list is built from the live alerts alone.
                stored = _database?.GetRecentAlerts(AlertHistoryDays, AlertHistoryLimit) ?? new List<AlertEntry>();
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Alert history could not be read: " + ex.Message, nameof(ToolsViewModel));
                stored = new List<AlertEntry>();
            }

            ReplaceAll(AlertHistory, AlertHistoryDisplayHelper.BuildList(stored, _main.Alerts, AlertDuplicateWindow, AlertHistoryLimit, AlertHistorySeverityFilter));
            // The Clear buttons depend on the collection counts, so they are re-evaluated after
            // every rebuild.
            RaiseClearHistoryCommandsCanExecuteChanged();
        }

        private void ClearAlertHistory()
        {
            if (!Confirm("Tools.AlertHistory.Clear.Confirm.Title", Loc.Get("Tools.AlertHistory.Clear.Confirm.Message")))
                return;

            try
            {
                // The list is refreshed from the cleared database instead of being emptied
                // directly, so it shows whatever BuildList still produces from the live alerts.
                _database?.ClearAllAlerts();
                RefreshAlertHistory();
                ExportStatus = Loc.Get("Tools.AlertHistory.Cleared");
            }
            catch (Exception ex)
            {
                ExportStatus = Loc.Format("Export.Error", ex.Message);
            }
        }

        private void ExportAlertHistory()
        {
            // The export writes the displayed, filtered list, not the raw database rows.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = Loc.Get("Export.Alerts.Filter"),
                FileName = ExportFileNameHelper.BuildDatedFileName("alerts", "csv")
            };
            if (dialog.ShowDialog(_ownerWindow) != true)
                return;

            try
            {
                CsvExportHelper.ExportAlerts(dialog.FileName, AlertHistory.ToList());
                ExportStatus = Loc.Get("Export.Alerts.Done");
            }
            catch (Exception ex)
            {
                ExportStatus = Loc.Format("Export.Error", ex.Message);
            }
        }

        internal void SeedScreenshotDemoAlertIfEmpty()
        {
            // Adds one fixed sample entry only to an empty list. It is never written to the
            // database, so the next RefreshAlertHistory replaces it.
            if (AlertHistory.Count > 0)
                return;

            AlertHistory.Add(new AlertEntry
            {
                SensorIdentifier = "/demo/cpu/temperature/0",
                SensorName = "CPU Package",
                HardwareName = "Demo CPU",
                Value = 91.5,
                Unit = "°C",
                Severity = SensorSeverity.Warning,
                Message = "CPU Package 91.5 °C",
                Timestamp = DateTime.Now.AddMinutes(-12)
            });
        }

        // ---- System (tab 2) ----------------------------------------------------------------

        public ObservableCollection<ToolsKeyValueRow> SystemInfo { get; } = new ObservableCollection<ToolsKeyValueRow>();

        private void RefreshSystemInfo()
        {
            // FromCurrentSynchronizationContext needs a current synchronization context, so this
            // must be called on the UI thread. A faulted or cancelled collection leaves the old
            // rows, and results that arrive after Dispose are dropped.
            Task.Run(() => SystemOverviewService.Collect()).ContinueWith(
                task =>
                {
                    if (!_disposed && task.Status == TaskStatus.RanToCompletion)
                        ReplaceAll(SystemInfo, task.Result);
                },
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        // ---- Health (tab 3) -----------------------------------------------------------------

        public ObservableCollection<WindowsHealthFinding> WindowsHealthFindings { get; } = new ObservableCollection<WindowsHealthFinding>();

        // ---- Storage (tab 4) and network adapters ------------------------------------------

        public ObservableCollection<StorageDriveRow> StorageDrives { get; } = new ObservableCollection<StorageDriveRow>();
        public ObservableCollection<LargeFileRow> LargeFiles { get; } = new ObservableCollection<LargeFileRow>();
        public ObservableCollection<NetworkAdapterRow> NetworkAdapters { get; } = new ObservableCollection<NetworkAdapterRow>();

        public StorageDriveRow SelectedStorageDrive
        {
            get => _selectedStorageDrive;
            set
            {
                // The large file scan needs a selected drive, so its CanExecute is re-raised on
                // every selection change.
                if (SetProperty(ref _selectedStorageDrive, value))
                    (ScanLargeFilesCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public LargeFileRow SelectedLargeFile
        {
            get => _selectedLargeFile;
            set
            {
                // Compressing a large file depends on the selected row, so that command is
                // re-evaluated on every selection change.
                if (SetProperty(ref _selectedLargeFile, value))
                    (CompressLargeFileCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public string StorageStatus
        {
            get => _storageStatus;
            private set => SetProperty(ref _storageStatus, value);
        }

        public bool IsLargeFileScanRunning
        {
            get => _isLargeFileScanRunning;
            private set
            {
                // Start and cancel are mutually exclusive, so both commands are re-evaluated on
                // every change of this flag.
                if (!SetProperty(ref _isLargeFileScanRunning, value))
                    return;
                (ScanLargeFilesCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (CancelLargeFileScanCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Evaluated on every read; the hint is visible whenever the process is not elevated.
        /// </summary>
        public bool IsStorageWearAdminHintVisible => !ProcessElevationHelper.IsElevated();

        public string StorageWearAdminHint => Loc.Get("Storage.Wear.AdminHint");

        private void RefreshStorage()
        {
            // Drives that throw IOException or UnauthorizedAccessException while being read are
            // left out without a message.
            var rows = new List<StorageDriveRow>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    rows.Add(CreateDriveRow(drive));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            // Rows are enriched from a snapshot copy of the main view model's current sensors
            // before they are shown.
            StorageDriveHealthHelper.Enrich(rows, _main.Sensors.ToList());
            var selected = SelectedStorageDrive?.Name;
            ReplaceAll(StorageDrives, rows);
            // The selection is kept by drive name: with C:\ selected and the list rebuilt, the new
            // C:\ row is selected; if C:\ is gone, the first row is selected, or null for an empty
            // list.
            SelectedStorageDrive = rows.FirstOrDefault(r => r.Name == selected) ?? rows.FirstOrDefault();
            // The benchmark drive keeps its name if it still exists, otherwise it follows the
            // storage selection; its old name is read before the property is assigned.
            SelectedBenchmarkDiskDrive = rows.FirstOrDefault(r => r.Name == SelectedBenchmarkDiskDrive?.Name) ?? SelectedStorageDrive;
        }

        private static StorageDriveRow CreateDriveRow(DriveInfo drive)
        {
            var row = new StorageDriveRow
            {
                Name = drive.Name,
                DriveType = Loc.Get("Storage.Type." + drive.DriveType)
            };
            // A drive that is not ready, such as a removable drive with no media, keeps only its
            // name and localized type.
            if (!drive.IsReady)
                return row;

            var total = drive.TotalSize;
            var free = drive.TotalFreeSpace;
            row.Label = drive.VolumeLabel;
            row.FileSystem = drive.DriveFormat;
            row.TotalDisplay = DiskSizeFormatter.Format(total);
            row.FreeDisplay = DiskSizeFormatter.Format(free);
            // The guard leaves the percentage unset for a zero-size volume instead of computing
            // NaN.
            if (total > 0)
            {
                // Example: total 500 GB and free 125 GB give (500 − 125) × 100 / 500 = 75, shown
                // as "75 %"; 33.333 is shown as "33.3 %".
                row.UsedPercentNumeric = (total - free) * 100d / total;
                row.UsedPercentDisplay = row.UsedPercentNumeric.Value.ToString("0.#") + " %";
            }

            return row;
        }

        public void RefreshStorageForLanguageChange()
        {
            // Rows are rebuilt only if the storage list was already loaded, so a language change
            // never triggers a first drive scan.
            if (StorageDrives.Count > 0)
                RefreshStorage();
        }

        public void OpenStorageDriveProperties(StorageDriveRow row)
        {
            if (row == null)
                return;
            // A null row returns above, so no window opens without a drive; the window is owned by
            // the Tools window.
            var window = new StorageDrivePropertiesWindow(StorageDrivePropertiesViewModel.Create(row));
            WindowFocusHelper.ShowOwnedWindow(_ownerWindow, window);
        }

        /// <summary>The native scanner first; the managed walk when it is missing or fails.</summary>
        private void ScanLargeFiles()
        {
            // A new scan cancels any running one and becomes the current cancellation source. The
            // continuation applies results only while its source is still current, so a superseded
            // scan's status and list are discarded. The Progress instance is created here on the
            // UI thread, so its reports are posted back to it. Both scanners keep the 128 largest
            // files.
            var root = SelectedStorageDrive?.Name;
            if (string.IsNullOrWhiteSpace(root))
                return;

            _largeFileScanCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            _largeFileScanCancellation = cancellation;
            IsLargeFileScanRunning = true;
            StorageStatus = Loc.Get("Storage.LargeFiles.Status.Starting");
            var progress = new Progress<NativeToolsInterop.ScanProgressReport>(report =>
                StorageStatus = Loc.Format("Storage.LargeFiles.Status.Progress", report.FilesScanned, report.DirectoriesScanned));

            Task.Run(() =>
            {
                // If the native scanner reports failure or returns null, the token is checked
                // before falling back, so a cancelled native scan does not start the slower
                // managed walk.
                if (NativeToolsInterop.TryScanLargeFiles(root, 128, true, cancellation.Token, progress, out var native) && native != null)
                    return native;
                cancellation.Token.ThrowIfCancellationRequested();
                return ScanLargeFilesManaged(root, 128, cancellation.Token, progress);
            }, cancellation.Token).ContinueWith(task =>
            {
                // A scan that has been superseded stops here, leaving the running state, status
                // and list to the newer scan.
                if (!ReferenceEquals(_largeFileScanCancellation, cancellation))
                    return;

                IsLargeFileScanRunning = false;
                _largeFileScanCancellation = null;
                // Cancellation is tested before faults, so an OperationCanceledException from
                // either scanner is reported as cancelled rather than as an error.
                if (task.IsCanceled || cancellation.IsCancellationRequested)
                    StorageStatus = Loc.Get("Storage.LargeFiles.Status.Cancelled");
                else if (task.IsFaulted)
                    StorageStatus = Loc.Format("Storage.LargeFiles.Status.Error", task.Exception?.GetBaseException().Message);
                else
                {
                    ReplaceAll(LargeFiles, task.Result);
                    StorageStatus = Loc.Format("Storage.LargeFiles.Status.Done", task.Result.Count, root);
                }

                // The current scan's source is disposed after it has been cleared from the field,
                // so later cancel calls cannot reach it.
                cancellation.Dispose();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        internal static IReadOnlyList<LargeFileRow> ScanLargeFilesManaged(
            string root,
            int topCount,
            CancellationToken token,
            IProgress<NativeToolsInterop.ScanProgressReport> progress)
        {
            // The walk is depth-first with an explicit stack, so deep folder trees do not grow the
            // call stack. top stays sorted largest first and never holds more than topCount files.
            var top = new List<FileInfo>();
            var pending = new Stack<string>();
            pending.Push(root);
            int files = 0, directories = 0;
            while (pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var directory = pending.Pop();
                directories++;
                // Any access or I/O error inside a folder skips the rest of that folder, including
                // subfolders not yet pushed and files not yet seen; the walk goes on with the
                // stack.
                try
                {
                    foreach (var child in Directory.EnumerateDirectories(directory))
                    {
                        // Junctions and symbolic links are not followed, so no folder is counted twice.
                        if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0)
                            pending.Push(child);
                    }

                    foreach (var file in new DirectoryInfo(directory).EnumerateFiles())
                    {
                        files++;
                        // A file is inserted only while the list is not full or when it is larger
                        // than the current smallest entry. Example with topCount 3 and sizes [90,
                        // 50, 20]: a file of 60 finds index 1 (the first smaller entry), giving
                        // [90, 60, 50, 20], and 20 is dropped. Equal sizes go after the existing
                        // ones.
                        if (top.Count < topCount || file.Length > top[top.Count - 1].Length)
                        {
                            var index = top.FindIndex(f => f.Length < file.Length);
                            top.Insert(index < 0 ? top.Count : index, file);
                            if (top.Count > topCount)
                                top.RemoveAt(top.Count - 1);
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                {
                }

                // The mask is zero at 256, 512, 768 and so on, so progress is posted once per 256
                // folders visited.
                if ((directories & 255) == 0)
                    progress?.Report(new NativeToolsInterop.ScanProgressReport { FilesScanned = files, DirectoriesScanned = directories, CurrentDirectory = directory });
            }

            // Bar widths are relative to the largest file: 2 GB next to an 8 GB top file gets 25.
            // With no files the result is empty, and if the largest is 0 bytes every bar is null.
            var largest = top.Count > 0 ? top[0].Length : 0;
            return top.Select((file, i) => new LargeFileRow
            {
                Rank = i + 1,
                FileName = file.Name,
                Path = file.FullName,
                Extension = file.Extension,
                SizeBytes = file.Length,
                SizeDisplay = DiskSizeFormatter.Format(file.Length),
                SizeBarPercent = largest > 0 ? file.Length * 100d / largest : (double?)null
            }).ToList();
        }

        public NetworkAdapterRow SelectedNetworkAdapter
        {
            get => _selectedNetworkAdapter;
            set => SetProperty(ref _selectedNetworkAdapter, value);
        }

        private void RefreshNetworkAdapters()
        {
            var rows = new List<NetworkAdapterRow>();
            try
            {
                // If enumeration throws NetworkInformationException, the adapters already
                // collected are still shown.
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Loopback interfaces are skipped because they are not real network adapters
                    // for the speed test.
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    var ipv4 = adapter.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
                    // Each row takes the first IPv4 unicast address, or empty text. Speed is
                    // reported in bits per second, so 1,000,000,000 becomes 1000 Mbit/s, and 0 or
                    // unknown gives empty text.
                    rows.Add(new NetworkAdapterRow
                    {
                        InterfaceId = adapter.Id,
                        Name = adapter.Name,
                        Status = adapter.OperationalStatus.ToString(),
                        IsConnected = adapter.OperationalStatus == OperationalStatus.Up,
                        Speed = adapter.Speed > 0 ? NetworkTrafficFormatter.FormatMegabitsPerSecond(adapter.Speed / 1_000_000d) : string.Empty,
                        Ipv4 = ipv4?.ToString() ?? string.Empty,
                        Mac = adapter.GetPhysicalAddress().ToString(),
                        Type = adapter.NetworkInterfaceType.ToString()
                    });
                }
            }
            catch (NetworkInformationException ex)
            {
                ApplicationLogger.LogWarning("Network adapters unavailable: " + ex.Message, nameof(ToolsViewModel));
            }

            ReplaceAll(NetworkAdapters, rows);
            // The default selection prefers the first connected adapter that has an IPv4 address,
            // otherwise the first adapter, or null.
            SelectedNetworkAdapter = rows.FirstOrDefault(r => r.IsConnected && !string.IsNullOrEmpty(r.Ipv4)) ?? rows.FirstOrDefault();
        }

        private bool TryGetSelectedAdapterAddress(out IPAddress address)
        {
            address = null;
            // Succeeds only for a selected adapter whose text parses as IPv4; empty text fails the
            // parse and leaves address null.
            return SelectedNetworkAdapter != null
                   && IPAddress.TryParse(SelectedNetworkAdapter.Ipv4, out address)
                   && address.AddressFamily == AddressFamily.InterNetwork;
        }

        private void UpdateNetworkSpeedTestStatus()
        {
            // Reads progress, current metric and summary from the speed test; an empty summary
            // shows the idle text instead.
            BenchmarkProgress = _networkSpeedTest.Progress;
            BenchmarkLiveValue = FormatBenchmarkLiveValue(PerformanceTestType.Network, _networkSpeedTest.CurrentMetric);
            BenchmarkStatus = string.IsNullOrWhiteSpace(_networkSpeedTest.ResultSummary)
                ? Loc.Get("Benchmark.Idle")
                : _networkSpeedTest.ResultSummary;
        }

        // ---- Fan control (tab 5) -----------------------------------------------------------

        public ObservableCollection<FanControlRowViewModel> Fans { get; } = new ObservableCollection<FanControlRowViewModel>();

        /// <summary>
        /// Checked on every read rather than cached.
        /// </summary>
        public bool IsFanAdminMode => ProcessElevationHelper.IsElevated();

        /// <summary>
        /// Example: 5 fans of which 2 are controllable give the summary with counts 2 and 5.
        /// </summary>
        public string FanSummary => Fans.Count == 0
            ? Loc.Get("Fan.Summary.Empty")
            : Loc.Format("Fan.Summary", Fans.Count(f => f.CanControl), Fans.Count);

        private void RefreshFans()
        {
            IReadOnlyList<FanControlItem> items;
            try
            {
                // The list cache is invalidated so an explicit refresh enumerates the hardware
                // again. A failure is logged and shows an empty list instead of throwing.
                _fanControl.InvalidateFanListCache();
                items = _fanControl.GetControllableFans();
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Fan list unavailable: " + ex.Message, nameof(ToolsViewModel));
                items = Array.Empty<FanControlItem>();
            }

            // Fans are read-only without admin mode, whatever the hardware allows.
            var admin = IsFanAdminMode;
            // Every row is rebuilt with the preset from the fan curve service, or Manual when that
            // service is absent.
            ReplaceAll(Fans, items.Select(item => new FanControlRowViewModel(item, _fanCurveAuto?.GetDisplayPreset(item) ?? FanCurvePreset.Manual, admin)));
            OnPropertyChanged(nameof(FanSummary));
            (ApplyAllFansCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ReleaseAllFansCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (SaveFanCurvesCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        private void RefreshFanReadings()
        {
            // Nothing to update until RefreshFans has built rows.
            if (Fans.Count == 0)
                return;
            IReadOnlyList<FanControlItem> items;
            try
            {
                // Unlike RefreshFans, the fan list cache is not invalidated first. This method
                // runs every two seconds, so errors are ignored without logging.
                items = _fanControl.GetControllableFans();
            }
            catch (Exception)
            {
                return;
            }

            // Existing row objects are updated by ListKey and kept. Fans missing from the rows are
            // ignored until the next full RefreshFans.
            foreach (var item in items)
                Fans.FirstOrDefault(f => f.ListKey == item.ListKey)?.UpdateReadings(item);
        }

        private bool EnsureFanAdmin()
        {
            // Returns true at once when elevated; otherwise a message is shown and the caller
            // stops.
            if (IsFanAdminMode)
                return true;
            ThemedDialogHelper.ShowOk(_ownerWindow, Loc.Get("Fan.AdminRequired.Title"), Loc.Get("Fan.AdminRequired"), ThemedDialogMode.Ok);
            return false;
        }

        private void ApplyFan(FanControlRowViewModel fan)
        {
            // The admin check comes before the confirmation, so a user without elevation sees only
            // the admin message. The target percent is narrowed to float for the service.
            if (fan == null || !EnsureFanAdmin()
                || !Confirm("Fan.Confirm.Apply.Title", Loc.Format("Fan.Confirm.Apply.Message", fan.Name, fan.TargetPercent)))
                return;

            ExportStatus = _fanControl.TrySetFanSpeed(fan.ControlIdentifier, (float)fan.TargetPercent)
                ? Loc.Format("Fan.Applied", fan.Name)
                : Loc.Format("Fan.ApplyFailed", fan.Name);
            RefreshFanReadings();
        }

        private void ApplyAllFans()
        {
            var controllable = Fans.Where(f => f.CanControl).ToList();
            if (!EnsureFanAdmin()
                || !Confirm("Fan.Confirm.ApplyAll.Title", Loc.Format("Fan.Confirm.ApplyAll.Message", controllable.Count)))
                return;

            // Count runs one set call per fan and counts the successes; e.g. 3 controllable fans
            // with one failure report 2 applied.
            var applied = controllable.Count(f => _fanControl.TrySetFanSpeed(f.ControlIdentifier, (float)f.TargetPercent));
            ExportStatus = applied > 0 ? Loc.Format("Fan.ApplyAll.Done", applied) : Loc.Get("Fan.ApplyAll.Failed");
            RefreshFanReadings();
        }

        private void ReleaseFan(FanControlRowViewModel fan)
        {
            if (fan == null || !EnsureFanAdmin()
                || !Confirm("Fan.Confirm.Release.Title", Loc.Format("Fan.Confirm.Release.Message", fan.Name)))
                return;

            ExportStatus = _fanControl.TryReleaseFanControl(fan.ControlIdentifier)
                ? Loc.Format("Fan.Release.Done", fan.Name)
                : Loc.Format("Fan.Release.Failed", fan.Name);
            RefreshFanReadings();
        }

        private void ReleaseAllFans()
        {
            var controllable = Fans.Where(f => f.CanControl).ToList();
            if (!EnsureFanAdmin()
                || !Confirm("Fan.Confirm.ReleaseAll.Title", Loc.Format("Fan.Confirm.ReleaseAll.Message", controllable.Count)))
                return;

            try
            {
                // Releases through the service's record of applied fans, not through the rows; the
                // reported count is the number of controllable rows.
                _fanControl.ReleaseAllAppliedFans();
                ExportStatus = Loc.Format("Fan.ReleaseAll.Done", controllable.Count);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Releasing fans failed: " + ex.Message, nameof(ToolsViewModel));
                ExportStatus = Loc.Get("Fan.ReleaseAll.Failed");
            }

            RefreshFanReadings();
        }

        // ---- CPU and GPU info (tabs 6 and 7) -----------------------------------------------

        public ObservableCollection<IReadOnlyDictionary<string, string>> CpuPanels { get; } = new ObservableCollection<IReadOnlyDictionary<string, string>>();
        public ObservableCollection<IReadOnlyDictionary<string, string>> GpuPanels { get; } = new ObservableCollection<IReadOnlyDictionary<string, string>>();
        public ObservableCollection<GpuBenchmarkRow> BenchmarkGpus { get; } = new ObservableCollection<GpuBenchmarkRow>();

        public GpuBenchmarkRow SelectedBenchmarkGpu
        {
            get => _selectedBenchmarkGpu;
            set => SetProperty(ref _selectedBenchmarkGpu, value);
        }

        private void RefreshCpuInfo()
        {
            // Same pattern as the system info refresh: the work runs off the UI thread, only a
            // successful result replaces the panels, and nothing is applied after Dispose.
            Task.Run(() => CpuInfoService.GetCpuPanels()).ContinueWith(
                task =>
                {
                    if (!_disposed && task.Status == TaskStatus.RanToCompletion)
                        ReplaceAll(CpuPanels, task.Result);
                },
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void RefreshGpuInfo()
        {
            // GPU panels go through ApplyGpuPanels so the benchmark GPU list is rebuilt along with
            // them.
            Task.Run(() => _gpuInfo.GetGpuPanels(true)).ContinueWith(
                task =>
                {
                    if (!_disposed && task.Status == TaskStatus.RanToCompletion)
                        ApplyGpuPanels(task.Result);
                },
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>The GPU list of the benchmark follows the panels' names (the Gpu.Field.Name key).</summary>
        private void ApplyGpuPanels(IReadOnlyList<IReadOnlyDictionary<string, string>> panels)
        {
            ReplaceAll(GpuPanels, panels);
            var selected = SelectedBenchmarkGpu?.HardwareName;
            // The name is looked up under the current localized field label. When no key equals
            // it, the panel's first value is used. Panels with no usable name are skipped, so
            // Ordinal counts only named panels.
            var rows = (panels ?? Array.Empty<IReadOnlyDictionary<string, string>>())
                .Select(p => p.TryGetValue(Loc.Get("Gpu.Field.Name"), out var name) ? name : p.Values.FirstOrDefault())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select((name, i) => new GpuBenchmarkRow { Ordinal = i, HardwareName = name, DisplayLabel = name })
                .ToList();
            ReplaceAll(BenchmarkGpus, rows);
            // The selection is kept by hardware name, otherwise it falls back to the first GPU or
            // null.
            SelectedBenchmarkGpu = rows.FirstOrDefault(r => r.HardwareName == selected) ?? rows.FirstOrDefault();
        }

        private string ResolveBenchmarkGpuHardwareName()
        {
            // Null when no GPU is selected or none was found.
            return SelectedBenchmarkGpu?.HardwareName;
        }

        // ---- Benchmark (tab 8) -------------------------------------------------------------

        public IReadOnlyList<BenchmarkCardViewModel> BenchmarkCards { get; }
        public ObservableCollection<BenchmarkRunEntry> BenchmarkHistory { get; } = new ObservableCollection<BenchmarkRunEntry>();
        public ObservableCollection<BenchmarkScoreSnapshotEntry> BenchmarkScoreSnapshots { get; } = new ObservableCollection<BenchmarkScoreSnapshotEntry>();

        public PerformanceTestType SelectedBenchmarkType
        {
            get => _selectedBenchmarkType;
            set
            {
                // Changing the type moves the card highlight, shows or hides the GPU 3D preview,
                // switches which live chart is bound, and syncs the idle preview.
                if (!SetProperty(ref _selectedBenchmarkType, value))
                    return;
                UpdateBenchmarkCardSelection();
                OnPropertyChanged(nameof(BenchmarkGpu3DPreviewVisible));
                OnPropertyChanged(nameof(BenchmarkLiveChart));
                SyncGpu3DIdlePreview();
            }
        }

        public CpuStressProfile SelectedCpuStressProfile
        {
            get => _selectedCpuStressProfile;
            set => SetProperty(ref _selectedCpuStressProfile, value);
        }

        public bool Gpu3DLiteMode
        {
            get => _gpu3DLiteMode;
            set => SetProperty(ref _gpu3DLiteMode, value);
        }

        public int BenchmarkDurationSeconds
        {
            get => _benchmarkDurationSeconds;
            set
            {
                // The value is clamped before the comparison: setting 2 stores 5, and if 5 is
                // already stored nothing is saved. Each real change is persisted immediately.
                if (SetProperty(ref _benchmarkDurationSeconds, Math.Max(5, value)))
                    ToolsUiSettingsStore.SaveBenchmarkDurationSeconds(_benchmarkDurationSeconds);
            }
        }

        public StorageDriveRow SelectedBenchmarkDiskDrive
        {
            get => _selectedBenchmarkDiskDrive;
            set => SetProperty(ref _selectedBenchmarkDiskDrive, value);
        }

        private string ResolveBenchmarkDrive()
        {
            // Falls back to the Storage tab's selection when no benchmark drive is chosen.
            return SelectedBenchmarkDiskDrive?.Name ?? SelectedStorageDrive?.Name;
        }

        public string BenchmarkStatus
        {
            get => _benchmarkStatus;
            set => SetProperty(ref _benchmarkStatus, value);
        }

        public string BenchmarkLiveValue
        {
            get => _benchmarkLiveValue;
            set => SetProperty(ref _benchmarkLiveValue, value);
        }

        public double BenchmarkProgress
        {
            get => _benchmarkProgress;
            set => SetProperty(ref _benchmarkProgress, value);
        }

        /// <summary>
        /// The network test keeps its own chart; every other benchmark type shows the performance
        /// test's chart.
        /// </summary>
        public BenchmarkSampleBuffer BenchmarkLiveChart => SelectedBenchmarkType == PerformanceTestType.Network
            ? _networkSpeedTest.LiveChart
            : _performanceTest.LiveChart;

        public bool BenchmarkGpu3DPreviewVisible => SelectedBenchmarkType == PerformanceTestType.Gpu3D;

        public bool IsBenchmarkRunning
        {
            get => _isBenchmarkRunning;
            private set => SetProperty(ref _isBenchmarkRunning, value);
        }

        public bool IsBenchmarkStopping
        {
            get => _isBenchmarkStopping;
            private set
            {
                // Start and stop availability both depend on this flag, so both commands are
                // re-evaluated on each real change.
                if (!SetProperty(ref _isBenchmarkStopping, value))
                    return;
                (StartBenchmarkCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (StopBenchmarkCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        private void SetBenchmarkRunning(bool running)
        {
            // Setting the flag through this method keeps the start, stop and select commands and
            // the GPU 3D preview in step with it.
            IsBenchmarkRunning = running;
            (StartBenchmarkCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (StopBenchmarkCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (SelectBenchmarkCommand as RelayCommand)?.RaiseCanExecuteChanged();
            SyncGpu3DIdlePreview();
        }

        public int BenchmarkCpuScore
        {
            get => _benchmarkCpuScore;
            set => SetProperty(ref _benchmarkCpuScore, value);
        }

        public int BenchmarkMemoryScore
        {
            get => _benchmarkMemoryScore;
            set => SetProperty(ref _benchmarkMemoryScore, value);
        }

        public int BenchmarkDiskScore
        {
            get => _benchmarkDiskScore;
            set => SetProperty(ref _benchmarkDiskScore, value);
        }

        public int BenchmarkNetworkScore
        {
            get => _benchmarkNetworkScore;
            set => SetProperty(ref _benchmarkNetworkScore, value);
        }

        public int BenchmarkGpuScore
        {
            get => _benchmarkGpuScore;
            set => SetProperty(ref _benchmarkGpuScore, value);
        }

        /// <summary>
        /// A plain sum of the five scores; e.g. 1200 + 900 + 800 + 600 + 1500 = 5000.
        /// </summary>
        public int BenchmarkTotalScore => BenchmarkCpuScore + BenchmarkMemoryScore + BenchmarkDiskScore + BenchmarkNetworkScore + BenchmarkGpuScore;
        public double BenchmarkCpuScorePercent => BenchmarkScoreHelper.ToPercent(BenchmarkCpuScore);
        public double BenchmarkMemoryScorePercent => BenchmarkScoreHelper.ToPercent(BenchmarkMemoryScore);
        public double BenchmarkDiskScorePercent => BenchmarkScoreHelper.ToPercent(BenchmarkDiskScore);
        public double BenchmarkNetworkScorePercent => BenchmarkScoreHelper.ToPercent(BenchmarkNetworkScore);
        public double BenchmarkGpuScorePercent => BenchmarkScoreHelper.ToPercent(BenchmarkGpuScore);
        /// <summary>
        /// The total is scaled against BenchmarkScoreHelper.MaxTotalScore, while each single score
        /// uses the helper's default scale.
        /// </summary>
        public double BenchmarkTotalScorePercent => BenchmarkScoreHelper.ToPercent(BenchmarkTotalScore, BenchmarkScoreHelper.MaxTotalScore);

        /// <summary>
        /// All five scores must be positive; one benchmark never run (score 0) keeps the set
        /// incomplete.
        /// </summary>
        public bool HasCompleteBenchmarkScoreSet => BenchmarkCpuScore > 0 && BenchmarkMemoryScore > 0 && BenchmarkDiskScore > 0
                                                    && BenchmarkNetworkScore > 0 && BenchmarkGpuScore > 0;

        /// <summary>
        /// With nothing saved yet the ?. yields null, and null != true holds, so a complete set can
        /// be saved. It is blocked only when it matches the last saved scoreboard.
        /// </summary>
        public bool CanSaveBenchmarkScoreSnapshot => HasCompleteBenchmarkScoreSet
            && _lastSavedBenchmarkScoreboard?.Matches(BenchmarkCpuScore, BenchmarkMemoryScore, BenchmarkDiskScore, BenchmarkNetworkScore, BenchmarkGpuScore) != true;

        public int BenchmarkHistoryCount => BenchmarkHistory.Count;
        public string BenchmarkHistoryEntryCountDisplay => Loc.Format("Benchmark.History.EntryCount", BenchmarkHistory.Count);
        public string BenchmarkHistoryRailToolTip => Loc.Format("Benchmark.History.Rail.ToolTip", BenchmarkHistory.Count);
        public string BenchmarkScoreSnapshotEntryCountDisplay => Loc.Format("Benchmark.Score.History.EntryCount", BenchmarkScoreSnapshots.Count);

        public bool IsBenchmarkHistoryExpanded
        {
            get => _isBenchmarkHistoryExpanded;
            set
            {
                if (SetProperty(ref _isBenchmarkHistoryExpanded, value))
                    OnPropertyChanged(nameof(BenchmarkHistoryToggleText));
            }
        }

        public string BenchmarkHistoryToggleText => Loc.Get(IsBenchmarkHistoryExpanded ? "Benchmark.History.Toggle.Collapse" : "Benchmark.History.Toggle.Expand");

        public bool ShouldRunGpu3DIdlePreview()
        {
            // All five conditions must hold: not disposed, Benchmark tab, GPU 3D type, no run in
            // progress, and a GPU 3D control already attached.
            return !_disposed
                   && SelectedTabIndex == TabBenchmark
                   && SelectedBenchmarkType == PerformanceTestType.Gpu3D
                   && !IsBenchmarkRunning
                   && _gpu3DControl != null;
        }

        private void SyncGpu3DIdlePreview()
        {
            if (ShouldRunGpu3DIdlePreview())
                Gpu3DIdlePreviewRequested?.Invoke(this, EventArgs.Empty);
            else
                Gpu3DIdlePreviewReleased?.Invoke(this, EventArgs.Empty);
        }

        // ---- Compression (tab 9) -----------------------------------------------------------

        public ObservableCollection<string> CompressionDrives { get; } = new ObservableCollection<string>();
        public ObservableCollection<CompressionBrowserEntry> CompressionEntries { get; } = new ObservableCollection<CompressionBrowserEntry>();
        public IReadOnlyList<CompressionLevelOption> CompressionLevels { get; }

        public string CompressionStatus
        {
            get => _compressionStatus;
            set => SetProperty(ref _compressionStatus, value);
        }

        public string CompressionCurrentPath
        {
            get => _compressionCurrentPath;
            set
            {
                // Extraction depends on this path, so its availability is re-announced;
                // Directory.Exists is checked again on every read.
                if (SetProperty(ref _compressionCurrentPath, value))
                    OnPropertyChanged(nameof(CanExtractCompressionArchive));
            }
        }

        public string CompressionPathInput
        {
            get => _compressionPathInput;
            set => SetProperty(ref _compressionPathInput, value);
        }

        public string SelectedCompressionDrive
        {
            get => _selectedCompressionDrive;
            set
            {
                // Picking a drive navigates there unless _compressionSuppressDriveNavigation is
                // set, which lets code change the selection without navigating; blank values never
                // navigate.
                if (SetProperty(ref _selectedCompressionDrive, value) && !_compressionSuppressDriveNavigation && !string.IsNullOrWhiteSpace(value))
                    NavigateCompressionTo(value);
            }
        }

        public CompressionBrowserEntry SelectedCompressionEntry
        {
            get => _selectedCompressionEntry;
            set
            {
                // Opening an entry depends on the selected entry, so its CanExecute is re-raised
                // on every selection change.
                if (SetProperty(ref _selectedCompressionEntry, value))
                    (CompressionOpenEntryCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public CompressionLevelOption SelectedCompressionLevel
        {
            get => _selectedCompressionLevel;
            set => SetProperty(ref _selectedCompressionLevel, value);
        }

        public double CompressionProgress
        {
            get => _compressionProgress;
            set => SetProperty(ref _compressionProgress, value);
        }

        public bool IsCompressionBusy
        {
            get => _isCompressionBusy;
            private set
            {
                if (!SetProperty(ref _isCompressionBusy, value))
                    return;
                // While busy, the browser commands are disabled through CanUseCompressionBrowser,
                // and every compression command is re-evaluated.
                OnPropertyChanged(nameof(CanUseCompressionBrowser));
                RaiseCompressionCommandStates();
            }
        }

        public bool CanUseCompressionBrowser => !IsCompressionBusy;

        /// <summary>
        /// Needs at least one selected entry that is not the parent navigator row.
        /// </summary>
        public bool CanCreateCompressionArchive => !IsCompressionBusy && CompressionEntries.Any(e => e.IsSelected && !e.IsParentNavigator);

        /// <summary>
        /// Touches the file system on every evaluation through Directory.Exists.
        /// </summary>
        public bool CanExtractCompressionArchive => !IsCompressionBusy && !string.IsNullOrWhiteSpace(CompressionCurrentPath) && Directory.Exists(CompressionCurrentPath);

        private void RefreshCompressionBrowser()
        {
            // Old entries are unsubscribed before the list is cleared, so discarded entries no
            // longer re-evaluate commands; the parent navigator row is added without a handler.
            foreach (var entry in CompressionEntries)
                entry.PropertyChanged -= OnCompressionEntryChanged;
            CompressionEntries.Clear();
            if (CanCompressionGoUp())
                CompressionEntries.Add(CompressionBrowserEntry.CreateParentNavigator());

            var entries = _archiveCompression.ListDirectory(CompressionCurrentPath);
            foreach (var entry in entries)
            {
                entry.PropertyChanged += OnCompressionEntryChanged;
                CompressionEntries.Add(entry);
            }

            CompressionPathInput = CompressionCurrentPath;
            // The count in the status comes from the listed entries and excludes the parent
            // navigator row.
            CompressionStatus = Loc.Format("Compression.Status.Ready", entries.Count);
            RaiseCompressionCommandStates();
        }

        private void OnCompressionEntryChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only selection ticks matter, because they decide whether an archive can be created.
            if (e.PropertyName == nameof(CompressionBrowserEntry.IsSelected))
                RaiseCompressionCommandStates();
        }

        // ---- Screenshot support ------------------------------------------------------------

        internal void PrepareScreenshotTab(int index)
        {
            // Selecting the tab first runs its normal load from the tab setter, then the sample
            // content is applied.
            SelectedTabIndex = index;
            if (index == TabCompression)
                ApplyScreenshotDemoCompression();
            else if (index == TabHealth)
                SeedScreenshotWindowsHealthIfNeeded();
        }

        /// <summary>Waits until the tab's loading flag clears, or the timeout passes.</summary>
        internal async Task WaitForScreenshotTabReadyAsync(int index, int timeoutMs)
        {
            // Polls every 100 ms and returns at the timeout even if the tab is still loading; e.g.
            // 3000 ms allows about 30 checks.
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs && IsTabLoading(index))
                await Task.Delay(100).ConfigureAwait(true);
        }

        private bool IsTabLoading(int index)
        {
            // The Storage tab counts as loading only during a large file scan. Tabs without their
            // own flag fall back to the initialization overlay.
            switch (index)
            {
                case TabHealth:
                    return IsWindowsHealthBusy;
                case TabStorage:
                    return IsLargeFileScanRunning;
                case TabCompression:
                    return IsCompressionBusy;
                case TabLogs:
                    return IsLogsLoading;
                default:
                    return LoadingOverlay.IsInitializing;
            }
        }

        // ---- Logs (tab 12) -----------------------------------------------------------------

        public ObservableCollection<LogViewerService.LogEntry> LogEntries { get; } = new ObservableCollection<LogViewerService.LogEntry>();
        public ObservableCollection<LogViewerService.LogEntry> WindowsLogEntries { get; } = new ObservableCollection<LogViewerService.LogEntry>();

        /// <summary>
        /// These literal names are the values stored in WindowsEventLogName, which defaults to
        /// Application.
        /// </summary>
        public IReadOnlyList<string> WindowsEventLogNames { get; } = new[] { "Application", "System", "Security" };

        /// <summary>
        /// These literal values are stored in WindowsLogLevelFilter, which defaults to All.
        /// </summary>
        public IReadOnlyList<string> WindowsLogLevels { get; } = new[] { "All", "Critical", "Error", "Warning", "Info" };

        public string SelectedLogSection
        {
            get => _selectedLogSection;
            set
            {
                if (!SetProperty(ref _selectedLogSection, value))
                    return;
                // The Windows flag, the Clear command and the log list all follow the section, so
                // a change reloads the logs.
                OnPropertyChanged(nameof(IsWindowsLogSection));
                (ClearLogsCommand as RelayCommand)?.RaiseCanExecuteChanged();
                RefreshLogs();
            }
        }

        public bool IsWindowsLogSection => string.Equals(SelectedLogSection, LogSectionWindows, StringComparison.Ordinal);

        public LogViewerService.LogTypeFilter SensorPulseLogTypeFilter
        {
            get => _sensorPulseLogTypeFilter;
            set
            {
                // Each filter change reloads the logs for the current section at once.
                if (SetProperty(ref _sensorPulseLogTypeFilter, value))
                    RefreshLogs();
            }
        }

        public string WindowsEventLogName
        {
            get => _windowsEventLogName;
            set
            {
                if (SetProperty(ref _windowsEventLogName, value))
                    RefreshLogs();
            }
        }

        public string WindowsLogLevelFilter
        {
            get => _windowsLogLevelFilter;
            set
            {
                if (SetProperty(ref _windowsLogLevelFilter, value))
                    RefreshLogs();
            }
        }

        public string LogSearchText
        {
            get => _logSearchText;
            // Changing the search text does not reload the logs, unlike the other filters.
            set => SetProperty(ref _logSearchText, value);
        }

        /// <summary>Minutes of the time filter (60, 360, 1440, 10080; 0 = all); -1 is the custom range.</summary>
        public int LogTimeFilterMinutes
        {
            // Reports -1 while a custom range is active, so the bound selector shows the custom
            // choice.
            get => _logTimeFilterCustom ? -1 : _logTimeFilterMinutes;
            set
            {
                // A negative value opens the range dialog instead of being stored. There is no
                // equality check, so picking the same preset reloads again.
                if (value < 0)
                {
                    if (!PickCustomLogRange())
                    {
                        // Raised though nothing changed, so a selector that moved to -1 reverts to
                        // the value the getter still returns.
                        OnPropertyChanged();
                        return;
                    }
                }
                else
                {
                    _logTimeFilterCustom = false;
                    _logTimeFilterMinutes = value;
                }

                OnPropertyChanged();
                RefreshLogs();
            }
        }

        public string LogsStatus
        {
            get => _logsStatus;
            private set => SetProperty(ref _logsStatus, value);
        }

        public bool IsLogsLoading
        {
            get => _isLogsLoading;
            private set
            {
                // Cancelling a load is possible only while one runs, so that command is
                // re-evaluated here.
                if (SetProperty(ref _isLogsLoading, value))
                    (CancelLogLoadCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        public bool LogsAutoRefresh
        {
            get => _logsAutoRefresh;
            set => SetProperty(ref _logsAutoRefresh, value);
        }

        /// <summary>
        /// The setter passes the text to SetLogVerbosity; text that does not parse as a verbosity
        /// is ignored and nothing is saved.
        /// </summary>
        public string LogVerbosity
        {
            get => ApplicationLogSettings.Current.ToString();
            set => SetLogVerbosity(value);
        }

        private bool PickCustomLogRange()
        {
            // The first use defaults to the 24 hours ending now in UTC; later uses reopen the
            // previous custom range.
            var to = _logCustomToUtc ?? DateTime.UtcNow;
            var from = _logCustomFromUtc ?? to.AddDays(-1);
            var window = new LogTimeRangeWindow(from, to) { Owner = _ownerWindow };
            // A cancelled dialog returns false and leaves the previous range and mode unchanged.
            if (window.ShowDialog() != true)
                return false;

            _logCustomFromUtc = window.FromUtc;
            _logCustomToUtc = window.ToUtc;
            _logTimeFilterCustom = true;
            return true;
        }

        private void ResolveLogTimeQuery(out int minutes, out DateTime? fromUtc, out DateTime? toUtc)
        {
            // A custom range sends 0 minutes with explicit bounds. A preset sends its minute
            // count, such as 10080 for seven days, with no bounds; 0 keeps its meaning of all
            // entries.
            if (_logTimeFilterCustom)
            {
                minutes = 0;
                fromUtc = _logCustomFromUtc;
                toUtc = _logCustomToUtc;
                return;
            }

            minutes = Math.Max(0, _logTimeFilterMinutes);
            fromUtc = null;
            toUtc = null;
        }

        private void BeginLogsLoadingStatus()
        {
            // The stopwatch starts before the flag is set, so the first status shows 0.0 s.
            _logsLoadingStopwatch = Stopwatch.StartNew();
            IsLogsLoading = true;
            LogsStatus = Loc.Format("Logs.Status.LoadingElapsed", FormatElapsed(TimeSpan.Zero));
        }

        private void ApplyLogEntries(IReadOnlyList<LogViewerService.LogEntry> entries, int version, bool isWindows, TimeSpan elapsed, bool cancelled)
        {
            // A newer load has started since; its own result will be applied.
            if (version != _logsRefreshVersion || _disposed)
                return;

            // Only the collection of the section the load belonged to is replaced; the other
            // section keeps its entries.
            ReplaceAll(isWindows ? WindowsLogEntries : LogEntries, entries);
            IsLogsLoading = false;
            // Both messages show the entry count, or 0 for a null list, with the elapsed time
            // formatted by FormatElapsed.
            LogsStatus = cancelled
                ? Loc.Format("Logs.Status.CancelledWithDuration", entries?.Count ?? 0, FormatElapsed(elapsed))
                : Loc.Format("Logs.Status.CountWithDuration", entries?.Count ?? 0, FormatElapsed(elapsed));
        }

        private static string FormatElapsed(TimeSpan elapsed)
        {
            // Under 10 seconds one decimal is shown in the current culture, e.g. 3.27 gives "3.3
            // s"; from 10 seconds whole seconds are truncated, e.g. 12.9 gives "12 s".
            return elapsed.TotalSeconds < 10
                ? elapsed.TotalSeconds.ToString("0.0") + " s"
                : ((int)elapsed.TotalSeconds).ToString() + " s";
        }

        private void ClearLogs()
        {
            if (!Confirm("Logs.Clear.Confirm.Title", Loc.Get("Logs.Clear.Confirm.Message")))
                return;
            // The service clears the application log and only the SensorPulse list is emptied; the
            // Windows list is left as it was.
            _logViewer.ClearLogs();
            LogEntries.Clear();
            LogsStatus = Loc.Get("Logs.Cleared");
        }

        private void ExportLogs()
        {
            // The shown list of the active section is copied before the dialog opens, so a refresh
            // while the dialog is open does not change what is written.
            var entries = (IsWindowsLogSection ? WindowsLogEntries : LogEntries).ToList();
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = Loc.Get("Export.Alerts.Filter"),
                FileName = ExportFileNameHelper.BuildDatedFileName(IsWindowsLogSection ? "windows-events" : "sensorpulse-log", "csv")
            };
            if (dialog.ShowDialog(_ownerWindow) != true)
                return;

            try
            {
                CsvExportHelper.ExportLogEntries(dialog.FileName, entries);
                LogsStatus = Loc.Format("Logs.Export.Done", entries.Count);
            }
            catch (Exception ex)
            {
                LogsStatus = Loc.Format("Export.Error", ex.Message);
            }
        }

        private void OpenLogFolder()
        {
            try
            {
                // The folder is created first so the shell always has a folder to open;
                // UseShellExecute lets the shell open the folder path.
                Directory.CreateDirectory(_logViewer.LogFolder);
                Process.Start(new ProcessStartInfo(_logViewer.LogFolder) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogsStatus = Loc.Format("Logs.OpenFolder.Failed", ex.Message);
            }
        }

        private void SetLogVerbosity(object parameter)
        {
            // Enum.TryParse also accepts numeric text; the setting is saved with the database, and
            // the property is re-announced only after a successful parse.
            if (parameter != null && Enum.TryParse(parameter.ToString(), out ApplicationLogger.Verbosity verbosity))
            {
                ApplicationLogSettings.Save(verbosity, _database);
                OnPropertyChanged(nameof(LogVerbosity));
            }
        }
    }
}

/*
 * Drives the process list of a task manager window. It collects process snapshots through
 * TaskManagerService on a worker thread, merges them into one reused row object per pid, filters
 * and orders those rows, and keeps the bound Processes collection in step using as few changes as
 * the current mode allows. Refreshes come from the refresh command, a DispatcherTimer and the
 * process actions; those started through Refresh are coalesced so later requests collapse into one
 * follow-up run. A second one-second timer feeds five chart history buffers from the last snapshot
 * totals. The selected row drives the process actions, background detail and module loading, while
 * lazily created view models serve the other tabs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using SensorPulse.Helpers;
using SensorPulse.Models;
using Microsoft.Win32;
using SensorPulse.Localization;
using SensorPulse.Services;

namespace SensorPulse.ViewModels
{
    public sealed class TaskManagerViewModel : ObservableObject, IAsyncWindowInitializer, IDisposable
    {
        /// <summary>
        /// Every snapshot collection goes through this one instance. It also records suspend and
        /// resume marks and answers the parent-map queries used by tree actions, and Dispose
        /// disposes it.
        /// </summary>
        private readonly TaskManagerService _service = new TaskManagerService();
        /// <summary>
        /// Warmed up twice: once fire-and-forget from the constructor, and once awaited in
        /// BootstrapPerformanceChartsAsync before the first chart sample is taken.
        /// </summary>
        private readonly TaskManagerPerformanceSampler _performanceSampler = new TaskManagerPerformanceSampler();
        /// <summary>
        /// Optional source for the GPU chart. It is passed to the sampler unchanged on every chart
        /// tick, including when it is null.
        /// </summary>
        private readonly Func<double?>? _gpuLoadProvider;
        /// <summary>
        /// Builds the performance shell from the process count, thread total, handle total,
        /// starting page and demo flag, in that order. When it is null,
        /// OpenPerformanceDetailCommand cannot execute and OpenPerformanceDetail returns at once.
        /// </summary>
        private readonly Func<int, int, int, TaskManagerPerformancePage, bool, TaskManagerPerformanceShellViewModel>? _performanceFactory;
        /// <summary>
        /// Set only when a window has been created, and cleared by its Closed handler or by a
        /// failed open. A non-null value therefore means a window was shown and has not closed yet.
        /// </summary>
        private TaskManagerPerformanceWindow? _performanceWindow;
        private Window? _hostWindow;
        /// <summary>
        /// Every row from the last snapshot, unfiltered, in list order. After a resorting snapshot
        /// this is CPU order; otherwise it is the previous order with newly seen pids appended.
        /// </summary>
        private List<TaskManagerProcessRow> _allProcesses = new List<TaskManagerProcessRow>();
        /// <summary>
        /// Row cache keyed by pid. ApplySnapshot updates an entry in place for as long as its pid
        /// keeps appearing, and removes the entry from the first snapshot that omits it.
        /// </summary>
        private readonly Dictionary<int, TaskManagerProcessRow> _processRowsById = new Dictionary<int, TaskManagerProcessRow>();
        private readonly DispatcherTimer _refreshTimer;
        private readonly DispatcherTimer _chartTimer;
        private readonly string _currentUserShort;
        private readonly string _currentUserDomain;
        /// <summary>
        /// Wraps Processes. ApplyFilter treats any entry in its SortDescriptions as a column sort
        /// chosen by the user, and then leaves ordering to the view instead of re-sorting by CPU.
        /// </summary>
        private readonly ListCollectionView _processesView;
        private TaskManagerProcessRow? _selectedProcess;
        /// <summary>
        /// Incremented each time module loading starts. A finished load whose captured value no
        /// longer equals this field is discarded.
        /// </summary>
        private int _processModulesLoadGeneration;
        /// <summary>
        /// A counter rather than a bool, so the nested increments in the selection setter and
        /// NotifySelectedPriorityChanged unwind correctly. Any value above zero means priority
        /// notifications are being raised by code.
        /// </summary>
        private int _suppressPrioritySelectionHandler;

        /// <summary>
        /// True only while BeginRefreshAsync runs. Refresh reads it to choose between starting a
        /// run and marking one as pending.
        /// </summary>
        private bool _refreshInProgress;
        /// <summary>
        /// Any number of Refresh calls made during one run set this flag once, so together they
        /// produce a single follow-up run.
        /// </summary>
        private bool _refreshPending;
        private string _searchText = string.Empty;
        private bool _autoRefresh;
        private int _refreshIntervalSeconds = 2;
        private bool _hideSystemProcesses;
        private bool _showOnlyMyProcesses;
        private bool _hideZeroCpu;
        private bool _showOnlyNotResponding;
        private bool _showOnlySuspended;
        private bool _showProcessTree;
        /// <summary>
        /// Pids whose descendants are hidden in tree mode. The set is cleared when tree mode is
        /// turned off, so turning tree mode on again starts fully expanded.
        /// </summary>
        private readonly HashSet<int> _collapsedProcessTreeNodes = new HashSet<int>();
        /// <summary>
        /// The cached tree is reused while the pid:parent key in the next field matches the
        /// currently filtered rows. It is rebuilt only when that key changes.
        /// </summary>
        private ProcessTreeStructure? _processTreeStructure;
        private string? _processTreeTopologyKey;
        private double _totalCpuPercent;
        private double _totalWorkingSetMb;
        private double _totalPhysicalMemoryMb;
        /// <summary>
        /// Totals from the last applied snapshot. The chart sampler and EnsureMinimumChartPoints
        /// read them between snapshots, so charts keep moving without a new collection.
        /// </summary>
        private double _lastCpuPercent;
        private double _lastWorkingSetMb;
        private double _lastPhysicalMemoryMb;
        private int _processCount;
        private int _filteredCount;
        private int _logicalProcessors;
        private string _statusText = string.Empty;
        /// <summary>
        /// Never reset once set, so the slow-metrics pass that follows InitializeAsync runs at most
        /// once per instance.
        /// </summary>
        private bool _backgroundSlowRefreshScheduled;
        /// <summary>
        /// Set after the first chart sample. OnActivated restarts the chart timer only when this is
        /// true.
        /// </summary>
        private bool _chartsBootstrapped;
        /// <summary>
        /// While true, refreshes, detail enrichment, module loading and live priority reads are
        /// skipped. The rows and totals come only from UseScreenshotDemoData.
        /// </summary>
        private bool _screenshotDemoMode;
        private TaskManagerMainTab _selectedMainTab = TaskManagerMainTab.Processes;
        /// <summary>
        /// The three tab view models are created on first access through their properties. The two
        /// flags below record whether the startup and network tabs have already received
        /// InitializeAsync.
        /// </summary>
        private TaskManagerStartupAppsViewModel? _startupApps;
        private TaskManagerServicesViewModel? _serviceManager;
        private TaskManagerNetworkConnectionsViewModel? _networkConnections;
        private bool _startupTabInitialized;
        private bool _networkTabInitialized;

        public LoadingOverlayController LoadingOverlay { get; } = new LoadingOverlayController();
        public ObservableCollection<string> SelectedProcessModules { get; } = new ObservableCollection<string>();

        private string _processModulesSummary = string.Empty;

        public TaskManagerViewModel(
            Func<double?>? gpuLoadProvider = null,
            Func<int, int, int, TaskManagerPerformancePage, bool, TaskManagerPerformanceShellViewModel>? performanceFactory = null)
        {
            _gpuLoadProvider = gpuLoadProvider;
            _performanceFactory = performanceFactory;
            CpuHistory = new PerformanceHistoryBuffer(percentScale: true);
            MemoryHistory = new PerformanceHistoryBuffer(percentScale: true);
            DiskHistory = new PerformanceHistoryBuffer(percentScale: true);
            GpuHistory = new PerformanceHistoryBuffer(percentScale: true);
            NetworkHistory = new PerformanceHistoryBuffer(percentScale: false);
            _currentUserShort = Environment.UserName ?? string.Empty;
            try
            {
                var identityName = WindowsIdentity.GetCurrent()?.Name ?? _currentUserShort;
                int sep = identityName.IndexOf('\\');
                _currentUserDomain = sep >= 0 ? identityName.Substring(0, sep) : string.Empty;
            }
            catch
            {
                _currentUserDomain = string.Empty;
            }

            Processes = new ObservableCollection<TaskManagerProcessRow>();
            // The view is created over Processes once, and ApplyFilter only changes the
            // collection's contents. The view and its sort descriptions therefore survive every
            // refresh.
            _processesView = new ListCollectionView(Processes);
            PriorityOptions = new ObservableCollection<PriorityOption>(CreatePriorityOptions());

            // The manual refresh command resorts by CPU, while the timer tick below refreshes with
            // resort false so the visible order stays put. Each command's predicate is
            // re-evaluated whenever RaiseActionCommandsCanExecuteChanged runs.
            RefreshCommand = new RelayCommand(_ => Refresh(resort: true));
            ExportCommand = new RelayCommand(_ => ExportCsv());
            EndTaskCommand = new RelayCommand(_ => EndTask(), _ => SelectedProcess != null);
            EndProcessTreeCommand = new RelayCommand(_ => EndProcessTree(), _ => SelectedProcess != null);
            SuspendCommand = new RelayCommand(_ => SuspendSelected(), _ => CanSuspend);
            ResumeCommand = new RelayCommand(_ => ResumeSelected(), _ => CanResume);
            SuspendTreeCommand = new RelayCommand(_ => SuspendTree(), _ => CanSuspendTree);
            ResumeTreeCommand = new RelayCommand(_ => ResumeTree(), _ => CanResumeTree);
            SetPriorityCommand = new RelayCommand(SetPriority, _ => SelectedProcess != null);
            CopyPathCommand = new RelayCommand(_ => CopyPath(), _ => HasExecutablePath);
            CopyPidCommand = new RelayCommand(_ => CopyPid(), _ => HasSelection);
            CopyCommandLineCommand = new RelayCommand(_ => CopyCommandLine(), _ => HasCommandLine);
            OpenLocationCommand = new RelayCommand(_ => OpenLocation(), _ => HasExecutablePath);
            RestartProcessCommand = new RelayCommand(_ => RestartProcess(), _ => HasExecutablePath);
            SwitchToCommand = new RelayCommand(_ => SwitchToProcess(), _ => CanSwitchTo);
            PropertiesCommand = new RelayCommand(_ => ShowProperties(), _ => HasExecutablePath);
            ToggleProcessTreeExpandCommand = new RelayCommand(ToggleProcessTreeExpand, CanToggleProcessTreeExpand);
            ToggleAutoRefreshCommand = new RelayCommand(_ => AutoRefresh = !AutoRefresh);
            SelectMainTabCommand = new RelayCommand(SelectMainTab);
            OpenPerformanceDetailCommand = new RelayCommand(
                p => OpenPerformanceDetail(_hostWindow, ParsePerformancePage(p)),
                _ => _performanceFactory != null);

            // The refresh timer gets its interval from ApplyRefreshTimer (2 s by default) and runs
            // only while AutoRefresh is on. The chart timer is fixed at one second and is started
            // later by BootstrapPerformanceChartsAsync, not here.
            _refreshTimer = new DispatcherTimer();
            _refreshTimer.Tick += (_, __) => Refresh(resort: false);
            _chartTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _chartTimer.Tick += (_, __) => SamplePerformanceCharts();
            // The task is discarded, so a failure in this early warm-up is not observed here. The
            // bootstrap path awaits its own warm-up anyway.
            _ = Task.Run(() => _performanceSampler.WarmUp());
            ApplyRefreshTimer();

            WindowTitle = Loc.Get("TaskManager.Title");
            StatusText = Loc.Get("TaskManager.Status.Ready");
            // LanguageChanged is a static event, so this subscription keeps the instance reachable
            // until Dispose removes it.
            LocalizationService.LanguageChanged += OnLanguageChanged;
        }

        public PerformanceHistoryBuffer CpuHistory { get; }
        public PerformanceHistoryBuffer MemoryHistory { get; }
        public PerformanceHistoryBuffer DiskHistory { get; }
        public PerformanceHistoryBuffer GpuHistory { get; }
        public PerformanceHistoryBuffer NetworkHistory { get; }

        /// <summary>
        /// Labels and chart values are computed on every read and nothing caches them. The view
        /// sees new text only when NotifyChartValues, NotifySummary or OnLanguageChanged raises the
        /// matching property change.
        /// </summary>
        public string CpuChartLabel => Loc.Get("TaskManager.Chart.Cpu");
        public string MemoryChartLabel => Loc.Get("TaskManager.Chart.Memory");
        public string DiskChartLabel => Loc.Get("TaskManager.Chart.Disk");
        public string GpuChartLabel => Loc.Get("TaskManager.Chart.Gpu");
        public string NetworkChartLabel => Loc.Get("TaskManager.Chart.Network");
        public string CpuChartValue => FormatChartValue(CpuHistory.Current);
        public string MemoryChartValue => FormatChartValue(MemoryHistory.Current);
        public string DiskChartValue => FormatChartValue(DiskHistory.Current);
        public string GpuChartValue => FormatOptionalChartValue(GpuHistory.Current);
        public string NetworkChartValue => FormatNetworkChartValue(NetworkHistory.Current);

        public string MainTabProcessesLabel => Loc.Get("TaskManager.Tab.Processes");
        public string MainTabStartupLabel => Loc.Get("TaskManager.Tab.Startup");
        public string MainTabServicesLabel => Loc.Get("TaskManager.Tab.Services");
        public string MainTabNetworkLabel => Loc.Get("TaskManager.Tab.Network");
        public string WindowTitle { get; private set; }

        /// <summary>
        /// True while the selection setter or NotifySelectedPriorityChanged are raising
        /// notifications. This lets a priority selector tell code-driven updates apart from the
        /// user's own choice.
        /// </summary>
        internal bool IsUpdatingSelectedProcessPriorityDisplay => _suppressPrioritySelectionHandler > 0;

        internal bool IsScreenshotDemoMode => _screenshotDemoMode;
        public ObservableCollection<TaskManagerProcessRow> Processes { get; }
        public ICollectionView ProcessesView => _processesView;

        /// <summary>
        /// Column sorting is offered only outside tree mode, because in tree mode the order comes
        /// from the tree structure.
        /// </summary>
        public bool AllowColumnSorting => !ShowProcessTree;

        /// <summary>
        /// Expanders show only where ApplyFilter actually builds the tree: on the Processes tab,
        /// with tree mode on, and with no search text. Whitespace-only text counts as no search.
        /// </summary>
        public bool ShowProcessTreeExpanders =>
            SelectedMainTab == TaskManagerMainTab.Processes
            && ShowProcessTree
            && string.IsNullOrWhiteSpace(SearchText);

        public TaskManagerMainTab SelectedMainTab
        {
            get => _selectedMainTab;
            set
            {
                // An unchanged tab does nothing. Otherwise the index notification comes first,
                // then the tab flags and a re-filter, and last the tab-specific activation.
                if (!SetProperty(ref _selectedMainTab, value, nameof(SelectedMainTab)))
                {
                    return;
                }

                OnPropertyChanged(nameof(SelectedMainTabIndex));
                NotifyMainTabPresentationChanged();
                HandleMainTabActivated();
            }
        }

        public int SelectedMainTabIndex
        {
            get => (int)_selectedMainTab;
            set
            {
                // Only 0 to 3 are accepted. Any other value, for example 7 or -1, becomes 0 before
                // the cast.
                if (value < 0 || value > 3)
                {
                    value = 0;
                }

                SelectedMainTab = (TaskManagerMainTab)value;
            }
        }

        public bool IsProcessesTab => SelectedMainTab == TaskManagerMainTab.Processes;
        public bool IsStartupTab => SelectedMainTab == TaskManagerMainTab.Startup;
        public bool IsServicesTab => SelectedMainTab == TaskManagerMainTab.Services;
        public bool IsNetworkTab => SelectedMainTab == TaskManagerMainTab.Network;
        public bool ShowMiniCharts => IsProcessesTab;
        public bool ShowProcessDetailPane => IsProcessesTab;

        /// <summary>
        /// The first read creates the instance, whether it comes from a binding or from
        /// HandleMainTabActivated. Later reads return the same object.
        /// </summary>
        public TaskManagerStartupAppsViewModel StartupApps => _startupApps ??= new TaskManagerStartupAppsViewModel();
        public TaskManagerServicesViewModel ServiceManager => _serviceManager ??= new TaskManagerServicesViewModel();
        public TaskManagerNetworkConnectionsViewModel NetworkConnections => _networkConnections ??= new TaskManagerNetworkConnectionsViewModel();
        public ObservableCollection<PriorityOption> PriorityOptions { get; }

        public string ProcessModulesSummary
        {
            get => _processModulesSummary;
            private set => SetProperty(ref _processModulesSummary, value ?? string.Empty);
        }

        public TaskManagerProcessRow? SelectedProcess
        {
            get => _selectedProcess;
            set
            {
                if (!SetProperty(ref _selectedProcess, value, nameof(SelectedProcess)))
                {
                    return;
                }

                // A blank UserName is taken to mean that details were never loaded for this row.
                // Rows are reused per pid, so details loaded once stay on the row across refreshes
                // and are not fetched again.
                if (value != null && !_screenshotDemoMode && string.IsNullOrWhiteSpace(value.UserName))
                {
                    BeginEnrichDetails(value);
                }

                // Outside demo mode, the live priority is read before notifying. The selector then
                // shows the current class rather than the one from the last snapshot.
                if (value != null && !_screenshotDemoMode)
                {
                    RefreshSelectedProcessPriority(value);
                }
                else
                {
                    NotifySelectedPriorityChanged();
                }

                // Also runs when the selection is null: it clears the previous module list and
                // summary before returning.
                BeginLoadProcessModules(value);

                // Every notification below runs with the priority suppression counter raised.
                // Bindings that react to these changes can then see that the selection, not the
                // user, caused them.
                _suppressPrioritySelectionHandler++;
                try
                {
                    OnPropertyChanged(nameof(HasSelection));
                    OnPropertyChanged(nameof(CanSwitchTo));
                    OnPropertyChanged(nameof(HasExecutablePath));
                    OnPropertyChanged(nameof(CanSuspend));
                    OnPropertyChanged(nameof(CanResume));
                    OnPropertyChanged(nameof(CanSuspendTree));
                    OnPropertyChanged(nameof(CanResumeTree));
                    OnPropertyChanged(nameof(HasCommandLine));
                    OnPropertyChanged(nameof(DetailSummary));
                    RaiseActionCommandsCanExecuteChanged();
                }
                finally
                {
                    _suppressPrioritySelectionHandler--;
                }
            }
        }

        public PriorityOption? SelectedPriorityOption
        {
            get
            {
                if (SelectedProcess == null)
                {
                    return null;
                }

                // Matches the option list by PriorityClass value. A class that is not among the
                // six options yields null.
                return PriorityOptions.FirstOrDefault(o => o.Value == SelectedProcess.PriorityClass);
            }
        }

        public ProcessPriorityClass? SelectedPriority => SelectedProcess?.PriorityClass;

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetProperty(ref _searchText, value, nameof(SearchText)))
                {
                    // Search text turns tree mode off inside ApplyFilter, so the expander
                    // visibility has to be re-announced along with the filter.
                    OnPropertyChanged(nameof(ShowProcessTreeExpanders));
                    ApplyFilter();
                }
            }
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value, nameof(StatusText));
        }

        public bool AutoRefresh
        {
            get => _autoRefresh;
            set
            {
                if (SetProperty(ref _autoRefresh, value, nameof(AutoRefresh)))
                {
                    ApplyRefreshTimer();
                }
            }
        }

        public int RefreshIntervalSeconds
        {
            get => _refreshIntervalSeconds;
            set
            {
                // Only the four offered intervals are kept. Any other value, such as 3 or 0, is
                // stored as 2.
                if (value is not (1 or 2 or 5 or 10))
                {
                    value = 2;
                }

                if (SetProperty(ref _refreshIntervalSeconds, value, nameof(RefreshIntervalSeconds)))
                {
                    ApplyRefreshTimer();
                }
            }
        }

        public bool HideSystemProcesses
        {
            get => _hideSystemProcesses;
            set
            {
                if (SetProperty(ref _hideSystemProcesses, value, nameof(HideSystemProcesses)))
                {
                    ApplyFilter();
                }
            }
        }

        public bool ShowOnlyMyProcesses
        {
            get => _showOnlyMyProcesses;
            set
            {
                if (SetProperty(ref _showOnlyMyProcesses, value, nameof(ShowOnlyMyProcesses)))
                {
                    ApplyFilter();
                }
            }
        }

        public bool HideZeroCpu
        {
            get => _hideZeroCpu;
            set
            {
                if (SetProperty(ref _hideZeroCpu, value, nameof(HideZeroCpu)))
                {
                    ApplyFilter();
                }
            }
        }

        public bool ShowOnlyNotResponding
        {
            get => _showOnlyNotResponding;
            set
            {
                if (SetProperty(ref _showOnlyNotResponding, value, nameof(ShowOnlyNotResponding)))
                {
                    ApplyFilter();
                }
            }
        }

        public bool ShowOnlySuspended
        {
            get => _showOnlySuspended;
            set
            {
                if (SetProperty(ref _showOnlySuspended, value, nameof(ShowOnlySuspended)))
                {
                    ApplyFilter();
                }
            }
        }

        public bool ShowProcessTree
        {
            get => _showProcessTree;
            set
            {
                if (SetProperty(ref _showProcessTree, value, nameof(ShowProcessTree)))
                {
                    // Entering tree mode clears column sorts so the view cannot reorder the
                    // flattened tree. Leaving tree mode clears the collapsed set. Both happen
                    // before the re-filter so it sees the new state.
                    if (value)
                    {
                        _processesView.SortDescriptions.Clear();
                    }
                    else
                    {
                        _collapsedProcessTreeNodes.Clear();
                    }

                    OnPropertyChanged(nameof(AllowColumnSorting));
                    OnPropertyChanged(nameof(ShowProcessTreeExpanders));
                    ApplyFilter();
                }
            }
        }

        public double TotalCpuPercent
        {
            get => _totalCpuPercent;
            private set => SetProperty(ref _totalCpuPercent, value, nameof(TotalCpuPercent));
        }

        public double TotalWorkingSetMb
        {
            get => _totalWorkingSetMb;
            private set => SetProperty(ref _totalWorkingSetMb, value, nameof(TotalWorkingSetMb));
        }

        public double TotalPhysicalMemoryMb
        {
            get => _totalPhysicalMemoryMb;
            private set => SetProperty(ref _totalPhysicalMemoryMb, value, nameof(TotalPhysicalMemoryMb));
        }

        public int ProcessCount
        {
            get => _processCount;
            private set => SetProperty(ref _processCount, value, nameof(ProcessCount));
        }

        public int FilteredCount
        {
            get => _filteredCount;
            private set => SetProperty(ref _filteredCount, value, nameof(FilteredCount));
        }

        public int LogicalProcessors
        {
            get => _logicalProcessors;
            private set => SetProperty(ref _logicalProcessors, value, nameof(LogicalProcessors));
        }

        public string SummaryCpu
        {
            get
            {
                // The "0.#" format keeps at most one decimal: 12.34 prints as "12.3" and 5.0 as
                // "5".
                return Loc.Format("TaskManager.Summary.Cpu", TotalCpuPercent.ToString("0.#"), LogicalProcessors);
            }
        }

        public string SummaryMemory
        {
            get
            {
                return Loc.Format(
                    "TaskManager.Summary.Memory",
                    TotalWorkingSetMb.ToString("0.#"),
                    TotalPhysicalMemoryMb.ToString("0.#"));
            }
        }

        public string SummaryProcesses
        {
            get
            {
                return Loc.Format("TaskManager.Summary.Processes", FilteredCount, ProcessCount);
            }
        }

        public bool HasSelection => SelectedProcess != null;
        public bool HasExecutablePath => !string.IsNullOrWhiteSpace(SelectedProcess?.ExecutablePath);
        public bool HasCommandLine => !string.IsNullOrWhiteSpace(SelectedProcess?.CommandLine);

        /// <summary>
        /// CanSuspend and CanSuspendTree use the same test, as do CanResume and CanResumeTree. All
        /// four read the row's IsSuspended flag, which the suspend and resume actions update right
        /// away.
        /// </summary>
        public bool CanSuspend => SelectedProcess != null && !SelectedProcess.IsSuspended;

        public bool CanResume => SelectedProcess != null && SelectedProcess.IsSuspended;

        public bool CanSuspendTree => SelectedProcess != null && !SelectedProcess.IsSuspended;

        public bool CanResumeTree => SelectedProcess != null && SelectedProcess.IsSuspended;

        /// <summary>
        /// Reads the row's HasMainWindow flag. SwitchToProcess clears that flag when switching
        /// fails, which disables the command.
        /// </summary>
        public bool CanSwitchTo => SelectedProcess?.HasMainWindow == true;

        public string DetailSummary
        {
            get
            {
                if (SelectedProcess == null)
                {
                    return Loc.Get("TaskManager.Detail.None");
                }

                return Loc.Format("TaskManager.Detail.Selected", SelectedProcess.Name, SelectedProcess.ProcessId);
            }
        }

        public ICommand RefreshCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand EndTaskCommand { get; }
        public ICommand EndProcessTreeCommand { get; }
        public ICommand SuspendCommand { get; }
        public ICommand ResumeCommand { get; }
        public ICommand SuspendTreeCommand { get; }
        public ICommand ResumeTreeCommand { get; }
        public ICommand SetPriorityCommand { get; }
        public ICommand CopyPathCommand { get; }
        public ICommand CopyPidCommand { get; }
        public ICommand CopyCommandLineCommand { get; }
        public ICommand OpenLocationCommand { get; }
        public ICommand RestartProcessCommand { get; }
        public ICommand SwitchToCommand { get; }
        public ICommand PropertiesCommand { get; }
        public ICommand ToggleProcessTreeExpandCommand { get; }
        public ICommand ToggleAutoRefreshCommand { get; }
        public ICommand SelectMainTabCommand { get; }
        public ICommand OpenPerformanceDetailCommand { get; }

        /// <summary>
        /// The stored window is the fallback owner in OpenPerformanceDetail and the owner passed by
        /// OpenPerformanceDetailCommand. Until it is set, that command opens nothing.
        /// </summary>
        public void SetHostWindow(Window window)
        {
            _hostWindow = window;
        }

        public void OnActivated()
        {
            // Pairs with OnDeactivated, which stops both timers. The chart timer restarts only
            // after bootstrap, so activating early cannot start sampling before the buffers are
            // primed.
            if (_chartsBootstrapped)
            {
                _chartTimer.Start();
            }

            if (AutoRefresh)
            {
                _refreshTimer.Start();
            }
        }

        public void OnDeactivated()
        {
            _refreshTimer.Stop();
            _chartTimer.Stop();
        }

        public async Task InitializeAsync()
        {
            // In demo mode only the overlay is closed, because UseScreenshotDemoData has already
            // filled everything.
            if (_screenshotDemoMode)
            {
                LoadingOverlay.Complete();
                return;
            }

            LoadingOverlay.Begin("TaskManager.Loading.Title", "TaskManager.Loading.Step.Processes");

            // The first snapshot skips slow metrics so the list appears quickly. The finally block
            // closes the overlay and starts the slow pass and chart bootstrap even if collection
            // throws, and that exception still reaches the caller afterwards.
            try
            {
                LoadingOverlay.Report(20, "TaskManager.Loading.Step.Processes");
                // The pid is captured before awaiting so the same process can be reselected once
                // rows are merged, even if the row objects change.
                var keepPid = SelectedProcess?.ProcessId;
                // ConfigureAwait(true) resumes on the dispatcher thread, which ApplySnapshot needs
                // because it changes the bound ObservableCollection.
                var snapshot = await Task.Run(() => _service.CollectSnapshot(includeSlowMetrics: false)).ConfigureAwait(true);
                LoadingOverlay.Report(85, "TaskManager.Loading.Step.Finalizing");
                ApplySnapshot(snapshot, keepPid, resort: true);
                LoadingOverlay.Report(100, "Window.Loading.Step.Ready");
            }
            finally
            {
                LoadingOverlay.Complete();
                ScheduleBackgroundSlowRefresh();
                _ = BootstrapPerformanceChartsAsync();
            }
        }

        private async Task BootstrapPerformanceChartsAsync()
        {
            // Returns early in demo mode or when bootstrap has already finished. Otherwise the
            // sampler is warmed on a worker thread, a first sample is taken, and each buffer is
            // padded to two points so every chart can draw immediately.
            if (_screenshotDemoMode || _chartsBootstrapped)
            {
                return;
            }

            await Task.Run(() => _performanceSampler.WarmUp()).ConfigureAwait(true);

            SamplePerformanceCharts();
            EnsureMinimumChartPoints();
            NotifyChartValues();

            // The flag is set before the timer starts, so OnActivated can restart the timer from
            // here on. A second sample 120 ms later adds a real second reading instead of waiting
            // for the first one-second tick.
            _chartsBootstrapped = true;
            _chartTimer.Start();

            await Task.Delay(120).ConfigureAwait(true);
            SamplePerformanceCharts();
            EnsureMinimumChartPoints();
            NotifyChartValues();
        }

        private void EnsureMinimumChartPoints()
        {
            // CPU and memory are padded from the last snapshot totals. Memory is turned into a
            // percentage: 8192 MB working set out of 32768 MB physical gives 25, and a zero or
            // negative physical total gives 0 instead of dividing by zero.
            EnsureMinimumChartPoints(
                CpuHistory,
                _lastCpuPercent);
            EnsureMinimumChartPoints(
                MemoryHistory,
                _lastPhysicalMemoryMb <= 0 ? 0 : _lastWorkingSetMb * 100d / _lastPhysicalMemoryMb);
            // Disk and network repeat their current value, or 0 when none exists. GPU is padded
            // only when it already has a current value, so a missing GPU source leaves the buffer
            // empty and its chart reads as unavailable.
            if (DiskHistory.ValueCount < 2)
            {
                EnsureMinimumChartPoints(DiskHistory, DiskHistory.Current ?? 0d);
            }

            if (GpuHistory.Current is { } gpu)
            {
                EnsureMinimumChartPoints(GpuHistory, gpu);
            }

            if (NetworkHistory.ValueCount < 2)
            {
                EnsureMinimumChartPoints(NetworkHistory, NetworkHistory.Current ?? 0d);
            }
        }

        private static void EnsureMinimumChartPoints(PerformanceHistoryBuffer? buffer, double value)
        {
            if (buffer == null)
            {
                return;
            }

            // Adds the same value until at least two are held. A buffer that already holds two or
            // more is left unchanged, and a null buffer is ignored.
            while (buffer.ValueCount < 2)
            {
                buffer.Add(value);
            }
        }

        private void NotifyChartValues()
        {
            OnPropertyChanged(nameof(CpuChartValue));
            OnPropertyChanged(nameof(MemoryChartValue));
            OnPropertyChanged(nameof(DiskChartValue));
            OnPropertyChanged(nameof(GpuChartValue));
            OnPropertyChanged(nameof(NetworkChartValue));
        }

        private void ScheduleBackgroundSlowRefresh()
        {
            // Skipped in demo mode. The flag makes repeated calls harmless: only the first one
            // starts the slow pass.
            if (_screenshotDemoMode || _backgroundSlowRefreshScheduled)
            {
                return;
            }

            _backgroundSlowRefreshScheduled = true;
            _ = BeginBackgroundSlowRefresh();
        }

        /// <summary>
        /// Collects a full snapshot with slow metrics and merges it without resorting, so the order
        /// from the fast first load is kept. It does not set _refreshInProgress and so runs outside
        /// Refresh's coalescing. Failures are logged and swallowed because nothing awaits this
        /// task.
        /// </summary>
        private async Task BeginBackgroundSlowRefresh()
        {
            try
            {
                var keepPid = SelectedProcess?.ProcessId;
                var snapshot = await Task.Run(() => _service.CollectSnapshot(includeSlowMetrics: true)).ConfigureAwait(true);
                ApplySnapshot(snapshot, keepPid, resort: false);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError(ex, "Task manager slow metrics refresh failed.", nameof(TaskManagerViewModel));
            }
        }

        public void OpenPerformanceDetail(Window? owner, TaskManagerPerformancePage page = TaskManagerPerformancePage.Cpu)
        {
            if (_performanceFactory == null)
            {
                return;
            }

            // The explicit owner wins and the host window is the fallback. With neither, nothing
            // opens.
            owner ??= _hostWindow;
            if (owner == null)
            {
                return;
            }

            // An already visible window is reused: it navigates to the requested page and is
            // brought to the front instead of opening a second window.
            if (_performanceWindow?.IsVisible == true)
            {
                if (_performanceWindow.DataContext is TaskManagerPerformanceShellViewModel existingShell)
                {
                    existingShell.NavigateTo(page);
                }
                _performanceWindow.Activate();
                return;
            }

            // Counts are summed from the cached rows of the last snapshot, with no new system
            // read.
            var (threads, handles) = SumThreadsAndHandles();
            var shell = _performanceFactory(_allProcesses.Count, threads, handles, page, _screenshotDemoMode);
            try
            {
                _performanceWindow = new TaskManagerPerformanceWindow(shell)
                {
                    Owner = owner
                };
                // Clearing the field on close makes the next call build a fresh shell and window.
                _performanceWindow.Closed += (_, __) => _performanceWindow = null;
                _performanceWindow.Show();
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError(ex, "Task manager performance window failed to open.", nameof(TaskManagerViewModel));
                // If construction or Show throws, the shell created above is disposed here because
                // no window took it.
                shell.Dispose();
                _performanceWindow = null;
            }
        }

        private static TaskManagerPerformancePage ParsePerformancePage(object? parameter)
        {
            // Command parameters arrive either as the enum itself or as a string name.
            // Enum.TryParse is case-sensitive here and also accepts numeric strings. Anything
            // else, including null, opens the Cpu page.
            if (parameter is TaskManagerPerformancePage page)
            {
                return page;
            }

            if (parameter is string name && Enum.TryParse(name, out TaskManagerPerformancePage parsed))
            {
                return parsed;
            }

            return TaskManagerPerformancePage.Cpu;
        }

        private void Refresh(bool resort)
        {
            if (_screenshotDemoMode)
            {
                return;
            }

            // A request that arrives during a run only marks a rerun. The rerun always uses resort
            // false, even if this request asked for a resort.
            if (_refreshInProgress)
            {
                _refreshPending = true;
                return;
            }

            _ = BeginRefreshAsync(resort);
        }

        private async Task BeginRefreshAsync(bool resort)
        {
            _refreshInProgress = true;
            // The timer is stopped while a collection is in flight so ticks cannot pile up behind
            // a slow one. It is restarted in finally only if it was running at the start and
            // AutoRefresh is still on.
            var resumeTimer = AutoRefresh && _refreshTimer.IsEnabled;
            if (resumeTimer)
            {
                _refreshTimer.Stop();
            }

            var runPending = false;
            try
            {
                var keepPid = SelectedProcess?.ProcessId;
                // Slow metrics are limited to the rows currently shown plus the selection.
                var slowTargets = BuildSlowMetricsTargetIds();
                var snapshot = await Task.Run(() => _service.CollectSnapshot(includeSlowMetrics: true, slowTargetIds: slowTargets)).ConfigureAwait(true);
                ApplySnapshot(snapshot, keepPid, resort);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError(ex, "Task manager refresh failed.", nameof(TaskManagerViewModel));
            }
            finally
            {
                _refreshInProgress = false;
                // The timer is restarted before a waiting refresh runs, so that run sees it
                // running, holds it again and restarts it when it finishes.
                if (_refreshPending)
                {
                    _refreshPending = false;
                    runPending = true;
                }

                if (AutoRefresh && resumeTimer)
                {
                    _refreshTimer.Start();
                }
            }

            // The rerun is started after finally has cleared the in-progress flag, so it can take
            // the flag again.
            if (runPending)
            {
                _ = BeginRefreshAsync(resort: false);
            }
        }

        /// <summary>
        /// Reuses one row object per pid across snapshots, so bindings and selection survive a
        /// refresh. Rows whose pid is no longer reported are dropped from the lookup.
        /// </summary>
        /// <summary>
        /// The thread and handle totals are taken from the last snapshot, not read again from
        /// the system.
        /// </summary>
        private (int Threads, int Handles) SumThreadsAndHandles()
        {
            // Sums over every cached row, including rows hidden by filters or collapsed in the
            // tree. For example, three rows with 24 threads and 420 handles each give (72, 1260).
            var threads = 0;
            var handles = 0;
            foreach (var process in _allProcesses)
            {
                threads += process.ThreadCount;
                handles += process.HandleCount;
            }

            return (threads, handles);
        }

        /// <summary>An open performance window shows the same counts as the list.</summary>
        private void UpdatePerformanceWindowCounts()
        {
            // Called only from ApplySnapshot, after it has checked that the window field is
            // non-null. If the window's DataContext is not the shell, the update is skipped.
            if (_performanceWindow.DataContext is TaskManagerPerformanceShellViewModel performanceShell)
            {
                var (threads, handles) = SumThreadsAndHandles();
                performanceShell.Cpu.UpdateProcessStats(_allProcesses.Count, threads, handles);
            }
        }

        /// <summary>
        /// Merges the snapshot into the row cache, fixes the full list order, publishes totals and
        /// memory bars, and then hands off to ApplyFilter for the visible list and selection.
        /// </summary>
        private void ApplySnapshot(TaskManagerSnapshot snapshot, int? keepPid, bool resort)
        {
            // A null process list counts as empty. That removes every cached row and empties the
            // list.
            var processes = snapshot.Processes ?? Array.Empty<TaskManagerProcessMetrics>();
            var activeIds = new HashSet<int>();
            var merged = new List<TaskManagerProcessRow>(processes.Count);

            foreach (var metrics in processes)
            {
                activeIds.Add(metrics.ProcessId);
                if (_processRowsById.TryGetValue(metrics.ProcessId, out var row))
                {
                    row.ApplyMetrics(metrics);
                    merged.Add(row);
                }
                else
                {
                    var created = new TaskManagerProcessRow();
                    created.ApplyMetrics(metrics);
                    _processRowsById[metrics.ProcessId] = created;
                    merged.Add(created);
                }
            }

            // The stale keys are copied with ToList first, because removing entries from the
            // dictionary while enumerating its Keys would throw.
            foreach (var staleId in _processRowsById.Keys.Where(id => !activeIds.Contains(id)).ToList())
            {
                _processRowsById.Remove(staleId);
            }

            // Resorting orders rows by CPU descending, with ties broken by working set descending.
            // Two rows at 3.0% with 200 MB and 500 MB put the 500 MB row first.
            if (resort)
            {
                _allProcesses = merged
                    .OrderByDescending(r => r.CpuPercent)
                    .ThenByDescending(r => r.WorkingSetMb)
                    .ToList();
            }
            else
            {
                _allProcesses = MergeOrderPreserving(_allProcesses, merged, activeIds);
            }

            TotalCpuPercent = snapshot.TotalCpuPercent;
            TotalWorkingSetMb = snapshot.TotalWorkingSetMb;
            TotalPhysicalMemoryMb = snapshot.TotalPhysicalMemoryMb;
            LogicalProcessors = snapshot.LogicalProcessors;
            ProcessCount = _allProcesses.Count;
            if (_performanceWindow != null)
                UpdatePerformanceWindowCounts();
            var physicalTotal = snapshot.TotalPhysicalMemoryMb;
            // Memory bars are recomputed for every cached row, hidden ones included, against this
            // snapshot's physical total.
            foreach (var memProcess in _allProcesses)
            {
                memProcess.UpdateMemoryBarPercent(physicalTotal);
            }
            // Kept for SamplePerformanceCharts and EnsureMinimumChartPoints, which run between
            // snapshots.
            _lastCpuPercent = snapshot.TotalCpuPercent;
            _lastWorkingSetMb = snapshot.TotalWorkingSetMb;
            _lastPhysicalMemoryMb = snapshot.TotalPhysicalMemoryMb;

            // ApplyFilter reselects keepPid among the visible rows. If that process has exited or
            // is now filtered out, the selection becomes null.
            ApplyFilter(keepPid, resort);
            NotifySummary();

            // The timestamp changes only on resorting refreshes (first load, manual refresh and
            // process actions), not on timer ticks.
            if (resort)
            {
                StatusText = Loc.Format("TaskManager.Status.Updated", DateTime.Now.ToString("T"));
            }

            OnPropertyChanged(nameof(CanSwitchTo));
            RaiseActionCommandsCanExecuteChanged();
        }

        private void BeginEnrichDetails(TaskManagerProcessRow row)
        {
            if (row == null)
            {
                return;
            }

            // The values are copied out here so the worker thread fills a scratch row and never
            // writes to the row the UI is bound to.
            var processId = row.ProcessId;
            var executablePath = row.ExecutablePath;
            var existingCommandLine = row.CommandLine;

            _ = Task.Run(() =>
            {
                var scratch = new TaskManagerProcessRow
                {
                    ProcessId = processId,
                    ExecutablePath = executablePath,
                    CommandLine = existingCommandLine
                };

                try
                {
                    // Enrichment failures are swallowed and the row keeps a blank UserName.
                    // Selecting the row again therefore tries again.
                    _service.EnrichDetails(scratch);
                }
                catch
                {
                    return;
                }

                var app = Application.Current;
                if (app == null)
                {
                    return;
                }

                // Results are posted at Background priority and apply only if the same pid is
                // still selected when they run.
                app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (SelectedProcess == null || SelectedProcess.ProcessId != processId)
                    {
                        return;
                    }

                    // Only non-blank values overwrite the row, so a field the enrichment could not
                    // read keeps whatever the row already had.
                    if (!string.IsNullOrWhiteSpace(scratch.Company))
                    {
                        SelectedProcess.Company = scratch.Company;
                    }

                    if (!string.IsNullOrWhiteSpace(scratch.Description))
                    {
                        SelectedProcess.Description = scratch.Description;
                    }

                    if (!string.IsNullOrWhiteSpace(scratch.ProductVersion))
                    {
                        SelectedProcess.ProductVersion = scratch.ProductVersion;
                    }

                    if (!string.IsNullOrWhiteSpace(scratch.UserName))
                    {
                        SelectedProcess.UserName = scratch.UserName;
                    }

                    if (!string.IsNullOrWhiteSpace(scratch.CommandLine))
                    {
                        SelectedProcess.CommandLine = scratch.CommandLine;
                    }
                }), DispatcherPriority.Background);
            });
        }

        private void BeginLoadProcessModules(TaskManagerProcessRow? row)
        {
            // The list and summary are cleared synchronously, so an old process's modules never
            // stay visible under a new selection while loading.
            SelectedProcessModules.Clear();
            ProcessModulesSummary = string.Empty;

            if (row == null || row.ProcessId <= 0 || _screenshotDemoMode)
            {
                return;
            }

            var processId = row.ProcessId;
            // The generation is taken on the UI thread before the worker starts. Each later call
            // raises it, which makes this load's result stale.
            var generation = ++_processModulesLoadGeneration;

            // At most 250 paths are listed. ContinueWith runs whether the listing succeeded or
            // faulted, and the result is moved to the dispatcher before it touches the bound
            // collection.
            _ = Task.Run(() => ProcessModuleService.ListModulePaths(processId, maxModules: 250))
                .ContinueWith(task =>
                {
                    var app = Application.Current;
                    if (app?.Dispatcher == null)
                    {
                        return;
                    }

                    app.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // A newer load, a cleared selection or a different pid all discard this
                        // result. The generation test also handles reselecting the same pid: for
                        // the sequence A, B, A, only the third load's result is kept.
                        if (generation != _processModulesLoadGeneration
                            || SelectedProcess == null
                            || SelectedProcess.ProcessId != processId)
                        {
                            return;
                        }

                        SelectedProcessModules.Clear();
                        // IsFaulted is tested first so Result is never read on a faulted task,
                        // where it would throw. A faulted listing shows the unavailable text
                        // instead of a count.
                        if (task.IsFaulted || task.Result == null)
                        {
                            ProcessModulesSummary = Loc.Get("TaskManager.Modules.Unavailable");
                            return;
                        }

                        foreach (var path in task.Result)
                        {
                            SelectedProcessModules.Add(path);
                        }

                        ProcessModulesSummary = Loc.Format("TaskManager.Modules.Summary", SelectedProcessModules.Count);
                    }), DispatcherPriority.Background);
                });
        }

        private void SamplePerformanceCharts()
        {
            // Samples from the totals stored by ApplySnapshot, not from a new snapshot. Between
            // refreshes the CPU and memory charts repeat the last totals, while the sampler fills
            // the other buffers itself.
            _performanceSampler.Sample(
                _lastCpuPercent,
                _lastWorkingSetMb,
                _lastPhysicalMemoryMb,
                _gpuLoadProvider,
                CpuHistory,
                MemoryHistory,
                DiskHistory,
                GpuHistory,
                NetworkHistory);

            NotifyChartValues();
        }

        private static string FormatChartValue(double? value)
        {
            // A missing value reads as no data. FormatOptionalChartValue below is used for GPU,
            // where null reads as unavailable instead. Both print at most one decimal.
            if (value == null)
            {
                return Loc.Get("TaskManager.Chart.NoData");
            }

            return Loc.Format("TaskManager.Chart.ValuePercent", value.Value.ToString("0.#"));
        }

        private static string FormatOptionalChartValue(double? value)
        {
            if (value == null)
            {
                return Loc.Get("TaskManager.Chart.Unavailable");
            }

            return Loc.Format("TaskManager.Chart.ValuePercent", value.Value.ToString("0.#"));
        }

        private static string FormatNetworkChartValue(double? value)
        {
            // Network values are not percentages, so they are shown through the megabit formatter
            // instead of the percent text.
            return value == null
                ? Loc.Get("TaskManager.Chart.NoData")
                : NetworkTrafficFormatter.FormatMegabitsPerSecond(value.Value);
        }

        /// <summary>
        /// Keeps the previous order for pids that are still present and appends new pids in
        /// snapshot order. With a previous order of 7, 3, 9 and merged rows 9, 11, 3, pid 7 is gone
        /// and the result is 3, 9, 11.
        /// </summary>
        private static List<TaskManagerProcessRow> MergeOrderPreserving(
            IReadOnlyList<TaskManagerProcessRow>? previousOrder,
            IEnumerable<TaskManagerProcessRow> mergedRows,
            ISet<int> activeIds)
        {
            // Assumes each pid appears once in mergedRows, because ToDictionary throws on a
            // duplicate key. The lookup returns the freshly merged object for each pid.
            var rowsById = mergedRows.ToDictionary(r => r.ProcessId);
            var ordered = new List<TaskManagerProcessRow>(rowsById.Count);

            if (previousOrder != null)
            {
                foreach (var prior in previousOrder)
                {
                    if (!activeIds.Contains(prior.ProcessId))
                    {
                        continue;
                    }

                    if (rowsById.TryGetValue(prior.ProcessId, out var row))
                    {
                        ordered.Add(row);
                    }
                }
            }

            // Rows not placed through the previous order are appended in the order they came in.
            // When previousOrder is null, that is the whole merged list.
            var included = new HashSet<int>(ordered.Select(r => r.ProcessId));
            foreach (var row in mergedRows)
            {
                if (!included.Contains(row.ProcessId))
                {
                    ordered.Add(row);
                }
            }

            return ordered;
        }

        /// <summary>
        /// Narrows the full list by the active filters and search text, then updates Processes in
        /// one of three ways. Tree mode rebuilds or reuses the tree and syncs in order. A resort
        /// without a column sort re-sorts by CPU and replaces the contents. Otherwise the current
        /// positions are kept, and rows are only added or removed.
        /// </summary>
        private void ApplyFilter(int? reselectPid = null, bool resort = true)
        {
            IEnumerable<TaskManagerProcessRow> filtered = _allProcesses;

            if (HideSystemProcesses)
            {
                // Keeps only rows whose session id is above 0 and whose pid is above 4.
                filtered = filtered.Where(p => p.SessionId > 0 && p.ProcessId > 4);
            }

            if (ShowOnlyMyProcesses)
            {
                filtered = filtered.Where(MatchesCurrentUser);
            }

            // The cut-off is strict: 0.05% is hidden and 0.06% is shown.
            if (HideZeroCpu)
            {
                filtered = filtered.Where(p => p.CpuPercent > 0.05);
            }

            if (ShowOnlyNotResponding)
            {
                // Suspended processes are left out of the not-responding view even when they
                // report as not responding.
                filtered = filtered.Where(p => !p.IsResponding && !p.IsSuspended);
            }

            if (ShowOnlySuspended)
            {
                filtered = filtered.Where(p => p.IsSuspended);
            }

            // The search is trimmed. Name, path and user match case-insensitively anywhere in the
            // text, and the pid matches as a substring of its decimal form, so "48" finds pid
            // 4820.
            var needle = SearchText?.Trim();
            if (!string.IsNullOrEmpty(needle))
            {
                filtered = filtered.Where(p =>
                    (p.Name?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
                    || p.ProcessId.ToString().Contains(needle)
                    || (p.ExecutablePath?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
                    || (p.UserName?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0);
            }

            var filteredList = filtered.ToList();
            // A column sort on the view turns off the CPU re-sort, so the view keeps ordering by
            // the user's column.
            var preserveViewSort = _processesView.SortDescriptions.Count > 0;
            var sortByCpu = resort && !preserveViewSort;

            if (SelectedMainTab == TaskManagerMainTab.Processes && ShowProcessTree && string.IsNullOrWhiteSpace(SearchText))
            {
                // The tree is rebuilt only when pids or parents changed. Otherwise the cached
                // structure is reused and re-sorted only on a resorting refresh, which keeps the
                // tree from reshuffling on every timer tick.
                var topologyKey = BuildProcessTreeTopologyKey(filteredList);
                if (_processTreeStructure == null || !string.Equals(topologyKey, _processTreeTopologyKey, StringComparison.Ordinal))
                {
                    _processTreeStructure = ProcessTreeDisplayHelper.BuildStructure(filteredList);
                    _processTreeTopologyKey = topologyKey;
                }
                else if (resort)
                {
                    ProcessTreeDisplayHelper.ResortStructure(_processTreeStructure);
                }

                // Collapsed nodes hide their descendants. The ordered sync then moves rows into
                // place instead of clearing the collection, so row objects and selection stay
                // stable.
                filteredList = ProcessTreeDisplayHelper.FlattenVisible(
                    _processTreeStructure,
                    _collapsedProcessTreeNodes);
                SyncProcessesCollectionOrdered(Processes, filteredList);
            }
            else if (sortByCpu)
            {
                // Outside tree mode, the cached tree is dropped and every row is reset to a flat
                // presentation at depth 0 before the list is shown.
                _processTreeStructure = null;
                _processTreeTopologyKey = null;
                foreach (var row in filteredList)
                {
                    row.SetTreePresentation(false, 0, true);
                }

                filteredList = filteredList
                    .OrderByDescending(p => p.CpuPercent)
                    .ThenByDescending(p => p.WorkingSetMb)
                    .ToList();
                // A full replace is acceptable here because the whole order changes anyway.
                ReplaceProcessesCollection(filteredList);
            }
            else
            {
                _processTreeStructure = null;
                _processTreeTopologyKey = null;
                foreach (var row in filteredList)
                {
                    row.SetTreePresentation(false, 0, true);
                }

                // Rows that are gone are removed and new rows are appended at the end. Rows
                // already shown keep their positions, and any column sort on the view orders them.
                SyncVisibleProcesses(Processes, filteredList);
            }

            // In tree mode this counts only the rows that are visible after collapsing, not every
            // row that passed the filters.
            FilteredCount = filteredList.Count;
            // Only rows in Processes are flushed, so rows hidden by filters or collapsed in the
            // tree do not raise display notifications.
            FlushVisibleDisplays();
            NotifySummary();

            // Reselecting the same pid usually finds the same reused row object, so the setter
            // sees no change and does not reload details or modules.
            if (reselectPid != null)
            {
                SelectedProcess = Processes.FirstOrDefault(p => p.ProcessId == reselectPid.Value);
            }

            if (SelectedProcess != null)
            {
                NotifySelectedPriorityChanged();
            }
        }

        /// <summary>
        /// Returns null when no rows are shown. Otherwise it returns the pid of every visible row
        /// plus the selected pid, which may lie outside the visible rows.
        /// </summary>
        private HashSet<int>? BuildSlowMetricsTargetIds()
        {
            if (Processes == null || Processes.Count == 0)
            {
                return null;
            }

            var targets = new HashSet<int>(Processes.Count + 1);
            for (var index = 0; index < Processes.Count; index++)
            {
                targets.Add(Processes[index].ProcessId);
            }

            if (SelectedProcess != null)
            {
                targets.Add(SelectedProcess.ProcessId);
            }

            return targets;
        }

        /// <summary>
        /// Encodes each row as pid:parent followed by a semicolon, in list order. Rows 10 with
        /// parent 4 and 22 with parent 10 give "10:4;22:10;". An empty or null list gives an empty
        /// string.
        /// </summary>
        private static string BuildProcessTreeTopologyKey(IReadOnlyList<TaskManagerProcessRow> rows)
        {
            if (rows == null || rows.Count == 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder(rows.Count * 12);
            for (var index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                builder.Append(row.ProcessId);
                builder.Append(':');
                builder.Append(row.ParentProcessId);
                builder.Append(';');
            }

            return builder.ToString();
        }

        /// <summary>
        /// Rows are compared by pid, not by reference. Removal walks backwards so RemoveAt does not
        /// shift indexes that are still to be checked.
        /// </summary>
        private static void SyncVisibleProcesses(ObservableCollection<TaskManagerProcessRow> target,
            List<TaskManagerProcessRow> filtered)
        {
            var keepIds = new HashSet<int>(filtered.Select(f => f.ProcessId));

            for (int i = target.Count - 1; i >= 0; i--)
            {
                if (!keepIds.Contains(target[i].ProcessId))
                {
                    target.RemoveAt(i);
                }
            }

            var existingIds = new HashSet<int>(target.Select(p => p.ProcessId));
            foreach (var row in filtered)
            {
                if (!existingIds.Contains(row.ProcessId))
                {
                    target.Add(row);
                }
            }
        }

        /// <summary>
        /// Rearranges target by pid until it matches desired, with minimal changes. Target A, X, B
        /// and desired A, B: B is removed from index 2, then inserted at 1 on the next pass, giving
        /// A, B, X, and the trailing X is trimmed at the end.
        /// </summary>
        private static void SyncProcessesCollectionOrdered(
            ObservableCollection<TaskManagerProcessRow> target,
            IList<TaskManagerProcessRow> desired)
        {
            var desiredIndex = 0;
            while (desiredIndex < desired.Count)
            {
                if (desiredIndex >= target.Count)
                {
                    target.Add(desired[desiredIndex]);
                    desiredIndex++;
                    continue;
                }

                var targetRow = target[desiredIndex];
                var wanted = desired[desiredIndex];
                if (targetRow.ProcessId == wanted.ProcessId)
                {
                    desiredIndex++;
                    continue;
                }

                var moveFrom = -1;
                for (var probe = desiredIndex + 1; probe < target.Count; probe++)
                {
                    if (target[probe].ProcessId == wanted.ProcessId)
                    {
                        moveFrom = probe;
                        break;
                    }
                }

                // A match found later in the list is only removed here. The loop does not advance,
                // so the next pass fails the probe and inserts the wanted row at the current
                // index.
                if (moveFrom >= 0)
                {
                    target.RemoveAt(moveFrom);
                }
                else
                {
                    target.Insert(desiredIndex, wanted);
                }
            }

            // Anything left beyond the desired length is not in desired and is removed from the
            // end.
            while (target.Count > desired.Count)
            {
                target.RemoveAt(target.Count - 1);
            }
        }

        private void ReplaceProcessesCollection(List<TaskManagerProcessRow> rows)
        {
            Processes.Clear();
            foreach (var row in rows)
            {
                Processes.Add(row);
            }
        }

        /// <summary>
        /// Each visible row raises its display notifications once after filtering, instead of one
        /// by one as each metric changes.
        /// </summary>
        private void FlushVisibleDisplays()
        {
            for (var index = 0; index < Processes.Count; index++)
            {
                Processes[index].FlushDisplayNotifications();
            }
        }

        private bool MatchesCurrentUser(TaskManagerProcessRow row)
        {
            // A blank user name counts as the current user's, so rows whose details were never
            // read are not hidden by this filter.
            if (string.IsNullOrWhiteSpace(row.UserName))
            {
                return true;
            }

            if (row.UserName.Equals(_currentUserShort, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(_currentUserDomain)
                && row.UserName.Equals(_currentUserDomain + "\\" + _currentUserShort, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return row.UserName.EndsWith("\\" + _currentUserShort, StringComparison.OrdinalIgnoreCase);
        }

        private bool CanToggleProcessTreeExpand(object? parameter)
        {
            // Toggling is allowed only where expanders are shown and only for rows that have tree
            // children.
            return ShowProcessTreeExpanders
                && parameter is TaskManagerProcessRow row
                && row.HasTreeChildren;
        }

        private void ToggleProcessTreeExpand(object? parameter)
        {
            if (parameter is not TaskManagerProcessRow row
                || !row.HasTreeChildren
                || _processTreeStructure == null)
            {
                return;
            }

            // Works on the visible collection directly instead of re-running ApplyFilter. A row
            // that is not currently in Processes is ignored.
            var rowIndex = Processes.IndexOf(row);
            if (rowIndex < 0)
            {
                return;
            }

            // Expanding inserts the row's visible descendants directly after it. Descendants that
            // are themselves collapsed keep their own children hidden.
            if (_collapsedProcessTreeNodes.Contains(row.ProcessId))
            {
                _collapsedProcessTreeNodes.Remove(row.ProcessId);
                row.SetTreePresentation(true, row.TreeDepth, true);
                var expandedChildren = new List<TaskManagerProcessRow>(32);
                ProcessTreeDisplayHelper.AppendVisibleDescendants(
                    _processTreeStructure,
                    row.ProcessId,
                    row.TreeDepth,
                    _collapsedProcessTreeNodes,
                    expandedChildren);
                for (var index = 0; index < expandedChildren.Count; index++)
                {
                    Processes.Insert(rowIndex + 1 + index, expandedChildren[index]);
                }
            }
            else
            {
                // Collapsing removes the rows that follow while they are deeper than this row.
                // With the row at index 5, depth 1, and rows at depths 2, 3 and 1 after it,
                // indexes 6 and 7 are removed and the loop stops at the depth-1 row.
                _collapsedProcessTreeNodes.Add(row.ProcessId);
                row.SetTreePresentation(true, row.TreeDepth, false);
                var ancestorDepth = row.TreeDepth;
                while (rowIndex + 1 < Processes.Count && Processes[rowIndex + 1].TreeDepth > ancestorDepth)
                {
                    Processes.RemoveAt(rowIndex + 1);
                }
            }

            // The filtered count follows the visible rows, so collapsing lowers it.
            FilteredCount = Processes.Count;
            NotifySummary();
        }

        /// <summary>
        /// Every process action first checks the licence capability and returns silently when it is
        /// not granted. Ending a process also asks for confirmation, and a successful kill triggers
        /// a resorting refresh.
        /// </summary>
        private void EndTask()
        {
            if (SelectedProcess == null) return;
            if (!EnsureProcessControl()) return;
            if (!Confirm(Loc.Format("TaskManager.Confirm.EndTask", SelectedProcess.Name, SelectedProcess.ProcessId))) return;

            try
            {
                using var process = Process.GetProcessById(SelectedProcess.ProcessId);
                process.Kill();
                StatusText = Loc.Get("TaskManager.Status.EndTaskDone");
                Refresh(resort: true);
            }
            catch (Exception ex)
            {
                ShowError(Loc.Format("TaskManager.Error.Action", ex.Message));
            }
        }

        private void EndProcessTree()
        {
            if (SelectedProcess == null) return;
            if (!EnsureProcessControl()) return;
            if (!Confirm(Loc.Format("TaskManager.Confirm.EndTree", SelectedProcess.Name, SelectedProcess.ProcessId))) return;

            // A fresh parent map is read at action time rather than taken from the cached rows.
            var parentMap = _service.GetParentMap();
            if (!ProcessTreeHelper.TryEndProcessTree(SelectedProcess.ProcessId, parentMap, out var error))
            {
                ShowError(Loc.Format("TaskManager.Error.Action", error ?? Loc.Get("TaskManager.Error.Unknown")));
                return;
            }

            StatusText = Loc.Get("TaskManager.Status.EndTreeDone");
            Refresh(resort: true);
        }

        /// <summary>
        /// Suspending marks the pid in the service and on the row right away, and re-announces the
        /// four suspend and resume flags. No refresh follows, so the row's state changes without
        /// waiting for a snapshot.
        /// </summary>
        private void SuspendSelected()
        {
            if (SelectedProcess == null) return;
            if (!EnsureProcessControl()) return;
            try
            {
                using var process = Process.GetProcessById(SelectedProcess.ProcessId);
                if (!ProcessSuspendHelper.TrySuspend(process))
                {
                    ShowError(Loc.Get("TaskManager.Error.Suspend"));
                    return;
                }
                _service.MarkSuspended(SelectedProcess.ProcessId);
                SelectedProcess.IsSuspended = true;
                OnPropertyChanged(nameof(CanSuspend));
                OnPropertyChanged(nameof(CanResume));
                OnPropertyChanged(nameof(CanSuspendTree));
                OnPropertyChanged(nameof(CanResumeTree));
                RaiseActionCommandsCanExecuteChanged();
                StatusText = Loc.Get("TaskManager.Status.SuspendDone");
            }
            catch (Exception ex)
            {
                ShowError(Loc.Format("TaskManager.Error.Action", ex.Message));
            }
        }

        private void ResumeSelected()
        {
            if (SelectedProcess == null) return;
            if (!EnsureProcessControl()) return;
            try
            {
                using var process = Process.GetProcessById(SelectedProcess.ProcessId);
                if (!ProcessSuspendHelper.TryResume(process))
                {
                    ShowError(Loc.Get("TaskManager.Error.Resume"));
                    return;
                }
                _service.MarkResumed(SelectedProcess.ProcessId);
                SelectedProcess.IsSuspended = false;
                OnPropertyChanged(nameof(CanSuspend));
                OnPropertyChanged(nameof(CanResume));
                OnPropertyChanged(nameof(CanSuspendTree));
                OnPropertyChanged(nameof(CanResumeTree));
                RaiseActionCommandsCanExecuteChanged();
                StatusText = Loc.Get("TaskManager.Status.Resumed");
            }
            catch (Exception ex)
            {
                ShowError(Loc.Format("TaskManager.Error.Action", ex.Message));
            }
        }

        private void SuspendTree()
        {
            if (SelectedProcess == null) return;
            if (!EnsureProcessControl()) return;
            var parentMap = _service.GetParentMap();
            if (!ProcessTreeHelper.TrySuspendProcessTree(SelectedProcess.ProcessId, parentMap, out var error))
            {
                ShowError(Loc.Format("TaskManager.Error.Action", error ?? Loc.Get("TaskManager.Error.Suspend")));
                return;
            }

            // Only the selected row's flag is set here. The flags of descendant rows come from the
            // resorting refresh that follows.
            _service.MarkSuspendedTree(SelectedProcess.ProcessId, parentMap);
            SelectedProcess.IsSuspended = true;
            OnPropertyChanged(nameof(CanSuspend));
            OnPropertyChanged(nameof(CanResume));
            OnPropertyChanged(nameof(CanSuspendTree));
            OnPropertyChanged(nameof(CanResumeTree));
            RaiseActionCommandsCanExecuteChanged();
            StatusText = Loc.Get("TaskManager.Status.SuspendTreeDone");
            Refresh(resort: true);
        }

        private void ResumeTree()
        {
            if (SelectedProcess == null) return;
            if (!EnsureProcessControl()) return;
            var parentMap = _service.GetParentMap();
            if (!ProcessTreeHelper.TryResumeProcessTree(SelectedProcess.ProcessId, parentMap, out var error))
            {
                ShowError(Loc.Format("TaskManager.Error.Action", error ?? Loc.Get("TaskManager.Error.Resume")));
                return;
            }

            _service.MarkResumedTree(SelectedProcess.ProcessId, parentMap);
            SelectedProcess.IsSuspended = false;
            OnPropertyChanged(nameof(CanSuspend));
            OnPropertyChanged(nameof(CanResume));
            OnPropertyChanged(nameof(CanSuspendTree));
            OnPropertyChanged(nameof(CanResumeTree));
            RaiseActionCommandsCanExecuteChanged();
            StatusText = Loc.Get("TaskManager.Status.ResumeTreeDone");
            Refresh(resort: true);
        }

        private void SetPriority(object? parameter)
        {
            if (SelectedProcess == null) return;
            if (!EnsureProcessControl()) return;

            // The parameter can be the enum itself or a PriorityOption. Anything else reapplies
            // the current class, or Normal when the row has none.
            ProcessPriorityClass priority;
            if (parameter is ProcessPriorityClass directPriority)
            {
                priority = directPriority;
            }
            else if (parameter is PriorityOption option)
            {
                priority = option.Value;
            }
            else
            {
                priority = SelectedPriority ?? ProcessPriorityClass.Normal;
            }
            // Demo mode changes only the row and the selector, never a real process.
            if (_screenshotDemoMode)
            {
                SelectedProcess.PriorityClass = priority;
                NotifySelectedPriorityChanged();
                return;
            }

            try
            {
                using (var process = Process.GetProcessById(SelectedProcess.ProcessId))
                {
                    process.PriorityClass = priority;
                }
                // The row is updated only after the process accepted the new class. If the call
                // throws, the row and the selector keep the old value.
                SelectedProcess.PriorityClass = priority;
                NotifySelectedPriorityChanged();
                StatusText = Loc.Format("TaskManager.Status.PrioritySet",
                    Loc.Get("TaskManager.Priority." + priority.ToString()));
            }
            catch (Exception ex)
            {
                ShowError(Loc.Format("TaskManager.Error.Action", ex.Message));
            }
        }

        private void CopyPath()
        {
            if (!HasExecutablePath) return;
            // The command predicates already require a path, a selection or a command line. Each
            // method checks again, so a direct call without one does nothing.
            CopyText(SelectedProcess!.ExecutablePath!, Loc.Get("TaskManager.Status.PathCopied"));
        }

        private void CopyPid()
        {
            if (!HasSelection) return;
            CopyText(SelectedProcess!.ProcessId.ToString(), Loc.Get("TaskManager.Status.PidCopied"));
        }

        private void CopyCommandLine()
        {
            if (!HasCommandLine) return;
            CopyText(SelectedProcess!.CommandLine!, Loc.Get("TaskManager.Status.CommandLineCopied"));
        }

        private void CopyText(string text, string statusMessage)
        {
            try
            {
                // Clipboard failures are reported in the error dialog, and the status text keeps
                // its old value.
                Clipboard.SetText(text);
                StatusText = statusMessage;
            }
            catch (Exception ex)
            {
                ShowError(Loc.Format("TaskManager.Error.Action", ex.Message));
            }
        }

        /// <summary>
        /// The new instance is started before the old one is ended. If starting throws, the old
        /// process stays alive and only the error dialog appears.
        /// </summary>
        private void RestartProcess()
        {
            if (!HasExecutablePath) return;
            if (!EnsureProcessControl()) return;
            if (!Confirm(Loc.Format("TaskManager.Confirm.Restart", SelectedProcess!.Name, SelectedProcess.ProcessId))) return;

            try
            {
                var path = SelectedProcess!.ExecutablePath!;
                if (!File.Exists(path))
                {
                    ShowError(Loc.Get("TaskManager.Error.PathMissing"));
                    return;
                }

                // Arguments are taken from the row's command line with the executable path
                // removed, and the new process starts in the executable's own directory.
                var arguments = ProcessWindowHelper.ExtractArguments(SelectedProcess.CommandLine, path);
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = arguments,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(path) ?? string.Empty
                });

                var oldPid = SelectedProcess.ProcessId;
                // A failure to end the old process is ignored. The restart still reports success
                // because the new instance is already running.
                try
                {
                    using var old = Process.GetProcessById(oldPid);
                    old.Kill();
                }
                catch
                {
                }

                StatusText = Loc.Get("TaskManager.Status.Restarted");
                Refresh(resort: true);
            }
            catch (Exception ex)
            {
                ShowError(Loc.Format("TaskManager.Error.Restart", ex.Message));
            }
        }

        private void SwitchToProcess()
        {
            if (!CanSwitchTo) return;
            try
            {
                // When switching fails, the row's HasMainWindow flag is cleared, which disables
                // the command until the flag is set again.
                if (!ProcessWindowHelper.TrySwitchToProcess(SelectedProcess!.ProcessId))
                {
                    SelectedProcess.HasMainWindow = false;
                    OnPropertyChanged(nameof(CanSwitchTo));
                    RaiseActionCommandsCanExecuteChanged();
                    ShowError(Loc.Get("TaskManager.Error.NoWindow"));
                    return;
                }

                StatusText = Loc.Get("TaskManager.Status.SwitchToDone");
            }
            catch (Exception ex)
            {
                ShowError(Loc.Format("TaskManager.Error.Action", ex.Message));
            }
        }

        private void ShowProperties()
        {
            if (!HasExecutablePath) return;
            try
            {
                // A false return and a thrown exception produce different error texts.
                if (!ProcessWindowHelper.TryShowFileProperties(SelectedProcess!.ExecutablePath!))
                {
                    ShowError(Loc.Get("TaskManager.Error.Properties"));
                }
            }
            catch (Exception ex)
            {
                ShowError(Loc.Format("TaskManager.Error.Action", ex.Message));
            }
        }

        private void OpenLocation()
        {
            if (!HasExecutablePath) return;
            try
            {
                var path = SelectedProcess!.ExecutablePath!;
                if (!File.Exists(path))
                {
                    ShowError(Loc.Get("TaskManager.Error.PathMissing"));
                    return;
                }

                // Explorer opens with the file selected. The path is quoted so that spaces
                // survive.
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            catch (Exception ex)
            {
                ShowError(Loc.Format("TaskManager.Error.Action", ex.Message));
            }
        }

        private void ExportCsv()
        {
            // The default file name carries a local timestamp in yyyyMMdd-HHmmss form. Cancelling
            // the dialog exports nothing.
            var dialog = new SaveFileDialog
            {
                Filter = Loc.Get("TaskManager.Export.Filter"),
                FileName = "processes-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv"
            };
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            try
            {
                // Exports Processes, meaning only the rows that are currently visible and in their
                // current order. Filtered rows and rows collapsed in the tree are left out.
                CsvExportHelper.ExportProcesses(dialog.FileName, Processes);
                StatusText = Loc.Get("TaskManager.Export.Done");
            }
            catch (Exception ex)
            {
                ShowError(Loc.Format("TaskManager.Error.Action", ex.Message));
            }
        }

        private void ApplyRefreshTimer()
        {
            // Stopping first makes an interval change restart the countdown. The timer runs again
            // only while AutoRefresh is on, so turning it off leaves the timer stopped.
            _refreshTimer.Stop();
            _refreshTimer.Interval = TimeSpan.FromSeconds(RefreshIntervalSeconds);
            if (AutoRefresh)
            {
                _refreshTimer.Start();
            }
        }

        private void NotifySummary()
        {
            // Chart values are re-announced with the summary because the summary changes whenever
            // a snapshot lands.
            OnPropertyChanged(nameof(SummaryCpu));
            OnPropertyChanged(nameof(SummaryMemory));
            OnPropertyChanged(nameof(SummaryProcesses));
            OnPropertyChanged(nameof(CpuChartValue));
            OnPropertyChanged(nameof(MemoryChartValue));
            OnPropertyChanged(nameof(DiskChartValue));
            OnPropertyChanged(nameof(GpuChartValue));
            OnPropertyChanged(nameof(NetworkChartValue));
        }

        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            // Every localized property is re-announced because none of them is cached.
            WindowTitle = Loc.Get("TaskManager.Title");
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(SummaryCpu));
            OnPropertyChanged(nameof(SummaryMemory));
            OnPropertyChanged(nameof(SummaryProcesses));
            OnPropertyChanged(nameof(DetailSummary));
            OnPropertyChanged(nameof(CpuChartLabel));
            OnPropertyChanged(nameof(MemoryChartLabel));
            OnPropertyChanged(nameof(DiskChartLabel));
            OnPropertyChanged(nameof(GpuChartLabel));
            OnPropertyChanged(nameof(NetworkChartLabel));
            OnPropertyChanged(nameof(CpuChartValue));
            OnPropertyChanged(nameof(MemoryChartValue));
            OnPropertyChanged(nameof(DiskChartValue));
            OnPropertyChanged(nameof(GpuChartValue));
            OnPropertyChanged(nameof(NetworkChartValue));
            OnPropertyChanged(nameof(MainTabProcessesLabel));
            OnPropertyChanged(nameof(MainTabStartupLabel));
            OnPropertyChanged(nameof(MainTabServicesLabel));
            OnPropertyChanged(nameof(MainTabNetworkLabel));

            // Option labels are fixed when each PriorityOption is created, so the list is rebuilt
            // to pick up the new language. A priority selector bound to it sees the list cleared
            // and refilled.
            PriorityOptions.Clear();
            foreach (var option in CreatePriorityOptions())
            {
                PriorityOptions.Add(option);
            }
        }

        private void SelectMainTab(object? parameter)
        {
            // Accepts an int or a numeric string. Other parameters are ignored, and out-of-range
            // numbers fall back to 0 through SelectedMainTabIndex.
            if (parameter == null)
            {
                return;
            }

            if (parameter is int index)
            {
                SelectedMainTabIndex = index;
                return;
            }

            if (parameter is string name && int.TryParse(name, out var parsed))
            {
                SelectedMainTabIndex = parsed;
            }
        }

        private void NotifyMainTabPresentationChanged()
        {
            OnPropertyChanged(nameof(IsProcessesTab));
            OnPropertyChanged(nameof(IsStartupTab));
            OnPropertyChanged(nameof(IsServicesTab));
            OnPropertyChanged(nameof(IsNetworkTab));
            OnPropertyChanged(nameof(ShowMiniCharts));
            OnPropertyChanged(nameof(ShowProcessDetailPane));
            OnPropertyChanged(nameof(AllowColumnSorting));
            OnPropertyChanged(nameof(ShowProcessTreeExpanders));
            // Tree mode depends on the active tab, so the list is re-filtered with the current
            // selection kept and without a CPU resort.
            ApplyFilter(SelectedProcess?.ProcessId, resort: false);
        }

        private void HandleMainTabActivated()
        {
            // On first activation the startup and network tabs receive InitializeAsync, which is
            // not awaited. Later activations call OnActivated. The services tab asks for a refresh
            // on every activation, and the processes tab needs nothing extra.
            switch (SelectedMainTab)
            {
                case TaskManagerMainTab.Startup:
                    if (!_startupTabInitialized)
                    {
                        _startupTabInitialized = true;
                        StartupApps.InitializeAsync();
                    }
                    else
                    {
                        StartupApps.OnActivated();
                    }
                    break;
                case TaskManagerMainTab.Services:
                    ServiceManager.RefreshIfNeeded();
                    break;
                case TaskManagerMainTab.Network:
                    if (!_networkTabInitialized)
                    {
                        _networkTabInitialized = true;
                        NetworkConnections.InitializeAsync();
                    }
                    else
                    {
                        NetworkConnections.OnActivated();
                    }
                    break;
            }
        }

        private static IEnumerable<PriorityOption> CreatePriorityOptions()
        {
            // One option is built per priority class, with a localized label whose key is
            // "TaskManager.Priority." followed by the enum name.
            foreach (var priority in OrderedPriorityClasses())
            {
                yield return new PriorityOption(priority, Loc.Get("TaskManager.Priority." + priority.ToString()));
            }
        }

        private static IEnumerable<ProcessPriorityClass> OrderedPriorityClasses()
        {
            // Fixed display order, from lowest to highest priority.
            yield return ProcessPriorityClass.Idle;
            yield return ProcessPriorityClass.BelowNormal;
            yield return ProcessPriorityClass.Normal;
            yield return ProcessPriorityClass.AboveNormal;
            yield return ProcessPriorityClass.High;
            yield return ProcessPriorityClass.RealTime;
        }

        private void RefreshSelectedProcessPriority(TaskManagerProcessRow row)
        {
            if (row == null)
            {
                NotifySelectedPriorityChanged();
                return;
            }

            if (!_screenshotDemoMode)
            {
                // Reads the live priority class. If the process has exited or cannot be opened,
                // the failure is ignored and the class from the last snapshot stays.
                try
                {
                    using var process = Process.GetProcessById(row.ProcessId);
                    if (row.PriorityClass != process.PriorityClass)
                    {
                        row.PriorityClass = process.PriorityClass;
                    }
                }
                catch
                {
                }
            }

            NotifySelectedPriorityChanged();
        }

        private void NotifySelectedPriorityChanged()
        {
            // Both priority properties are re-announced under the suppression counter, so
            // IsUpdatingSelectedProcessPriorityDisplay is true while the selector updates.
            _suppressPrioritySelectionHandler++;
            try
            {
                OnPropertyChanged(nameof(SelectedPriority));
                OnPropertyChanged(nameof(SelectedPriorityOption));
            }
            finally
            {
                _suppressPrioritySelectionHandler--;
            }
        }

        private static bool EnsureProcessControl()
        {
            // A process action proceeds only when this capability is granted. Callers return
            // silently when it is not.
            return LicenseCapabilities.CanControlProcesses;
        }

        private static bool Confirm(string message)
        {
            // Shown without an owner window, with the localized task manager title as its caption.
            return ThemedDialogHelper.ShowYesNo(null, Loc.Get("TaskManager.Title"), message);
        }

        private static void ShowError(string message)
        {
            // While ScreenshotMode.IsActive is set, errors are dropped without any dialog.
            if (ScreenshotMode.IsActive)
            {
                return;
            }

            ThemedDialogHelper.ShowOk(null, Loc.Get("TaskManager.Title"), message, ThemedDialogMode.Ok);
        }

        /// <summary>
        /// Every command with a selection-dependent predicate is listed here. The casts hold
        /// because the constructor creates each of them as a RelayCommand.
        /// </summary>
        private void RaiseActionCommandsCanExecuteChanged()
        {
            ((RelayCommand)EndTaskCommand).RaiseCanExecuteChanged();
            ((RelayCommand)EndProcessTreeCommand).RaiseCanExecuteChanged();
            ((RelayCommand)SuspendCommand).RaiseCanExecuteChanged();
            ((RelayCommand)ResumeCommand).RaiseCanExecuteChanged();
            ((RelayCommand)SuspendTreeCommand).RaiseCanExecuteChanged();
            ((RelayCommand)ResumeTreeCommand).RaiseCanExecuteChanged();
            ((RelayCommand)SetPriorityCommand).RaiseCanExecuteChanged();
            ((RelayCommand)CopyPathCommand).RaiseCanExecuteChanged();
            ((RelayCommand)CopyPidCommand).RaiseCanExecuteChanged();
            ((RelayCommand)CopyCommandLineCommand).RaiseCanExecuteChanged();
            ((RelayCommand)OpenLocationCommand).RaiseCanExecuteChanged();
            ((RelayCommand)RestartProcessCommand).RaiseCanExecuteChanged();
            ((RelayCommand)SwitchToCommand).RaiseCanExecuteChanged();
            ((RelayCommand)PropertiesCommand).RaiseCanExecuteChanged();
            ((RelayCommand)ToggleProcessTreeExpandCommand).RaiseCanExecuteChanged();
        }

        internal void UseScreenshotDemoData()
        {
            // The demo flag is set before the selection changes, so the selection setter skips
            // enrichment, live priority reads and module loading. Both timers are stopped so no
            // real refresh overwrites the demo rows.
            _screenshotDemoMode = true;
            _refreshTimer.Stop();
            _chartTimer.Stop();
            _allProcesses.Clear();
            _processRowsById.Clear();
            Processes.Clear();

            var rows = new[]
            {
                DemoProcess(4820, "SensorPulse.exe", 4.2, 186, 142, ProcessPriorityClass.Normal, false, @"C:\Program Files\SensorPulse\SensorPulse.exe", "\"C:\\Program Files\\SensorPulse\\SensorPulse.exe\""),
                DemoProcess(3184, "chrome.exe", 12.8, 842, 610, ProcessPriorityClass.Normal, false, @"C:\Program Files\Google\Chrome\Application\chrome.exe", "\"C:\\Program Files\\Google\\Chrome\\Application\\chrome.exe\" --type=renderer"),
                DemoProcess(4412, "Code.exe", 6.5, 524, 388, ProcessPriorityClass.Normal, false, @"C:\Users\Demo\AppData\Local\Programs\Microsoft VS Code\Code.exe", "\"C:\\Users\\Demo\\AppData\\Local\\Programs\\Microsoft VS Code\\Code.exe\" --window-id=1"),
                DemoProcess(2096, "Discord.exe", 3.1, 312, 248, ProcessPriorityClass.BelowNormal, false, @"C:\Users\Demo\AppData\Local\Discord\app-1.0\Discord.exe", "\"C:\\Users\\Demo\\AppData\\Local\\Discord\\app-1.0\\Discord.exe\""),
                DemoProcess(1540, "explorer.exe", 1.4, 198, 156, ProcessPriorityClass.Normal, false, @"C:\Windows\explorer.exe", @"C:\Windows\explorer.exe"),
                DemoProcess(892, "steam.exe", 0.8, 96, 72, ProcessPriorityClass.Normal, false, @"C:\Program Files (x86)\Steam\steam.exe", "\"C:\\Program Files (x86)\\Steam\\steam.exe\" -silent"),
                DemoProcess(1208, "MsMpEng.exe", 2.2, 268, 210, ProcessPriorityClass.Normal, false, @"C:\ProgramData\Microsoft\Windows Defender\Platform\4.18\MsMpEng.exe"),
                DemoProcess(3672, "nvcontainer.exe", 1.9, 144, 118, ProcessPriorityClass.Normal, false, @"C:\Program Files\NVIDIA Corporation\NvContainer\nvcontainer.exe", "\"C:\\Program Files\\NVIDIA Corporation\\NvContainer\\nvcontainer.exe\" -f \"C:\\ProgramData\\NVIDIA Corporation\\NVIDIA App\\NvContainer\\NvContainerRecovery.bat\"")
            };

            // Rows are added to the visible list, the full list and the cache directly, without
            // ApplyFilter, so any active filter or tree mode is not applied to them.
            foreach (var row in rows)
            {
                Processes.Add(row);
                _allProcesses.Add(row);
                _processRowsById[row.ProcessId] = row;
            }

            SelectedProcess = rows.First(r => r.Name == "Code.exe");
            // Backing fields are set directly and their notifications are raised afterwards. The
            // chart totals mirror them so later chart padding stays consistent with the demo
            // values.
            _processCount = rows.Length;
            _filteredCount = rows.Length;
            _totalCpuPercent = 24.6;
            _totalWorkingSetMb = 2568;
            _totalPhysicalMemoryMb = 32768;
            _lastCpuPercent = _totalCpuPercent;
            _lastWorkingSetMb = _totalWorkingSetMb;
            _lastPhysicalMemoryMb = _totalPhysicalMemoryMb;

            OnPropertyChanged(nameof(TotalCpuPercent));
            OnPropertyChanged(nameof(TotalWorkingSetMb));
            OnPropertyChanged(nameof(TotalPhysicalMemoryMb));
            OnPropertyChanged(nameof(ProcessCount));
            OnPropertyChanged(nameof(FilteredCount));

            // Each chart is seeded with values inside its own range. The network range is not a
            // percentage.
            SeedHistory(CpuHistory, 18, 42);
            SeedHistory(MemoryHistory, 38, 52);
            SeedHistory(DiskHistory, 2, 14);
            SeedHistory(GpuHistory, 8, 28);
            SeedHistory(NetworkHistory, 0.2, 4.5);

            StatusText = Loc.Format("TaskManager.Summary.Processes", _filteredCount, _processCount);
            LoadingOverlay.Complete();
        }

        private static TaskManagerProcessRow DemoProcess(int processId, string name, double cpu, double workingSetMb,
            double privateMb, ProcessPriorityClass priority, bool suspended, string path, string? commandLine = null)
        {
            // Every demo row shares the same parent pid and the same thread and handle counts.
            // VirtualMb is 1.8 times the working set, so 186 MB gives 334.8 MB.
            return new TaskManagerProcessRow
            {
                ProcessId = processId,
                ParentProcessId = 1024,
                Name = name,
                CpuPercent = cpu,
                WorkingSetMb = workingSetMb,
                PrivateMb = privateMb,
                VirtualMb = workingSetMb * 1.8,
                ThreadCount = 24,
                HandleCount = 420,
                PriorityClass = priority,
                IsResponding = true,
                IsSuspended = suspended,
                HasMainWindow = true,
                SessionId = 1,
                StartTime = DateTime.Now.AddHours(-3),
                ExecutablePath = path,
                CommandLine = commandLine,
                UserName = "DEMO-PC\\DemoUser",
                Company = "Demo Publisher",
                Description = name,
                ProductVersion = "1.0.0",
                TotalProcessorTime = TimeSpan.FromMinutes(14)
            };
        }

        private static void SeedHistory(PerformanceHistoryBuffer buffer, double min, double max)
        {
            // The fixed seed makes the 48 samples identical on every run. With a range of 18 to
            // 42, a draw of 0.5 gives 30.
            buffer.Clear();
            var random = new Random(42);
            for (int i = 0; i < 48; i++)
            {
                var sample = min + random.NextDouble() * (max - min);
                buffer.Add(sample);
            }
        }

        public void Dispose()
        {
            // Unsubscribing from the static language event first releases the reference it holds
            // to this instance. After that the timers are stopped, the row collections are
            // cleared, and the service and sampler are disposed.
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            _refreshTimer.Stop();
            _chartTimer.Stop();
            Processes.Clear();
            _allProcesses.Clear();
            _processRowsById.Clear();
            CpuHistory.Clear();
            GpuHistory.Clear();
            NetworkHistory.Clear();
            _service.Dispose();
            _performanceSampler.Dispose();
        }
    }
}

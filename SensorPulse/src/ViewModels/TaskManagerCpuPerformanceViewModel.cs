/*
 * Drives the CPU page. Processor identity comes from CpuInfoService, core counts from both that
 * service and the sampler, and per-core and total utilisation from
 * TaskManagerCpuPerformanceSampler on a one-second dispatcher timer. InitializeAsync must run
 * first: it warms the sampler, builds one TaskManagerCpuCoreViewModel per logical processor and
 * starts the timer, after which OnActivated and OnDeactivated start and stop sampling.
 * _coreScratch is the buffer the sampler fills and SampleLiveMetrics copies into each core. The em
 * dash string marks a value as unknown in every field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;


namespace SensorPulse.ViewModels;

public sealed class TaskManagerCpuPerformanceViewModel : ObservableObject, ITaskManagerPerformancePageViewModel
{
    private readonly Func<TaskManagerCpuSensorMetrics> _sensorProvider;
    private readonly TaskManagerCpuPerformanceSampler _sampler = new();
    private readonly DispatcherTimer _sampleTimer;
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    /// <summary>
    /// Filled by the sampler on each successful sample, one slot per logical processor; it only
    /// grows, in EnsureCoreCharts, and is never shrunk.
    /// </summary>
    private double[] _coreScratch;
    private int _processCount;
    private int _threadCount;
    private int _handleCount;

    private double _totalCpuPercent;
    private string _cpuName = "—";
    private string _baseSpeed = "—";
    private string _socketCount = "—";
    private string _physicalCores = "—";
    /// <summary>
    /// Null until a count is first applied; until then LogicalProcessorsDisplay falls back to the
    /// number of core charts.
    /// </summary>
    private string? _logicalProcessorsDisplay;
    private string _virtualization = "—";
    private string _cpuTemperature = "—";
    private string _cpuFrequency = "—";
    private string _uptimeDisplay;
    private string _speedDisplay = "—";

    public TaskManagerCpuPerformanceViewModel(
        Func<TaskManagerCpuSensorMetrics> sensorProvider,
        int processCount,
        int threadCount,
        int handleCount)
    {
        // A null provider is replaced by one that returns Empty, so SampleLiveMetrics can call it
        // without a null check and shows em dashes for the sensors.
        _sensorProvider = sensorProvider ?? (static () => TaskManagerCpuSensorMetrics.Empty);
        _processCount = processCount;
        _threadCount = threadCount;
        _handleCount = handleCount;

        // Environment.ProcessorCount is the first guess at the core count; InitializeAsync resizes
        // the buffer if the sampler reports more.
        int maxLogicalProcessors = Math.Max(1, Environment.ProcessorCount);
        _coreScratch = new double[maxLogicalProcessors];
        TotalHistory = new PerformanceHistoryBuffer(autoScaleToMax100: true);
        Cores = new ObservableCollection<TaskManagerCpuCoreViewModel>();

        _sampleTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // DispatcherTimer raises Tick on the dispatcher thread, so SampleLiveMetrics can set bound
        // properties directly.
        _sampleTimer.Tick += (_, _) => SampleLiveMetrics();

        WindowTitle = global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.Cpu.Title");
        NavTitle = global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.Nav.Cpu");
        // Computed here so the uptime field has a value before the first tick.
        _uptimeDisplay = FormatUptime(GetSystemUptime());
    }

    public ObservableCollection<TaskManagerCpuCoreViewModel> Cores { get; }

    public PerformanceHistoryBuffer TotalHistory { get; }

    public LoadingOverlayController LoadingOverlay { get; } = new();

    public int LogicalProcessorCount => Cores.Count;

    /// <summary>
    /// More than 16 logical processors get an 8-column grid, otherwise 4; for example, 32
    /// processors fill 8 columns by 4 rows and 12 fill 4 by 3.
    /// </summary>
    public int CoreGridColumns => LogicalProcessorCount > 16 ? 8 : 4;

    public string WindowTitle { get; private set; }

    public string NavTitle { get; }

    public string NavIconGlyph => "\uE950";

    public string CpuName
    {
        get => _cpuName;
        private set => SetProperty(ref _cpuName, value);
    }

    public string TotalCpuDisplay =>
        _totalCpuPercent.ToString("0.#") + " %";

    public string SpeedDisplay
    {
        get => _speedDisplay;
        private set => SetProperty(ref _speedDisplay, value);
    }

    public string UtilizationLabel => global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.Utilization");

    public string SpeedLabel => global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.Speed");

    public string ProcessesLabel => global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.Processes");

    public string ThreadsLabel => global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.Threads");

    public string HandlesLabel => global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.Handles");

    public string UpTimeLabel => global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.UpTime");

    public string BaseSpeedLabel => global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.BaseSpeed");

    public string SocketsLabel => global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.Sockets");

    public string PhysicalCoresLabel => global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.PhysicalCores");

    public string LogicalProcessorsLabel => global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.LogicalProcessors");

    public string VirtualizationLabel => global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.Virtualization");

    public string SensorsSectionTitle => global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.Sensors");

    public string CpuTemperatureLabel => global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.CpuTemperature");

    public string CpuFrequencyLabel => global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.CpuFrequency");

    /// <summary>
    /// Computed from fields with no setter, so UpdateProcessStats and the demo seeding raise the
    /// change notifications themselves.
    /// </summary>
    public string ProcessesDisplay =>
        _processCount.ToString(CultureInfo.CurrentCulture);

    public string ThreadsDisplay =>
        _threadCount.ToString(CultureInfo.CurrentCulture);

    public string HandlesDisplay =>
        _handleCount.ToString(CultureInfo.CurrentCulture);

    public string UpTimeDisplay
    {
        get => _uptimeDisplay;
        private set => SetProperty(ref _uptimeDisplay, value);
    }

    public string BaseSpeed
    {
        get => _baseSpeed;
        private set => SetProperty(ref _baseSpeed, value);
    }

    public string SocketCount
    {
        get => _socketCount;
        private set => SetProperty(ref _socketCount, value);
    }

    public string PhysicalCores
    {
        get => _physicalCores;
        private set => SetProperty(ref _physicalCores, value);
    }

    public string LogicalProcessorsDisplay =>
        _logicalProcessorsDisplay ?? LogicalProcessorCount.ToString(CultureInfo.CurrentCulture);

    public string Virtualization
    {
        get => _virtualization;
        private set => SetProperty(ref _virtualization, value);
    }

    public string CpuTemperature
    {
        get => _cpuTemperature;
        private set => SetProperty(ref _cpuTemperature, value);
    }

    public string CpuFrequency
    {
        get => _cpuFrequency;
        private set => SetProperty(ref _cpuFrequency, value);
    }

    public void UpdateProcessStats(int processCount, int threadCount, int handleCount)
    {
        _processCount = processCount;
        _threadCount = threadCount;
        _handleCount = handleCount;
        OnPropertyChanged(nameof(ProcessesDisplay));
        OnPropertyChanged(nameof(ThreadsDisplay));
        OnPropertyChanged(nameof(HandlesDisplay));
    }

    /// <summary>
    /// The order matters: fast identity and core counts fill the page before the slow warm-up,
    /// which runs on the thread pool so the UI stays responsive. Core charts are sized only after
    /// warm-up, because that is when the sampler knows its processor count. The immediate
    /// SampleLiveMetrics call fills the page without waiting a second for the first tick. The
    /// overlay is completed in finally even when a step throws, and the full identity refresh is
    /// left running without being awaited.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            LoadingOverlay.Begin("TaskManager.Performance.Cpu.LoadingTitle", "TaskManager.Performance.Cpu.LoadingStep");
            LoadingOverlay.Report(25, "TaskManager.Performance.Cpu.LoadingStep");

            // Run before the warm-up so the fields show something at once; it runs again after the
            // core charts exist.
            ApplyProcessorCoreCounts();
            ApplyCachedOrFastIdentity();

            await Task.Run(() => _sampler.WarmUp()).ConfigureAwait(true);

            // A sampler count of zero means it found none, so the runtime's count is used instead.
            int logicalCount = _sampler.LogicalProcessorCount > 0
                ? _sampler.LogicalProcessorCount
                : Environment.ProcessorCount;
            EnsureCoreCharts(logicalCount);
            // Applied again now that the sampler and Cores can raise the logical count above what
            // CpuInfoService reported.
            ApplyProcessorCoreCounts();

            BootstrapCharts();
            SampleLiveMetrics();
            _sampleTimer.Start();

            LoadingOverlay.Report(100, "Window.Loading.Step.Ready");
            _ = RefreshCpuIdentityAsync();
        }
        finally
        {
            LoadingOverlay.Complete();
        }
    }

    /// <summary>
    /// Cores stays empty until InitializeAsync builds the charts, so activation before loading does
    /// not start sampling with no charts to fill.
    /// </summary>
    public void OnActivated()
    {
        if (Cores.Count > 0)
        {
            _sampleTimer.Start();
        }
    }

    public void OnDeactivated()
    {
        _sampleTimer.Stop();
    }

    /// <summary>
    /// A count below one is raised to one. The scratch buffer is grown but never shrunk, and if the
    /// count differs from the existing charts, all of them are rebuilt, which discards their
    /// histories. Labels are numbered from 1: index 0 is formatted with 1.
    /// </summary>
    private void EnsureCoreCharts(int logicalCount)
    {
        logicalCount = Math.Max(1, logicalCount);
        if (_coreScratch.Length < logicalCount)
        {
            _coreScratch = new double[logicalCount];
        }

        if (Cores.Count == logicalCount)
        {
            return;
        }

        Cores.Clear();
        for (int i = 0; i < logicalCount; i++)
        {
            Cores.Add(new TaskManagerCpuCoreViewModel(i)
            {
                ChartLabel = global::SensorPulse.Helpers.Loc.Format("TaskManager.Performance.Cpu.CoreLabel", i + 1)
            });
        }

        OnPropertyChanged(nameof(LogicalProcessorCount));
        OnPropertyChanged(nameof(CoreGridColumns));
        OnPropertyChanged(nameof(LogicalProcessorsDisplay));
    }

    /// <summary>
    /// The logical count is the larger of the service value and the sampler's count, or the chart
    /// count if the sampler has none. For example, a service value of 16 with a sampler count of 32
    /// shows 32. The boolean result of TryGetProcessorCoreCounts is ignored, and the out values are
    /// used as they are.
    /// </summary>
    private void ApplyProcessorCoreCounts()
    {
        CpuInfoService.TryGetProcessorCoreCounts(out int physicalCores, out int logicalProcessors);
        int samplerLogical = _sampler.LogicalProcessorCount;
        if (samplerLogical > 0)
        {
            logicalProcessors = Math.Max(logicalProcessors, samplerLogical);
        }
        else if (LogicalProcessorCount > 0)
        {
            logicalProcessors = Math.Max(logicalProcessors, LogicalProcessorCount);
        }

        PhysicalCores = physicalCores.ToString(CultureInfo.CurrentCulture);
        SetLogicalProcessorsDisplay(logicalProcessors.ToString(CultureInfo.CurrentCulture));
    }

    private void ApplyCachedOrFastIdentity()
    {
        // Cached panels are preferred; otherwise a query with the fast-identity option runs on the
        // UI thread. Only the first panel is used.
        var cached = CpuInfoService.TryGetCachedPanels()?.FirstOrDefault()
            ?? CpuInfoService.GetCpuPanels(CpuInfoQueryOptions.PreferFastIdentity)?.FirstOrDefault();

        ApplyCpuIdentity(cached, refreshCoreCounts: false);
    }

    /// <summary>
    /// Started without awaiting from InitializeAsync. The query runs on the thread pool, and
    /// ConfigureAwait(true) brings the continuation back to the dispatcher so the property setters
    /// run on the UI thread. This time the query uses no options rather than the fast one. Any
    /// exception leaves the values from the fast pass in place.
    /// </summary>
    private async Task RefreshCpuIdentityAsync()
    {
        try
        {
            IReadOnlyDictionary<string, string>? panel = await Task.Run(() =>
            {
                IReadOnlyList<IReadOnlyDictionary<string, string>>? cachedPanels =
                    CpuInfoService.TryGetCachedPanels();
                if (cachedPanels is { Count: > 0 })
                {
                    return cachedPanels[0];
                }

                return CpuInfoService.GetCpuPanels(CpuInfoQueryOptions.None)?.FirstOrDefault();
            }).ConfigureAwait(true);

            ApplyCpuIdentity(panel, refreshCoreCounts: true);
        }
        catch
        {
            // Keep fast startup values if the refresh fails.
        }
    }

    /// <summary>
    /// An ordinal equality check skips redundant change notifications when the same text is applied
    /// again.
    /// </summary>
    private void SetLogicalProcessorsDisplay(string value)
    {
        if (string.Equals(_logicalProcessorsDisplay, value, StringComparison.Ordinal))
        {
            return;
        }

        _logicalProcessorsDisplay = value;
        OnPropertyChanged(nameof(LogicalProcessorsDisplay));
    }

    /// <summary>
    /// The panel is a dictionary keyed by the localised field label, so lookups go through Loc.Get.
    /// Core counts from the panel replace the earlier ones only on the full refresh, and only when
    /// present (not the em dash). The socket count is fixed at "1" and virtualisation at the
    /// localised "unknown" text, whatever the panel contains.
    /// </summary>
    private void ApplyCpuIdentity(
        IReadOnlyDictionary<string, string>? panel,
        bool refreshCoreCounts)
    {
        if (panel is null)
        {
            return;
        }

        CpuName = GetPanelValue(panel, global::SensorPulse.Helpers.Loc.Get("Cpu.Field.Name"));
        BaseSpeed = GetPanelValue(panel, global::SensorPulse.Helpers.Loc.Get("Cpu.Field.MaxClock"));

        if (refreshCoreCounts)
        {
            string cores = GetPanelValue(panel, global::SensorPulse.Helpers.Loc.Get("Cpu.Field.Cores"));
            if (!string.Equals(cores, "—", StringComparison.Ordinal))
            {
                PhysicalCores = cores;
            }

            string threads = GetPanelValue(panel, global::SensorPulse.Helpers.Loc.Get("Cpu.Field.Threads"));
            if (!string.Equals(threads, "—", StringComparison.Ordinal))
            {
                SetLogicalProcessorsDisplay(threads);
            }
        }

        SocketCount = "1";
        Virtualization = global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.VirtualizationUnknown");
    }

    /// <summary>
    /// A missing key, a null panel, or a blank value all yield the em dash, which callers compare
    /// against to detect "unknown".
    /// </summary>
    private static string GetPanelValue(IReadOnlyDictionary<string, string>? panel, string key)
    {
        return panel is not null && panel.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : "—";
    }

    /// <summary>
    /// Pads every history to at least two values before live sampling begins. Totals use the last
    /// total reading, and cores use their latest value, or 0 if they have none.
    /// </summary>
    private void BootstrapCharts()
    {
        EnsureMinimumPoints(TotalHistory, _totalCpuPercent);
        foreach (TaskManagerCpuCoreViewModel core in Cores)
        {
            double value = core.History.Current ?? 0;
            EnsureMinimumPoints(core.History, value);
        }
    }

    /// <summary>
    /// Runs on every tick and once from InitializeAsync. Uptime and sensors refresh even when
    /// TrySample fails; only the utilisation charts depend on it. The core loop is bounded by both
    /// the chart count and the buffer length, so a mismatch cannot index out of range.
    /// </summary>
    private void SampleLiveMetrics()
    {
        UpTimeDisplay = FormatUptime(GetSystemUptime());

        if (_sampler.TrySample(out double totalCpuPercent, _coreScratch))
        {
            _totalCpuPercent = totalCpuPercent;
            TotalHistory.Add(totalCpuPercent);
            OnPropertyChanged(nameof(TotalCpuDisplay));

            for (int i = 0; i < Cores.Count && i < _coreScratch.Length; i++)
            {
                Cores[i].Update(_coreScratch[i]);
            }
        }

        TaskManagerCpuSensorMetrics sensors = _sensorProvider();
        // For example, a temperature of 52.34 shows as "52.3 °C". A null sensor reading shows the
        // em dash.
        CpuTemperature = sensors.CpuTemperatureC is { } temperature
            ? temperature.ToString("0.#", CultureInfo.CurrentCulture) + " °C"
            : "—";
        CpuFrequency = sensors.MaxCoreFrequencyMhz is { } frequency
            ? frequency.ToString("0.#", CultureInfo.CurrentCulture) + " MHz"
            : "—";

        // A live frequency takes priority: 4875 MHz becomes 4.875 and shows as "4.88 GHz". Without
        // one, the base speed is used if it is known; otherwise the previous SpeedDisplay is kept.
        if (sensors.MaxCoreFrequencyMhz is { } liveMhz)
        {
            SpeedDisplay = (liveMhz / 1000.0).ToString("0.##", CultureInfo.CurrentCulture) + " GHz";
        }
        else if (!string.Equals(BaseSpeed, "—", StringComparison.Ordinal))
        {
            SpeedDisplay = BaseSpeed;
        }
    }

    private static void EnsureMinimumPoints(PerformanceHistoryBuffer buffer, double value)
    {
        while (buffer.ValueCount < 2)
        {
            buffer.Add(value);
        }
    }

    private static TimeSpan GetSystemUptime()
    {
        // TickCount is a signed millisecond count; casting to uint keeps readings that have gone
        // negative as large positive values instead of a negative span.
        return TimeSpan.FromMilliseconds((uint)Environment.TickCount);
    }

    /// <summary>
    /// One day or more is shown as whole days before the time, so 1 day 2 h 3 min 4 s becomes
    /// "1.02:03:04". Less than a day gives "02:03:04".
    /// </summary>
    private static string FormatUptime(TimeSpan uptime)
    {
        if (uptime.TotalDays >= 1)
        {
            return ((int)uptime.TotalDays) + "." + uptime.ToString(@"hh\:mm\:ss");
        }

        return uptime.ToString(@"hh\:mm\:ss");
    }

    /// <summary>
    /// Stops the overlay and timer first so live sampling does not overwrite the fixed values. The
    /// fixed Random seed gives the same histories on every run. Totals fall between 3 and 15. Every
    /// fourth core (indexes 0, 4, 8, and so on) gets values up to 35 and the rest up to 12, each
    /// through Update so CurrentValue ends on the last value.
    /// </summary>
    internal void SeedScreenshotDemoData()
    {
        LoadingOverlay.Complete();
        _sampleTimer.Stop();

        CpuName = "AMD Ryzen 9 9950X3D 16-Core Processor";
        BaseSpeed = "4.30 GHz";
        PhysicalCores = "16";
        SetLogicalProcessorsDisplay("32");
        SocketCount = "1";
        Virtualization = global::SensorPulse.Helpers.Loc.Get("TaskManager.Performance.VirtualizationEnabled");
        _totalCpuPercent = 5;
        SpeedDisplay = "5.25 GHz";
        CpuTemperature = "52 °C";
        CpuFrequency = "5250 MHz";
        _processCount = 345;
        _threadCount = 9638;
        _handleCount = 184921;

        OnPropertyChanged(nameof(TotalCpuDisplay));
        OnPropertyChanged(nameof(ProcessesDisplay));
        OnPropertyChanged(nameof(ThreadsDisplay));
        OnPropertyChanged(nameof(HandlesDisplay));

        // Takes the larger of the existing chart count and the runtime count, so existing charts
        // are never rebuilt smaller.
        EnsureCoreCharts(Math.Max(Cores.Count, Environment.ProcessorCount));
        var random = new Random(42);
        TotalHistory.Clear();
        for (int i = 0; i < 60; i++)
        {
            TotalHistory.Add(3 + (random.NextDouble() * 12));
        }

        for (int i = 0; i < Cores.Count; i++)
        {
            Cores[i].History.Clear();
            for (int s = 0; s < 60; s++)
            {
                Cores[i].Update(random.NextDouble() * (i % 4 == 0 ? 35 : 12));
            }
        }
    }

    /// <summary>
    /// The timer is stopped before the sampler is disposed, so no later tick reaches a disposed
    /// sampler.
    /// </summary>
    public void Dispose()
    {
        _sampleTimer.Stop();
        _sampler.Dispose();
    }

}

/*
 * Three view models drive the memory, disk and network pages of a performance view, and all three
 * follow the same lifecycle through the shared page interface. InitializeAsync shows a loading
 * overlay and runs one-time setup on the thread pool. It then builds any per-device tiles, pads
 * each chart history to at least two points, takes a first sample and starts a one-second
 * DispatcherTimer. Each tick pulls a fresh sample from a service, appends it to the history
 * buffers and raises change notifications for the computed display strings. OnActivated and
 * OnDeactivated pause and resume sampling, and SeedScreenshotDemoData stops sampling and fills in
 * fixed values.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Threading;
using SensorPulse.Helpers;

namespace SensorPulse.ViewModels;

/// <summary>
/// Keeps the latest used-memory percent and a set of formatted strings. Each string starts as a
/// dash placeholder until a successful snapshot or the demo seed replaces it.
/// </summary>
public sealed class TaskManagerMemoryPerformanceViewModel : ObservableObject, ITaskManagerPerformancePageViewModel
{
    /// <summary>
    /// A DispatcherTimer raises Tick on the dispatcher thread, so the tick handler can set bound
    /// properties and touch collections directly.
    /// </summary>
    private readonly DispatcherTimer _sampleTimer;
    /// <summary>
    /// Backs UsedPercentDisplay, which has no setter. Every write to this field must therefore be
    /// followed by OnPropertyChanged(nameof(UsedPercentDisplay)) or the view keeps the old text.
    /// </summary>
    private double _usedPercent;
    private string _inUseDisplay = "—";
    private string _availableDisplay = "—";
    private string _committedDisplay = "—";
    private string _cachedDisplay = "—";
    private string _totalDisplay = "—";
    /// <summary>
    /// Speed, slots and form factor are only ever set to the dash by live code; only
    /// SeedScreenshotDemoData gives them other values.
    /// </summary>
    private string _speedDisplay = "—";
    private string _slotsDisplay = "—";
    private string _formFactorDisplay = "—";

    public LoadingOverlayController LoadingOverlay { get; } = new LoadingOverlayController();

    public TaskManagerMemoryPerformanceViewModel()
    {
        // The percent grid suits this chart because every value added is a 0–100 percentage.
        TotalHistory = new Models.PerformanceHistoryBuffer(showPercentGrid: true);
        _sampleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _sampleTimer.Tick += (_, _) => SampleLiveMetrics();
        WindowTitle = Loc.Get("TaskManager.Performance.Memory.Title");
        NavTitle = Loc.Get("TaskManager.Performance.Nav.Memory");
    }

    public Models.PerformanceHistoryBuffer TotalHistory { get; }
    public string WindowTitle { get; }
    public string NavTitle { get; }
    public string NavIconGlyph => "\uEEA2";

    /// <summary>
    /// The "0.#" format keeps at most one decimal, so 42.37 shows as "42.4 %" and 42.0 as "42 %",
    /// with the decimal separator taken from the current culture.
    /// </summary>
    public string UsedPercentDisplay =>
        _usedPercent.ToString("0.#", CultureInfo.CurrentCulture) + " %";

    public string InUseLabel => Loc.Get("TaskManager.Performance.Memory.InUse");
    public string AvailableLabel => Loc.Get("TaskManager.Performance.Memory.Available");
    public string CommittedLabel => Loc.Get("TaskManager.Performance.Memory.Committed");
    public string CachedLabel => Loc.Get("TaskManager.Performance.Memory.Cached");
    public string TotalLabel => Loc.Get("TaskManager.Performance.Memory.Total");
    public string SpeedLabel => Loc.Get("TaskManager.Performance.Memory.Speed");
    public string SlotsLabel => Loc.Get("TaskManager.Performance.Memory.Slots");
    public string FormFactorLabel => Loc.Get("TaskManager.Performance.Memory.FormFactor");
    public string UtilizationLabel => Loc.Get("TaskManager.Performance.Utilization");

    public string InUseDisplay { get => _inUseDisplay; private set => SetProperty(ref _inUseDisplay, value); }
    public string AvailableDisplay { get => _availableDisplay; private set => SetProperty(ref _availableDisplay, value); }
    public string CommittedDisplay { get => _committedDisplay; private set => SetProperty(ref _committedDisplay, value); }
    public string CachedDisplay { get => _cachedDisplay; private set => SetProperty(ref _cachedDisplay, value); }
    public string TotalDisplay { get => _totalDisplay; private set => SetProperty(ref _totalDisplay, value); }
    public string SpeedDisplay { get => _speedDisplay; private set => SetProperty(ref _speedDisplay, value); }
    public string SlotsDisplay { get => _slotsDisplay; private set => SetProperty(ref _slotsDisplay, value); }
    public string FormFactorDisplay { get => _formFactorDisplay; private set => SetProperty(ref _formFactorDisplay, value); }

    /// <summary>
    /// The finally block closes the overlay even when loading throws; the exception still reaches
    /// the caller, and in that case the timer is never started.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            LoadingOverlay.Begin("TaskManager.Performance.Memory.LoadingTitle", "TaskManager.Performance.Memory.LoadingStep");
            LoadingOverlay.Report(40, "TaskManager.Performance.Memory.LoadingStep");
            // ConfigureAwait(true) resumes on the UI context, so the chart, sample and timer steps
            // after this line run on the dispatcher thread.
            await Task.Run(LoadMemoryIdentity).ConfigureAwait(true);
            // This runs before the first sample, so the padding values are whatever _usedPercent
            // holds at this point.
            BootstrapChart();
            SampleLiveMetrics();
            _sampleTimer.Start();
            LoadingOverlay.Report(100, "Window.Loading.Step.Ready");
        }
        finally
        {
            LoadingOverlay.Complete();
        }
    }

    /// <summary>
    /// Only resumes ticks and takes no immediate sample, so the page shows its last values until
    /// the next tick about a second later.
    /// </summary>
    public void OnActivated() => _sampleTimer.Start();

    public void OnDeactivated() => _sampleTimer.Stop();

    /// <summary>
    /// Only the timer needs stopping here; this page owns no sampler.
    /// </summary>
    public void Dispose() => _sampleTimer.Stop();

    /// <summary>
    /// Runs on the thread pool through Task.Run. WorkingSet is in bytes, and dividing by 1048576
    /// gives megabytes, so 209715200 bytes becomes 200 MB and then "0.2 GB". Each successful
    /// snapshot later overwrites TotalDisplay with TotalMb.
    /// </summary>
    private void LoadMemoryIdentity()
    {
        TotalDisplay = FormatGb(Environment.WorkingSet / 1048576.0);
        SpeedDisplay = "—";
        SlotsDisplay = "—";
        FormFactorDisplay = "—";
    }

    /// <summary>
    /// Repeats the current percent until the buffer holds two values; a buffer that already has two
    /// or more is left unchanged.
    /// </summary>
    private void BootstrapChart()
    {
        while (TotalHistory.ValueCount < 2)
            TotalHistory.Add(_usedPercent);
    }

    /// <summary>
    /// When the snapshot fails the method returns early, so no history point is added and every
    /// display keeps its previous text.
    /// </summary>
    private void SampleLiveMetrics()
    {
        if (!Services.TaskManagerSystemMemory.TryGetSnapshot(out var snapshot))
            return;

        _usedPercent = snapshot.UsedPercent;
        TotalHistory.Add(snapshot.UsedPercent);
        OnPropertyChanged(nameof(UsedPercentDisplay));
        InUseDisplay = FormatGb(snapshot.InUseMb);
        AvailableDisplay = FormatGb(snapshot.AvailableMb);
        // Shows the used commit over the limit; for example, 15462 MB and 32666 MB give "15.1 GB /
        // 31.9 GB".
        CommittedDisplay = $"{FormatGb(snapshot.CommittedMb)} / {FormatGb(snapshot.CommitLimitMb)}";
        CachedDisplay = FormatGb(snapshot.CachedMb);
        TotalDisplay = FormatGb(snapshot.TotalMb);
    }

    /// <summary>
    /// Converts megabytes to gigabytes by dividing by 1024 and keeps up to two decimals without
    /// trailing zeros, so 13722 MB gives 13.4004 and prints as "13.4 GB".
    /// </summary>
    private static string FormatGb(double megabytes)
    {
        var gb = megabytes / 1024.0;
        return gb.ToString("0.##", CultureInfo.CurrentCulture) + " GB";
    }

    internal void SeedScreenshotDemoData()
    {
        // The timer is stopped before any values are written, so no later tick replaces the demo
        // figures.
        LoadingOverlay.Complete();
        _sampleTimer.Stop();
        _usedPercent = 42;
        InUseDisplay = "13.4 GB";
        AvailableDisplay = "18.2 GB";
        CommittedDisplay = "15.1 GB / 31.9 GB";
        CachedDisplay = "10.0 GB";
        TotalDisplay = "31.6 GB";
        SpeedDisplay = "5600 MHz";
        SlotsDisplay = "2 / 4";
        FormFactorDisplay = "DIMM";
        TotalHistory.Clear();
        // i % 8 runs from 0 to 7, so the 60 points form a repeating ramp from 35 to 42.
        for (var i = 0; i < 60; i++)
            TotalHistory.Add(35 + (i % 8));
        OnPropertyChanged(nameof(UsedPercentDisplay));
    }
}

/// <summary>
/// Shows one tile per volume, reusing the CPU core tile view model, plus an overall active-time
/// chart that averages the volumes.
/// </summary>
public sealed class TaskManagerDiskPerformanceViewModel : ObservableObject, ITaskManagerPerformancePageViewModel
{
    private readonly DispatcherTimer _sampleTimer;
    /// <summary>
    /// The view model creates this sampler and releases it in Dispose.
    /// </summary>
    private readonly Services.TaskManagerDiskPerformanceSampler _sampler = new();
    private double _totalActivePercent;
    /// <summary>
    /// A reused buffer that TrySample fills with one active-time percent per volume.
    /// InitializeAsync grows it and nothing shrinks it.
    /// </summary>
    private double[] _scratch = Array.Empty<double>();

    public LoadingOverlayController LoadingOverlay { get; } = new LoadingOverlayController();

    public TaskManagerDiskPerformanceViewModel()
    {
        TotalHistory = new Models.PerformanceHistoryBuffer(showPercentGrid: true);
        Volumes = new ObservableCollection<TaskManagerCpuCoreViewModel>();
        _sampleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _sampleTimer.Tick += (_, _) => SampleLiveMetrics();
        WindowTitle = Loc.Get("TaskManager.Performance.Disk.Title");
        NavTitle = Loc.Get("TaskManager.Performance.Nav.Disk");
    }

    public Models.PerformanceHistoryBuffer TotalHistory { get; }
    public ObservableCollection<TaskManagerCpuCoreViewModel> Volumes { get; }

    /// <summary>
    /// Depends on Volumes.Count, so it is notified by hand after the collection is rebuilt.
    /// </summary>
    public int VolumeGridColumns =>
        TaskManagerPerformanceGridLayout.GetUniformGridColumns(Volumes.Count);

    public bool UseScrollableVolumeGrid =>
        TaskManagerPerformanceGridLayout.PreferScrollableGrid(Volumes.Count);

    public string WindowTitle { get; }
    public string NavTitle { get; }
    public string NavIconGlyph => "\uEDA2";

    public string TotalActiveDisplay =>
        _totalActivePercent.ToString("0.#", CultureInfo.CurrentCulture) + " %";

    public string UtilizationLabel => Loc.Get("TaskManager.Performance.Utilization");
    public string ActiveTimeLabel => Loc.Get("TaskManager.Performance.Disk.ActiveTime");

    public async Task InitializeAsync()
    {
        try
        {
            LoadingOverlay.Begin("TaskManager.Performance.Disk.LoadingTitle", "TaskManager.Performance.Disk.LoadingStep");
            LoadingOverlay.Report(30, "TaskManager.Performance.Disk.LoadingStep");
            // After WarmUp completes, VolumeCount and the per-index names are read back on the UI
            // thread.
            await Task.Run(() => _sampler.WarmUp()).ConfigureAwait(true);
            Volumes.Clear();
            // Ensures at least one tile: a VolumeCount of 0 still yields one tile for index 0,
            // labelled by the sampler for that index.
            var count = Math.Max(1, _sampler.VolumeCount);
            // The buffer only grows. A later run with fewer volumes keeps the longer array, which
            // is why the sampling loop is also bounded by Volumes.Count.
            if (_scratch.Length < count) _scratch = new double[count];
            for (var i = 0; i < count; i++)
            {
                Volumes.Add(new TaskManagerCpuCoreViewModel(i)
                {
                    ChartLabel = _sampler.GetDriveLetters(i),
                    ChartSubtitle = _sampler.GetHardwareName(i)
                });
            }
            OnPropertyChanged(nameof(VolumeGridColumns));
            BootstrapCharts();
            SampleLiveMetrics();
            _sampleTimer.Start();
            LoadingOverlay.Report(100, "Window.Loading.Step.Ready");
        }
        finally
        {
            LoadingOverlay.Complete();
        }
    }

    public void OnActivated() => _sampleTimer.Start();

    public void OnDeactivated() => _sampleTimer.Stop();

    public void Dispose()
    {
        _sampleTimer.Stop();
        _sampler.Dispose();
    }

    private void BootstrapCharts()
    {
        // The overall chart is padded with the current average. Each volume is padded with its
        // latest value, or 0 when its history has no current value.
        EnsureMinimumPoints(TotalHistory, _totalActivePercent);
        foreach (var vol in Volumes)
            EnsureMinimumPoints(vol.History, vol.History.Current ?? 0);
    }

    private void SampleLiveMetrics()
    {
        // When TrySample returns false, nothing changes: no tile update, no history point and no
        // notification.
        if (!_sampler.TrySample(_scratch))
            return;

        // Averages only the indices present in both Volumes and _scratch; for example, 30 and 10
        // give 20. The n == 0 check yields 0 instead of the NaN that 0/0 would give.
        double total = 0;
        var n = 0;
        for (var i = 0; i < Volumes.Count && i < _scratch.Length; i++)
        {
            Volumes[i].Update(_scratch[i]);
            total += _scratch[i];
            n++;
        }
        _totalActivePercent = n == 0 ? 0 : total / n;
        TotalHistory.Add(_totalActivePercent);
        OnPropertyChanged(nameof(TotalActiveDisplay));
    }

    private static void EnsureMinimumPoints(Models.PerformanceHistoryBuffer buffer, double value)
    {
        while (buffer.ValueCount < 2)
            buffer.Add(value);
    }

    /// <summary>
    /// Adds two placeholder volumes only when none exist, and otherwise reseeds the histories of
    /// the real tiles.
    /// </summary>
    internal void SeedScreenshotDemoData()
    {
        LoadingOverlay.Complete();
        _sampleTimer.Stop();
        _totalActivePercent = 12;
        OnPropertyChanged(nameof(TotalActiveDisplay));
        TotalHistory.Clear();
        for (var i = 0; i < 60; i++)
            TotalHistory.Add(8 + (i % 6));
        if (Volumes.Count == 0)
        {
            Volumes.Add(new TaskManagerCpuCoreViewModel(0) { ChartLabel = "C:", ChartSubtitle = "Samsung SSD 980 PRO 1TB" });
            Volumes.Add(new TaskManagerCpuCoreViewModel(1) { ChartLabel = "D:", ChartSubtitle = "WDC WD10EZEX" });
            OnPropertyChanged(nameof(VolumeGridColumns));
        }
        // The fixed seed makes the demo charts identical on every run. Volume 0 gets values up to
        // 28 and the others up to 10.
        var rnd = new Random(17);
        for (var i = 0; i < Volumes.Count; i++)
        {
            Volumes[i].History.Clear();
            for (var n = 0; n < 60; n++)
                Volumes[i].Update(rnd.NextDouble() * (i == 0 ? 28 : 10));
        }
    }
}

/// <summary>
/// Shows one throughput tile per adapter. With exactly one adapter, the header shows that adapter's
/// own name and chart instead of the aggregate.
/// </summary>
public sealed class TaskManagerNetworkPerformanceViewModel : ObservableObject, ITaskManagerPerformancePageViewModel
{
    private readonly DispatcherTimer _sampleTimer;
    private readonly Services.TaskManagerNetworkPerformanceSampler _sampler = new();
    private double _totalThroughput;
    private double _sendThroughput;
    private double _receiveThroughput;
    /// <summary>
    /// The three arrays stay the same length because EnsureScratchSize always replaces them
    /// together.
    /// </summary>
    private double[] _totalScratch = Array.Empty<double>();
    private double[] _sendScratch = Array.Empty<double>();
    private double[] _receiveScratch = Array.Empty<double>();

    public LoadingOverlayController LoadingOverlay { get; } = new LoadingOverlayController();

    public TaskManagerNetworkPerformanceViewModel()
    {
        // The percent grid is off because these values are throughput figures, not bounded
        // percentages.
        TotalHistory = new Models.PerformanceHistoryBuffer(showPercentGrid: false);
        Adapters = new ObservableCollection<TaskManagerCpuCoreViewModel>();
        _sampleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _sampleTimer.Tick += (_, _) => SampleLiveMetrics();
        WindowTitle = Loc.Get("TaskManager.Performance.Network.Title");
        NavTitle = Loc.Get("TaskManager.Performance.Nav.Network");
    }

    public Models.PerformanceHistoryBuffer TotalHistory { get; }
    public ObservableCollection<TaskManagerCpuCoreViewModel> Adapters { get; }

    public int AdapterGridColumns =>
        TaskManagerPerformanceGridLayout.GetUniformGridColumns(Adapters.Count);

    public bool UseScrollableAdapterGrid =>
        TaskManagerPerformanceGridLayout.PreferScrollableGrid(Adapters.Count);

    public bool ShowMultipleAdapterLayout => Adapters.Count > 1;

    /// <summary>
    /// With several adapters or none, the header shows the generic throughput label. With exactly
    /// one, it shows that adapter's ChartLabel and falls back to the generic label when the name is
    /// null.
    /// </summary>
    public string HeaderTitleLabel =>
        ShowMultipleAdapterLayout || Adapters.Count == 0
            ? ThroughputLabel
            : Adapters[0].ChartLabel ?? ThroughputLabel;

    /// <summary>
    /// Falls back to TotalHistory while no adapters exist, so the single-adapter chart always has a
    /// buffer to bind to.
    /// </summary>
    public Models.PerformanceHistoryBuffer SingleAdapterHistory =>
        Adapters.Count > 0 ? Adapters[0].History : TotalHistory;

    public string WindowTitle { get; }
    public string NavTitle { get; }
    public string NavIconGlyph => "\uE968";

    public string TotalThroughputDisplay => FormatMbps(_totalThroughput);
    public string SendThroughputDisplay => FormatMbps(_sendThroughput);
    public string ReceiveThroughputDisplay => FormatMbps(_receiveThroughput);

    public string ThroughputLabel => Loc.Get("TaskManager.Performance.Network.Throughput");
    public string SendLabel => Loc.Get("TaskManager.Performance.Network.Send");
    public string ReceiveLabel => Loc.Get("TaskManager.Performance.Network.Receive");

    public async Task InitializeAsync()
    {
        try
        {
            LoadingOverlay.Begin("TaskManager.Performance.Network.LoadingTitle", "TaskManager.Performance.Network.LoadingStep");
            LoadingOverlay.Report(30, "TaskManager.Performance.Network.LoadingStep");
            await Task.Run(() => _sampler.WarmUp()).ConfigureAwait(true);
            Adapters.Clear();
            // As on the disk page, a count of 0 still creates one tile. Each tile's values carry
            // the " Mbps" suffix.
            var count = Math.Max(1, _sampler.AdapterCount);
            EnsureScratchSize(count);
            for (var i = 0; i < count; i++)
            {
                Adapters.Add(new TaskManagerCpuCoreViewModel(i)
                {
                    ChartLabel = _sampler.GetAdapterName(i),
                    ValueSuffix = " Mbps"
                });
            }
            // These four properties all depend on Adapters.Count, so each one is notified after
            // the rebuild.
            OnPropertyChanged(nameof(AdapterGridColumns));
            OnPropertyChanged(nameof(ShowMultipleAdapterLayout));
            OnPropertyChanged(nameof(HeaderTitleLabel));
            OnPropertyChanged(nameof(SingleAdapterHistory));
            BootstrapCharts();
            SampleLiveMetrics();
            _sampleTimer.Start();
            LoadingOverlay.Report(100, "Window.Loading.Step.Ready");
        }
        finally
        {
            LoadingOverlay.Complete();
        }
    }

    public void OnActivated() => _sampleTimer.Start();

    public void OnDeactivated() => _sampleTimer.Stop();

    public void Dispose()
    {
        _sampleTimer.Stop();
        _sampler.Dispose();
    }

    /// <summary>
    /// Reallocates all three arrays only when they are too short, discarding their contents; a
    /// smaller request leaves them unchanged.
    /// </summary>
    private void EnsureScratchSize(int count)
    {
        if (_totalScratch.Length >= count)
            return;
        _totalScratch = new double[count];
        _sendScratch = new double[count];
        _receiveScratch = new double[count];
    }

    private void BootstrapCharts()
    {
        EnsureMinimumPoints(TotalHistory, _totalThroughput);
        foreach (var adapter in Adapters)
            EnsureMinimumPoints(adapter.History, adapter.History.Current ?? 0);
    }

    private void SampleLiveMetrics()
    {
        if (!_sampler.TrySample(_totalScratch, _sendScratch, _receiveScratch))
            return;

        // The totals are reset on every sample because they are rebuilt by summing the arrays.
        _totalThroughput = 0;
        _sendThroughput = 0;
        _receiveThroughput = 0;
        // The total adds only the indices covered by Adapters, so two adapters at 40 and 2.5 give
        // 42.5. Send and receive below sum their whole arrays and have no history of their own.
        for (var i = 0; i < Adapters.Count && i < _totalScratch.Length; i++)
        {
            Adapters[i].Update(_totalScratch[i]);
            _totalThroughput += _totalScratch[i];
        }
        for (var i = 0; i < _sendScratch.Length; i++)
            _sendThroughput += _sendScratch[i];
        for (var i = 0; i < _receiveScratch.Length; i++)
            _receiveThroughput += _receiveScratch[i];

        TotalHistory.Add(_totalThroughput);
        OnPropertyChanged(nameof(TotalThroughputDisplay));
        OnPropertyChanged(nameof(SendThroughputDisplay));
        OnPropertyChanged(nameof(ReceiveThroughputDisplay));
    }

    private static void EnsureMinimumPoints(Models.PerformanceHistoryBuffer buffer, double value)
    {
        while (buffer.ValueCount < 2)
            buffer.Add(value);
    }

    /// <summary>
    /// The value is printed as given, with no unit conversion and up to two decimals, so 3.14159
    /// shows as "3.14 Mbps".
    /// </summary>
    private static string FormatMbps(double value) =>
        value.ToString("0.##", CultureInfo.CurrentCulture) + " Mbps";

    internal void SeedScreenshotDemoData()
    {
        LoadingOverlay.Complete();
        _sampleTimer.Stop();
        // Only the total throughput gets a demo value; send and receive keep whatever they last
        // held.
        _totalThroughput = 42.5;
        OnPropertyChanged(nameof(TotalThroughputDisplay));
        TotalHistory.Clear();
        // i % 15 makes the total history cycle through 20 to 34.
        for (var i = 0; i < 60; i++)
            TotalHistory.Add(20 + (i % 15));
        if (Adapters.Count == 0)
        {
            Adapters.Add(new TaskManagerCpuCoreViewModel(0) { ChartLabel = "Ethernet", ValueSuffix = " Mbps" });
            Adapters.Add(new TaskManagerCpuCoreViewModel(1) { ChartLabel = "Wi-Fi", ValueSuffix = " Mbps" });
            OnPropertyChanged(nameof(AdapterGridColumns));
            OnPropertyChanged(nameof(ShowMultipleAdapterLayout));
            OnPropertyChanged(nameof(HeaderTitleLabel));
            OnPropertyChanged(nameof(SingleAdapterHistory));
        }
        // The fixed seed keeps the demo repeatable. Adapter 0 gets values up to 55 and the others
        // up to 8.
        var rnd = new Random(23);
        for (var i = 0; i < Adapters.Count; i++)
        {
            Adapters[i].History.Clear();
            for (var n = 0; n < 60; n++)
                Adapters[i].Update(rnd.NextDouble() * (i == 0 ? 55 : 8));
        }
    }
}

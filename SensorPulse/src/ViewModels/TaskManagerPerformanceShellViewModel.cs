/*
 * Hosts the six performance pages, keeping exactly one of them current, and switches between them
 * through NavigateCommand or NavigateTo. Pages load lazily: only the initial page loads in
 * InitializeAsync, and each other page loads on its first visit. Two sets track which pages have
 * finished loading and which have a load in flight, so a page is never loaded twice at once and is
 * activated only when loaded and selected. Window activation is forwarded to the current page
 * alone, so hidden pages stop sampling. In demo mode every page is seeded up front and no loading
 * happens.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.ViewModels;

public sealed class TaskManagerPerformanceShellViewModel : ObservableObject, IAsyncWindowInitializer, IDisposable
{
    private TaskManagerPerformancePage _selectedPage;
    private ITaskManagerPerformancePageViewModel _currentPage;
    private readonly bool _screenshotDemoMode;
    /// <summary>
    /// Holds pages whose InitializeAsync completed successfully; a failed load is never added, so
    /// the page retries on its next visit.
    /// </summary>
    private readonly HashSet<TaskManagerPerformancePage> _initializedPages = new();
    /// <summary>
    /// Holds pages with a load in flight, so that navigating back to one before it finishes does
    /// not start a second load.
    /// </summary>
    private readonly HashSet<TaskManagerPerformancePage> _loadingPages = new();

    public TaskManagerPerformanceShellViewModel(
        TaskManagerPerformancePage initialPage,
        TaskManagerCpuPerformanceViewModel cpu,
        TaskManagerMemoryPerformanceViewModel memory,
        TaskManagerDiskPerformanceViewModel disk,
        TaskManagerGpuPerformanceViewModel gpu,
        TaskManagerNetworkPerformanceViewModel network,
        TaskManagerStartupAppsViewModel startup,
        bool screenshotDemoMode)
    {
        Cpu = cpu ?? throw new ArgumentNullException(nameof(cpu));
        Memory = memory ?? throw new ArgumentNullException(nameof(memory));
        Disk = disk ?? throw new ArgumentNullException(nameof(disk));
        Gpu = gpu ?? throw new ArgumentNullException(nameof(gpu));
        Network = network ?? throw new ArgumentNullException(nameof(network));
        Startup = startup ?? throw new ArgumentNullException(nameof(startup));
        _screenshotDemoMode = screenshotDemoMode;

        _selectedPage = initialPage;
        // Resolved before seeding and before UpdateWindowTitle, both of which read the current
        // page.
        _currentPage = GetPage(initialPage);

        if (screenshotDemoMode)
        {
            SeedScreenshotDemoData();
        }

        // The command has no can-execute check. Its parameter goes through ParsePage, so an
        // unrecognised value navigates to the CPU page.
        NavigateCommand = new RelayCommand(
            p => NavigateTo(ParsePage(p)),
            null);

        UpdateWindowTitle();
    }

    public TaskManagerCpuPerformanceViewModel Cpu { get; }

    public TaskManagerMemoryPerformanceViewModel Memory { get; }

    public TaskManagerDiskPerformanceViewModel Disk { get; }

    public TaskManagerGpuPerformanceViewModel Gpu { get; }

    public TaskManagerNetworkPerformanceViewModel Network { get; }

    public TaskManagerStartupAppsViewModel Startup { get; }

    public ITaskManagerPerformancePageViewModel CurrentPage => _currentPage;

    public TaskManagerPerformancePage SelectedPage => _selectedPage;

    public string WindowTitle { get; private set; }

    public string NavSectionTitle => Loc.Get("TaskManager.Performance.NavTitle");

    /// <summary>
    /// Follows the current page; UpdateWindowTitle raises its change notification on every
    /// navigation.
    /// </summary>
    public LoadingOverlayController? LoadingOverlay => _currentPage?.LoadingOverlay;

    public ICommand NavigateCommand { get; }

    public bool IsCpuNavActive => _selectedPage == TaskManagerPerformancePage.Cpu;

    public bool IsMemoryNavActive => _selectedPage == TaskManagerPerformancePage.Memory;

    public bool IsDiskNavActive => _selectedPage == TaskManagerPerformancePage.Disk;

    public bool IsGpuNavActive => _selectedPage == TaskManagerPerformancePage.Gpu;

    public bool IsNetworkNavActive => _selectedPage == TaskManagerPerformancePage.Network;

    public bool IsStartupNavActive => _selectedPage == TaskManagerPerformancePage.Startup;

    /// <summary>
    /// Loads only the selected page. It is marked as loading before the await, so navigating back
    /// to it mid-load does not start a duplicate. Unlike loads started by navigation, exceptions
    /// here reach the caller.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_screenshotDemoMode || _initializedPages.Contains(_selectedPage))
        {
            return;
        }

        _loadingPages.Add(_selectedPage);
        await LoadPageAsync(_selectedPage, _currentPage).ConfigureAwait(true);
    }

    public void OnActivated()
    {
        // Pages still loading are skipped here; LoadPageAsync activates them when they finish, if
        // they are still selected.
        if (_initializedPages.Contains(_selectedPage))
        {
            _currentPage?.OnActivated();
        }
    }

    public void OnDeactivated()
    {
        _currentPage?.OnDeactivated();
    }

    /// <summary>
    /// The old page is deactivated first so its timer stops. Then one of three cases applies: a
    /// loaded page is activated; a page not yet loading starts loading, because HashSet.Add returns
    /// true; or a page already loading is left alone, because Add returns false. For example,
    /// visiting Disk, leaving, and returning before the load ends starts just one load.
    /// </summary>
    public void NavigateTo(TaskManagerPerformancePage page)
    {
        if (_currentPage is not null)
        {
            _currentPage.OnDeactivated();
        }

        _selectedPage = page;
        _currentPage = GetPage(page);
        UpdateWindowTitle();
        NotifyNavStateChanged();

        if (_initializedPages.Contains(page))
        {
            _currentPage.OnActivated();
        }
        else if (_loadingPages.Add(page))
        {
            _ = InitializePageAsync(page);
        }
    }

    /// <summary>
    /// A load error closes the page's loading overlay instead of reaching the caller.
    /// </summary>
    private async Task InitializePageAsync(TaskManagerPerformancePage page)
    {
        if (_screenshotDemoMode)
        {
            _initializedPages.Add(page);
            return;
        }

        // Captured before the await, because _currentPage changes if the user navigates during the
        // load.
        var pageViewModel = _currentPage;
        try
        {
            await LoadPageAsync(page, pageViewModel).ConfigureAwait(true);
        }
        catch
        {
            // The exception is swallowed, and the overlay is closed so the page does not stay
            // covered.
            pageViewModel.LoadingOverlay.Complete();
        }
    }

    /// <summary>
    /// Loads a page marked as loading. If the user navigates away mid-load, the loaded page is
    /// marked initialized but only activated once it is selected again.
    /// </summary>
    private async Task LoadPageAsync(TaskManagerPerformancePage page, ITaskManagerPerformancePageViewModel pageViewModel)
    {
        try
        {
            await pageViewModel.InitializeAsync().ConfigureAwait(true);
            // Reached only on success. The finally block still clears the loading mark on failure,
            // so the next NavigateTo can start a fresh load.
            _initializedPages.Add(page);
        }
        finally
        {
            _loadingPages.Remove(page);
        }

        // Checked after the await, because the selection may have changed while loading.
        if (_selectedPage == page)
        {
            pageViewModel.OnActivated();
        }
    }

    public void Dispose()
    {
        Cpu.Dispose();
        Memory.Dispose();
        Disk.Dispose();
        Gpu.Dispose();
        Network.Dispose();
        Startup.Dispose();
    }

    /// <summary>
    /// Any value not listed, including Cpu itself, maps to the CPU page.
    /// </summary>
    private ITaskManagerPerformancePageViewModel GetPage(TaskManagerPerformancePage page)
    {
        return page switch
        {
            TaskManagerPerformancePage.Memory => Memory,
            TaskManagerPerformancePage.Disk => Disk,
            TaskManagerPerformancePage.Gpu => Gpu,
            TaskManagerPerformancePage.Network => Network,
            TaskManagerPerformancePage.Startup => Startup,
            _ => Cpu
        };
    }

    private void UpdateWindowTitle()
    {
        // Falls back to the section title if the page title is null.
        WindowTitle = _currentPage?.WindowTitle ?? Loc.Get("TaskManager.Performance.NavTitle");
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(CurrentPage));
        OnPropertyChanged(nameof(LoadingOverlay));
    }

    private void NotifyNavStateChanged()
    {
        OnPropertyChanged(nameof(IsCpuNavActive));
        OnPropertyChanged(nameof(IsMemoryNavActive));
        OnPropertyChanged(nameof(IsDiskNavActive));
        OnPropertyChanged(nameof(IsGpuNavActive));
        OnPropertyChanged(nameof(IsNetworkNavActive));
        OnPropertyChanged(nameof(IsStartupNavActive));
    }

    /// <summary>
    /// Accepts the enum itself or its name as a string. Enum.TryParse without the ignore-case flag
    /// is case-sensitive, so "Disk" selects Disk, while "disk", null, or any other object selects
    /// Cpu.
    /// </summary>
    private static TaskManagerPerformancePage ParsePage(object? parameter)
    {
        if (parameter is TaskManagerPerformancePage typed)
        {
            return typed;
        }

        if (parameter is string text
            && Enum.TryParse(text, out TaskManagerPerformancePage parsed))
        {
            return parsed;
        }

        return TaskManagerPerformancePage.Cpu;
    }

    /// <summary>
    /// Called from the constructor, so every page holds demo data before the window shows.
    /// InitializeAsync then returns early, and InitializePageAsync only marks pages as loaded.
    /// </summary>
    private void SeedScreenshotDemoData()
    {
        Cpu.SeedScreenshotDemoData();
        Memory.SeedScreenshotDemoData();
        Disk.SeedScreenshotDemoData();
        Gpu.SeedScreenshotDemoData();
        Network.SeedScreenshotDemoData();
        Startup.SeedScreenshotDemoData();
    }
}

/*
 * Backs a page listing the programs Windows starts at sign-in, with search, enabling and disabling
 * of the selected entry, and shell actions on its executable. Refresh rebuilds the rows from
 * WindowsStartupAppsCatalog. A name-sorted ListCollectionView filters those rows by the search
 * text, and UpdateSummary counts the rows it exposes. After each refresh the selected row is
 * restored by matching its command string. Every selection or toggle change re-raises the
 * CanExecute state of the commands that depend on the selection. A toggle is written through the
 * catalog first, and the row and view change only when that write succeeds.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.ViewModels;

/// <summary>
/// Windows startup applications page — enables/disables startup entries.
/// </summary>
public sealed class TaskManagerStartupAppsViewModel : ObservableObject, ITaskManagerPerformancePageViewModel
{
    /// <summary>
    /// Rows wrap catalog entries and are rebuilt on every Refresh, so a row object does not survive
    /// a refresh.
    /// </summary>
    private readonly ObservableCollection<WindowsStartupAppRow> _apps = new();
    private readonly ListCollectionView _appsView;
    private string _searchText = string.Empty;
    private string _summaryText = string.Empty;
    private string _statusMessage = string.Empty;
    private WindowsStartupAppRow? _selectedApp;

    public LoadingOverlayController LoadingOverlay { get; } = new();

    public TaskManagerStartupAppsViewModel()
    {
        _appsView = new ListCollectionView(_apps)
        {
            Filter = FilterApp
        };
        // Name is the only sort key, so rows with equal names keep no defined relative order.
        _appsView.SortDescriptions.Add(new SortDescription(nameof(WindowsStartupAppRow.Name), ListSortDirection.Ascending));

        RefreshCommand = new RelayCommand(_ => Refresh());
        // Enable and Disable exclude each other through the selected row's IsEnabled, and both
        // also need the row's CanToggle, so a row that cannot be toggled disables both.
        EnableCommand = new RelayCommand(_ => SetSelectedEnabled(true), _ => CanToggleSelected && SelectedApp is { IsEnabled: false });
        DisableCommand = new RelayCommand(_ => SetSelectedEnabled(false), _ => CanToggleSelected && SelectedApp is { IsEnabled: true });
        CopyCommandCommand = new RelayCommand(_ => CopyCommand(), _ => SelectedApp is not null && !string.IsNullOrWhiteSpace(SelectedApp.Command));
        // Both commands require the executable to exist on disk at the moment CanExecute is
        // evaluated.
        OpenLocationCommand = new RelayCommand(_ => OpenLocation(), _ => HasExecutablePath);
        PropertiesCommand = new RelayCommand(_ => ShowProperties(), _ => HasExecutablePath);
        OpenStartupFolderCommand = new RelayCommand(_ => OpenStartupFolder());
        OpenWindowsStartupSettingsCommand = new RelayCommand(_ => OpenWindowsStartupSettings());

        // The titles are read once at construction, whereas the label properties call Loc on every
        // get.
        WindowTitle = Loc.Get("TaskManager.Startup.Title");
        NavTitle = Loc.Get("TaskManager.Performance.Nav.Startup");
    }

    public ICollectionView Apps => _appsView;

    public string WindowTitle { get; }

    public string NavTitle { get; }

    public string NavIconGlyph => "\uE768";

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!SetProperty(ref _searchText, value))
            {
                return;
            }

            _appsView.Refresh();
            UpdateSummary();
        }
    }

    public string SummaryText
    {
        get => _summaryText;
        private set => SetProperty(ref _summaryText, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public WindowsStartupAppRow? SelectedApp
    {
        get => _selectedApp;
        set
        {
            if (!SetProperty(ref _selectedApp, value))
            {
                return;
            }

            RaiseCommandStates();
        }
    }

    public string SearchToolTip => Loc.Get("TaskManager.Startup.Search.ToolTip");

    public string RefreshLabel => Loc.Get("TaskManager.Refresh");

    public string EnableLabel => Loc.Get("TaskManager.Startup.Enable");

    public string DisableLabel => Loc.Get("TaskManager.Startup.Disable");

    public string CopyCommandLabel => Loc.Get("TaskManager.Startup.CopyCommand");

    public string OpenLocationLabel => Loc.Get("TaskManager.OpenLocation");

    public string PropertiesLabel => Loc.Get("TaskManager.Properties");

    public string OpenStartupFolderLabel => Loc.Get("TaskManager.Startup.OpenFolder");

    public string OpenSettingsLabel => Loc.Get("TaskManager.Startup.OpenSettings");

    public string TableTitle => Loc.Get("TaskManager.Startup.TableTitle");

    public string ColumnName => Loc.Get("TaskManager.Startup.Column.Name");

    public string ColumnPublisher => Loc.Get("TaskManager.Startup.Column.Publisher");

    public string ColumnStatus => Loc.Get("TaskManager.Startup.Column.Status");

    public string ColumnImpact => Loc.Get("TaskManager.Startup.Column.Impact");

    public string ColumnLocation => Loc.Get("TaskManager.Startup.Column.Location");

    public ICommand RefreshCommand { get; }

    public ICommand EnableCommand { get; }

    public ICommand DisableCommand { get; }

    public ICommand CopyCommandCommand { get; }

    public ICommand OpenLocationCommand { get; }

    public ICommand PropertiesCommand { get; }

    public ICommand OpenStartupFolderCommand { get; }

    public ICommand OpenWindowsStartupSettingsCommand { get; }

    /// <summary>
    /// The comparison with true treats a null selection as not toggleable.
    /// </summary>
    private bool CanToggleSelected => SelectedApp?.CanToggle == true;

    /// <summary>
    /// File.Exists is called on every read, including from CanExecute, so a file deleted after
    /// selection disables the path commands at the next requery.
    /// </summary>
    private bool HasExecutablePath =>
        SelectedApp is not null && !string.IsNullOrWhiteSpace(SelectedApp.ExecutablePath) && File.Exists(SelectedApp.ExecutablePath);

    /// <summary>
    /// The overlay brackets a synchronous Refresh; finally closes it even if the catalog throws,
    /// and with no catch here that exception reaches the caller.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            LoadingOverlay.Begin(
                "TaskManager.Startup.LoadingTitle",
                "TaskManager.Startup.LoadingStep");

            LoadingOverlay.Report(30, "TaskManager.Startup.LoadingStep");
            await Task.Run(() => { }).ConfigureAwait(true);
            Refresh();
            LoadingOverlay.Report(100, "Window.Loading.Step.Ready");
        }
        finally
        {
            LoadingOverlay.Complete();
        }
    }

    public void OnActivated()
    {
    }

    public void OnDeactivated()
    {
    }

    public void Dispose()
    {
    }

    private void Refresh()
    {
        // The command string is captured before Clear because the old row objects are discarded.
        var selectedCommand = SelectedApp?.Command;
        _apps.Clear();
        foreach (var entry in WindowsStartupAppsCatalog.ListAll())
        {
            _apps.Add(new WindowsStartupAppRow(entry));
        }

        // The view is refreshed before counting so the summary reflects the new rows under the
        // current search.
        _appsView.Refresh();
        UpdateSummary();

        // Reselects the first row whose command equals the old one case-insensitively; a blank old
        // command matches nothing. Otherwise it falls back to the first row in catalog order, not
        // in sorted view order, or to null when the list is empty.
        SelectedApp = _apps.FirstOrDefault(row => !string.IsNullOrWhiteSpace(selectedCommand)
                                                  && string.Equals(row.Command, selectedCommand, StringComparison.OrdinalIgnoreCase))
                      ?? _apps.FirstOrDefault();

        StatusMessage = Loc.Get("TaskManager.Startup.Refreshed");
    }

    private void SetSelectedEnabled(bool enabled)
    {
        if (SelectedApp is null)
        {
            return;
        }

        // The catalog is changed first; on failure its failure key, or a generic key when none is
        // given, is shown and the row stays unchanged.
        if (!WindowsStartupAppsCatalog.TrySetEnabled(SelectedApp.Entry, enabled, out var failureKey))
        {
            StatusMessage = Loc.Get(failureKey ?? "TaskManager.Startup.Error.CannotToggle");

            return;
        }

        // After a successful write the row updates, the view re-filters, and the summary is
        // recounted because the enabled count has changed.
        SelectedApp.ApplyEntryState();
        _appsView.Refresh();
        UpdateSummary();
        StatusMessage = enabled ? Loc.Get("TaskManager.Startup.Enabled") : Loc.Get("TaskManager.Startup.Disabled");
        // IsEnabled has flipped, which swaps which of Enable and Disable can run.
        RaiseCommandStates();
    }

    private void CopyCommand()
    {
        if (SelectedApp is null || string.IsNullOrWhiteSpace(SelectedApp.Command))
        {
            return;
        }

        // Any clipboard failure is reported as a generic unknown error.
        try
        {
            System.Windows.Clipboard.SetText(SelectedApp.Command);
            StatusMessage = Loc.Get("TaskManager.Startup.CommandCopied");
        }
        catch
        {
            StatusMessage = Loc.Get("TaskManager.Error.Unknown");
        }
    }

    private void OpenLocation()
    {
        if (!HasExecutablePath)
        {
            return;
        }

        try
        {
            // The null-forgiving operator rests on the HasExecutablePath check just above; a path
            // without a directory part returns without opening anything.
            var directory = Path.GetDirectoryName(SelectedApp!.ExecutablePath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return;
            }

            // Explorer's /select opens the containing folder with the file highlighted; the path
            // is quoted so that spaces survive, e.g. /select,"C:\Program Files\X\x.exe".
            var startInfo = new ProcessStartInfo("explorer.exe", "/select,\"" + SelectedApp.ExecutablePath + "\"")
            {
                UseShellExecute = true
            };
            Process.Start(startInfo);
        }
        catch
        {
            StatusMessage = Loc.Get("TaskManager.Error.PathMissing");
        }
    }

    private void ShowProperties()
    {
        if (!HasExecutablePath)
        {
            return;
        }

        // Shows an error message when the properties dialog cannot be opened.
        if (!ProcessWindowHelper.TryShowFileProperties(SelectedApp!.ExecutablePath))
        {
            StatusMessage = Loc.Get("TaskManager.Error.Properties");
        }
    }

    private static void OpenStartupFolder()
    {
        try
        {
            // This is the current user's Startup folder; if it does not exist, nothing opens.
            var path = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            if (!Directory.Exists(path))
            {
                return;
            }

            Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true
            });
        }
        catch
        {
            // best-effort helper action in UI
        }
    }

    private static void OpenWindowsStartupSettings()
    {
        try
        {
            // The ms-settings URI is resolved through shell execution, which is why
            // UseShellExecute is set.
            Process.Start(new ProcessStartInfo("ms-settings:startupapps")
            {
                UseShellExecute = true
            });
        }
        catch
        {
            // best-effort helper action in UI
        }
    }

    private bool FilterApp(object? item)
    {
        // Items that are not rows are hidden.
        if (item is not WindowsStartupAppRow row)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(_searchText))
        {
            return true;
        }

        // The search text is trimmed, so surrounding spaces do not prevent a match.
        var text = _searchText.Trim();
        return Contains(row.Name, text)
               || Contains(row.Publisher, text)
               || Contains(row.Command, text)
               || Contains(row.LocationDisplay, text)
               || Contains(row.StatusDisplay, text);
    }

    /// <summary>
    /// Unlike a plain null check, this also treats whitespace-only fields as non-matching, and it
    /// compares with the current culture ignoring case.
    /// </summary>
    private static bool Contains(string? haystack, string needle)
    {
        return !string.IsNullOrWhiteSpace(haystack)
               && haystack.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }

    private void UpdateSummary()
    {
        // Both counts cover only the visible rows, so when a search hides 2 of 5 rows and 2 of the
        // remaining 3 are enabled, the summary is formatted with 2 and 3.
        var total = _appsView.Cast<object>().Count();
        var enabled = _appsView.Cast<WindowsStartupAppRow>().Count(row => row.IsEnabled);
        SummaryText = Loc.Format("TaskManager.Startup.Summary", enabled, total);
    }

    /// <summary>
    /// The direct casts rely on the constructor creating all five of these commands as
    /// RelayCommand; the commands without a CanExecute predicate are not raised.
    /// </summary>
    private void RaiseCommandStates()
    {
        ((RelayCommand)EnableCommand).RaiseCanExecuteChanged();
        ((RelayCommand)DisableCommand).RaiseCanExecuteChanged();
        ((RelayCommand)CopyCommandCommand).RaiseCanExecuteChanged();
        ((RelayCommand)OpenLocationCommand).RaiseCanExecuteChanged();
        ((RelayCommand)PropertiesCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Docs-only: populates rows without touching the system startup registry (screenshot pipeline).
    /// </summary>
    internal void SeedScreenshotDemoData()
    {
        // Closes any running overlay, then replaces the rows with three fixed entries: two enabled
        // and one disabled, each with a different location.
        LoadingOverlay.Complete();
        _apps.Clear();
        _apps.Add(new WindowsStartupAppRow(new WindowsStartupAppEntry
        {
            Name = "SensorPulse",
            Publisher = "SensorPulse",
            Command = @"C:\Program Files\SensorPulse\SensorPulse.exe",
            LocationDisplay = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run",
            IsEnabled = true,
            CanToggle = true,
            Impact = StartupAppImpactLevel.Low,
            ExecutablePath = @"C:\Program Files\SensorPulse\SensorPulse.exe"
        }));

        // This entry is disabled, so selecting it enables the Enable command, and it lowers the
        // enabled count in the summary.
        _apps.Add(new WindowsStartupAppRow(new WindowsStartupAppEntry
        {
            Name = "Steam",
            Publisher = "Valve",
            Command = @"C:\Program Files (x86)\Steam\steam.exe -silent",
            LocationDisplay = Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            IsEnabled = false,
            CanToggle = true,
            Impact = StartupAppImpactLevel.Medium,
            ExecutablePath = @"C:\Program Files (x86)\Steam\steam.exe"
        }));

        _apps.Add(new WindowsStartupAppRow(new WindowsStartupAppEntry
        {
            Name = "OneDrive",
            Publisher = "Microsoft Corporation",
            Command = @"C:\Program Files\Microsoft OneDrive\OneDrive.exe /background",
            LocationDisplay = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run",
            IsEnabled = true,
            CanToggle = true,
            Impact = StartupAppImpactLevel.Low,
            ExecutablePath = @"C:\Program Files\Microsoft OneDrive\OneDrive.exe"
        }));

        // The view refresh and summary come before selection, matching the order used in Refresh.
        _appsView.Refresh();
        UpdateSummary();
        // Selects the first seeded row so the selection-dependent commands start out enabled.
        SelectedApp = _apps.FirstOrDefault();
    }
}

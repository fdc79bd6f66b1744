/*
 * Backs a page that lists the machine's TCP and UDP endpoints and lets the user filter and search
 * them, copy endpoints, and end or switch to the owning process. RefreshAsync fetches rows off the
 * UI thread and replaces the contents of the ObservableCollection. A ListCollectionView over that
 * collection applies FilterConnection and a three-key sort. Each filter or search setter refreshes
 * the view and then recomputes the summary, so the counts describe the visible rows rather than
 * the full list. Selection changes re-raise CanExecute on the commands that depend on the
 * selection.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.ViewModels;

/// <summary>
/// Network Connections page model.
/// </summary>
public sealed class TaskManagerNetworkConnectionsViewModel : ObservableObject
{
    /// <summary>
    /// Source list; only RefreshAsync writes it, and bindings reach it only through
    /// _connectionsView.
    /// </summary>
    private readonly ObservableCollection<NetworkConnectionRow> _connections = new();
    private readonly ListCollectionView _connectionsView;
    private string _searchText = string.Empty;
    private string _summaryText = string.Empty;
    private string _statusMessage = string.Empty;
    private bool _showListeningOnly;
    private bool _showTcp = true;
    private bool _showUdp = true;
    private NetworkConnectionRow? _selectedConnection;

    public LoadingOverlayController LoadingOverlay { get; } = new();

    public TaskManagerNetworkConnectionsViewModel()
    {
        // The filter runs for every row on each Refresh of the view, so any change to a flag or
        // the search text needs an explicit _connectionsView.Refresh to take effect.
        _connectionsView = new ListCollectionView(_connections)
        {
            Filter = FilterConnection
        };
        // Rows sort by protocol, then state, then process name, so all TCP rows come before UDP
        // rows and listeners group together within TCP.
        _connectionsView.SortDescriptions.Add(new SortDescription(nameof(NetworkConnectionRow.Protocol), ListSortDirection.Ascending));
        _connectionsView.SortDescriptions.Add(new SortDescription(nameof(NetworkConnectionRow.State), ListSortDirection.Ascending));
        _connectionsView.SortDescriptions.Add(new SortDescription(nameof(NetworkConnectionRow.ProcessName), ListSortDirection.Ascending));

        RefreshCommand = new RelayCommand(_ => Refresh());
        // EndProcess and OpenProcess share CanEndProcess, so both are disabled for rows without a
        // positive process id, while the copy commands only need a selection.
        EndProcessCommand = new RelayCommand(_ => EndProcess(), _ => CanEndProcess);
        CopyLocalEndpointCommand = new RelayCommand(_ => CopyText(SelectedConnection?.DisplayLocalEndpoint), _ => SelectedConnection is not null);
        CopyRemoteEndpointCommand = new RelayCommand(_ => CopyText(SelectedConnection?.DisplayRemoteEndpoint), _ => SelectedConnection is not null);
        OpenProcessCommand = new RelayCommand(_ => OpenProcess(), _ => CanEndProcess);
    }

    public ICollectionView Connections => _connectionsView;

    public string SearchText
    {
        get => _searchText;
        set
        {
            // SetProperty returns false when the value is unchanged, which skips a needless
            // re-filter and recount.
            if (!SetProperty(ref _searchText, value))
            {
                return;
            }

            // The view must be refreshed first because UpdateSummary counts whatever the view
            // currently exposes.
            _connectionsView.Refresh();
            UpdateSummary();
        }
    }

    public bool ShowListeningOnly
    {
        get => _showListeningOnly;
        set
        {
            if (!SetProperty(ref _showListeningOnly, value))
            {
                return;
            }

            _connectionsView.Refresh();
            UpdateSummary();
        }
    }

    public bool ShowTcp
    {
        get => _showTcp;
        set
        {
            if (!SetProperty(ref _showTcp, value))
            {
                return;
            }

            _connectionsView.Refresh();
            UpdateSummary();

            // Keeps at least one protocol visible: turning TCP off while UDP is already off sets
            // ShowUdp back on, whose setter refreshes and recounts again. ShowUdp mirrors this,
            // and the pair cannot recurse further because the re-enabled flag makes the both-off
            // test false.
            if (!_showTcp && !_showUdp)
            {
                ShowUdp = true;
            }
        }
    }

    public bool ShowUdp
    {
        get => _showUdp;
        set
        {
            if (!SetProperty(ref _showUdp, value))
            {
                return;
            }

            _connectionsView.Refresh();
            UpdateSummary();

            if (!_showTcp && !_showUdp)
            {
                ShowTcp = true;
            }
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

    public NetworkConnectionRow? SelectedConnection
    {
        get => _selectedConnection;
        set
        {
            if (!SetProperty(ref _selectedConnection, value))
            {
                return;
            }

            RaiseCommandStates();
        }
    }

    public string SearchToolTip => Loc.Get("TaskManager.Network.Search.ToolTip");

    public string RefreshLabel => Loc.Get("TaskManager.Refresh");

    public string EndProcessLabel => Loc.Get("TaskManager.EndTask");

    public string CopyLocalEndpointLabel => Loc.Get("TaskManager.Network.CopyLocal");

    public string CopyRemoteEndpointLabel => Loc.Get("TaskManager.Network.CopyRemote");

    public string OpenProcessLabel => Loc.Get("TaskManager.Network.OpenProcess");

    public string ShowListeningOnlyLabel => Loc.Get("TaskManager.Network.ListeningOnly");

    public string ShowTcpLabel => Loc.Get("TaskManager.Network.ShowTcp");

    public string ShowUdpLabel => Loc.Get("TaskManager.Network.ShowUdp");

    public string TableTitle => Loc.Get("TaskManager.Network.TableTitle");

    public ICommand RefreshCommand { get; }

    public ICommand EndProcessCommand { get; }

    public ICommand CopyLocalEndpointCommand { get; }

    public ICommand CopyRemoteEndpointCommand { get; }

    public ICommand OpenProcessCommand { get; }

    /// <summary>
    /// A process id of zero or less means the row has no owning process that can be acted on.
    /// </summary>
    private bool CanEndProcess => SelectedConnection is { ProcessId: > 0 };

    public async Task InitializeAsync()
    {
        // Loads only on the first call; later visits reload through OnActivated.
        if (_connections.Count == 0)
        {
            await RefreshAsync().ConfigureAwait(true);
        }
    }

    public void OnActivated()
    {
        Refresh();
    }

    private void Refresh()
    {
        // The task is discarded; RefreshAsync catches exceptions from its body and writes them to
        // StatusMessage.
        _ = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            LoadingOverlay.Begin(
                "TaskManager.Network.LoadingTitle",
                "TaskManager.Network.LoadingStep");

            // The overlay shows 20 percent while the fetch runs and 100 once the rows are in.
            LoadingOverlay.Report(20, "TaskManager.Network.LoadingStep");

            // Both protocols are always fetched; the view's filter applies the TCP and UDP flags,
            // so turning a protocol back on shows its rows without a new fetch.
            // ConfigureAwait(true) resumes on the UI thread, which the ObservableCollection and
            // its view require for the updates below.
            var rows = await Task.Run(() => NetworkConnectionService.ListConnections(true, true)).ConfigureAwait(true);

            // Each Add raises its own collection change, and the view filters and sorts each row
            // as it arrives.
            _connections.Clear();
            foreach (var row in rows)
            {
                _connections.Add(row);
            }

            UpdateSummary();
            // The status reports the full fetched count, which can be larger than the visible
            // count in the summary.
            StatusMessage = Loc.Format("TaskManager.Network.StatusLoaded", rows.Count);
            LoadingOverlay.Report(100, "Window.Loading.Step.Ready");
        }
        catch (Exception ex)
        {
            // On failure the previous rows stay in place and the summary is not recomputed.
            StatusMessage = ex.Message;
        }
        finally
        {
            // Complete runs on both success and failure, so the overlay is always taken down.
            LoadingOverlay.Complete();
        }
    }

    private bool FilterConnection(object? item)
    {
        // Items that are not rows are hidden.
        if (item is not NetworkConnectionRow row)
        {
            return false;
        }

        // Protocols are matched case-insensitively; a row whose protocol is neither TCP nor UDP
        // passes both protocol checks.
        if (string.Equals(row.Protocol, "TCP", StringComparison.OrdinalIgnoreCase) && !ShowTcp)
        {
            return false;
        }

        if (string.Equals(row.Protocol, "UDP", StringComparison.OrdinalIgnoreCase) && !ShowUdp)
        {
            return false;
        }

        // Listening-only applies to TCP rows alone: with it on, a TCP row in ESTABLISHED is
        // hidden, while every UDP row still shows whatever its state.
        if (_showListeningOnly &&
            string.Equals(row.Protocol, "TCP", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(row.State, "LISTEN", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(_searchText))
        {
            return true;
        }

        // The numeric fields are matched as plain substrings of their decimal text, so a search
        // for "44" matches local port 443 as well as process id 1440.
        var text = _searchText.Trim();
        return Contains(row.Protocol, text)
               || Contains(row.ProcessName, text)
               || Contains(row.DisplayProcess, text)
               || Contains(row.LocalAddress, text)
               || Contains(row.RemoteAddress, text)
               || Contains(row.State, text)
               || row.LocalPort.ToString().Contains(text)
               || row.RemotePort.ToString().Contains(text)
               || row.ProcessId.ToString().Contains(text);
    }

    /// <summary>
    /// A null or empty field never matches, and the comparison is ordinal and case-insensitive.
    /// </summary>
    private static bool Contains(string? haystack, string needle)
    {
        return !string.IsNullOrEmpty(haystack) &&
               haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void UpdateSummary()
    {
        // Enumerating the view yields only rows that pass the filter, so 10 visible rows with 4
        // established and 3 UDP give the counts 10, 4 and 3.
        var visibleCount = _connectionsView.Cast<NetworkConnectionRow>().Count();
        var establishedCount = _connectionsView.Cast<NetworkConnectionRow>()
            .Count(row => string.Equals(row.State, "ESTABLISHED", StringComparison.OrdinalIgnoreCase));
        var udpCount = _connectionsView.Cast<NetworkConnectionRow>()
            .Count(row => string.Equals(row.Protocol, "UDP", StringComparison.OrdinalIgnoreCase));

        SummaryText = Loc.Format("TaskManager.Network.SummaryExtended", visibleCount, establishedCount, udpCount);
    }

    private void EndProcess()
    {
        if (SelectedConnection is not { ProcessId: > 0 } selected)
        {
            return;
        }

        // Answering No leaves the process running and the status message unchanged.
        if (!Confirm(Loc.Format("TaskManager.Confirm.EndTask", selected.ProcessName, selected.ProcessId)))
        {
            return;
        }

        try
        {
            // The process is looked up again by id at click time, so a process that has already
            // exited raises an exception that ends up in StatusMessage.
            using var process = Process.GetProcessById(selected.ProcessId);
            process.Kill();
            StatusMessage = Loc.Get("TaskManager.Status.Ended");
            // The list is reloaded after the kill request so the rows reflect the new process
            // state.
            Refresh();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    private void OpenProcess()
    {
        if (SelectedConnection is not { ProcessId: > 0 } selected)
        {
            return;
        }

        try
        {
            using var process = Process.GetProcessById(selected.ProcessId);
            // Switching is attempted only when the process has a main window; otherwise nothing
            // happens and no message is set.
            if (process.MainWindowHandle != IntPtr.Zero)
            {
                _ = ProcessWindowHelper.TrySwitchToProcess(selected.ProcessId);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    private static void CopyText(string? text)
    {
        // Blank text leaves the clipboard as it is.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        System.Windows.Clipboard.SetText(text);
    }

    private static bool Confirm(string message)
    {
        // Only a Yes answer confirms; any other result counts as No.
        return System.Windows.MessageBox.Show(
                   message,
                   Loc.Get("TaskManager.Confirm.Title"),
                   System.Windows.MessageBoxButton.YesNo,
                   System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;
    }

    /// <summary>
    /// The as-casts skip any command that is not a RelayCommand; RefreshCommand has no CanExecute
    /// predicate, so it is not raised here.
    /// </summary>
    private void RaiseCommandStates()
    {
        (EndProcessCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CopyLocalEndpointCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CopyRemoteEndpointCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenProcessCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}

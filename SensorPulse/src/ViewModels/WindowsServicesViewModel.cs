/*
 * Presents installed Windows services as a filterable, sorted table with start, stop and restart
 * actions. WindowsServiceRow wraps one catalog entry and maps its status and start mode to
 * localized text and a severity. The view model loads the full list from WindowsServicesCatalog on
 * a worker thread, rebuilds the row collection on the UI thread and restores the previous
 * selection by name. A ListCollectionView over that collection applies the search filter and a
 * DisplayName sort. After any change to rows, search text or status, the view is refreshed, the
 * summary recounted and the command states re-raised.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.ViewModels
{
    /// <summary>Строка окна «Службы».</summary>
    public sealed class WindowsServiceRow : ObservableObject
    {
        /// <summary>
        /// The wrapped entry is shared. RefreshStatus writes into it, so any other holder of the
        /// same entry sees the new status.
        /// </summary>
        internal WindowsServiceEntry Entry { get; }

        public WindowsServiceRow(WindowsServiceEntry entry)
        {
            Entry = entry ?? throw new ArgumentNullException("entry");
        }

        public string ServiceName => Entry.ServiceName;

        public string DisplayName => Entry.DisplayName;

        public ServiceControllerStatus Status => Entry.Status;

        public string StartMode => Entry.StartMode ?? string.Empty;

        public string Account => Entry.Account ?? string.Empty;

        public string Description => Entry.Description ?? string.Empty;

        public string Path => Entry.Path ?? string.Empty;

        public int ProcessId => Entry.ProcessId;

        public string StatusDisplay => Loc.Get(GetStatusKey(Status));

        /// <summary>
        /// Running maps to Normal. StartPending, StopPending and Paused map to Warning. Stopped,
        /// PausePending, ContinuePending and any other value fall to Unknown.
        /// </summary>
        public SensorSeverity StatusSeverity
        {
            get
            {
                switch (Status)
                {
                    case ServiceControllerStatus.Running:
                        return SensorSeverity.Normal;
                    case ServiceControllerStatus.Stopped:
                        return SensorSeverity.Unknown;
                    case ServiceControllerStatus.StartPending:
                    case ServiceControllerStatus.StopPending:
                    case ServiceControllerStatus.Paused:
                        return SensorSeverity.Warning;
                    default:
                        return SensorSeverity.Unknown;
                }
            }
        }

        public string StartTypeDisplay => Loc.Get(GetStartModeKey(StartMode));

        /// <summary>
        /// A process id of 0 or less shows a dash.
        /// </summary>
        public string ProcessIdDisplay => ProcessId > 0 ? ProcessId.ToString() : "—";

        /// <summary>
        /// Updates the status in place instead of rebuilding the row, so the row object and any
        /// selection of it stay the same.
        /// </summary>
        public void RefreshStatus(ServiceControllerStatus status)
        {
            Entry.Status = status;
            OnPropertyChanged("Status");
            OnPropertyChanged("StatusDisplay");
        }

        private static string GetStatusKey(ServiceControllerStatus status)
        {
            switch (status)
            {
                case ServiceControllerStatus.Running:
                    return "TaskManager.Services.Status.Running";
                case ServiceControllerStatus.Stopped:
                    return "TaskManager.Services.Status.Stopped";
                case ServiceControllerStatus.Paused:
                    return "TaskManager.Services.Status.Paused";
                case ServiceControllerStatus.StartPending:
                    return "TaskManager.Services.Status.StartPending";
                case ServiceControllerStatus.StopPending:
                    return "TaskManager.Services.Status.StopPending";
                case ServiceControllerStatus.PausePending:
                    return "TaskManager.Services.Status.PausePending";
                case ServiceControllerStatus.ContinuePending:
                    return "TaskManager.Services.Status.ContinuePending";
                default:
                    return "TaskManager.Services.Status.Unknown";
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive after trimming. For example, " Manual " maps to
        /// Manual, while "auto" or "Boot" map to Unknown.
        /// </summary>
        private static string GetStartModeKey(string startMode)
        {
            if (string.IsNullOrWhiteSpace(startMode))
                return "TaskManager.Services.StartType.Unknown";

            switch (startMode.Trim())
            {
                case "Auto":
                    return "TaskManager.Services.StartType.Automatic";
                case "Manual":
                    return "TaskManager.Services.StartType.Manual";
                case "Disabled":
                    return "TaskManager.Services.StartType.Disabled";
                case "Automatic (Delayed Start)":
                case "Automatic (Delayed)":
                    return "TaskManager.Services.StartType.AutomaticDelayed";
                default:
                    return "TaskManager.Services.StartType.Unknown";
            }
        }
    }

    /// <summary>
    /// All changes to _services happen on the UI thread, either directly from commands or through
    /// Dispatcher.Invoke in RefreshCore.
    /// </summary>
    public sealed class TaskManagerServicesViewModel : ObservableObject
    {
        private readonly ObservableCollection<WindowsServiceRow> _services =
            new ObservableCollection<WindowsServiceRow>();
        private readonly ListCollectionView _servicesView;

        private string _searchText = string.Empty;
        private string _summaryText = string.Empty;
        private string _statusMessage = string.Empty;
        private WindowsServiceRow _selectedService;
        private bool _initialized;

        public LoadingOverlayController LoadingOverlay { get; } = new LoadingOverlayController();

        public TaskManagerServicesViewModel()
        {
            // The filter reads SearchText each time it runs, so the view has to be refreshed
            // whenever that text changes.
            _servicesView = new ListCollectionView(_services)
            {
                Filter = FilterService
            };
            // Sorting applies only to the view. _services itself keeps the order the catalog
            // returned.
            _servicesView.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));

            RefreshCommand = new RelayCommand(_ => Refresh());
            // These predicates depend on the selected row. RaiseCommandStates is called after
            // selection and status changes so the buttons re-check them.
            StartCommand = new RelayCommand(_ => StartSelected(), _ => CanStart);
            StopCommand = new RelayCommand(_ => StopSelected(), _ => CanStop);
            RestartCommand = new RelayCommand(_ => RestartSelected(), _ => CanRestart);
            OpenServicesConsoleCommand = new RelayCommand(_ => OpenServicesConsole());
            CopyPathCommand = new RelayCommand(_ => CopyPath(), _ => HasPath);
            OpenLocationCommand = new RelayCommand(_ => OpenLocation(), _ => HasExecutablePath);

            TableTitle = Loc.Get("TaskManager.Services.TableTitle");
        }

        public ICollectionView Services => _servicesView;

        public string TableTitle { get; }

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                // An unchanged value returns early and skips a filter pass over every row.
                if (!SetProperty(ref _searchText, value))
                    return;

                _servicesView.Refresh();
                UpdateSummary();
            }
        }

        public string SummaryText
        {
            get { return _summaryText; }
            private set { SetProperty(ref _summaryText, value); }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            private set { SetProperty(ref _statusMessage, value); }
        }

        public WindowsServiceRow SelectedService
        {
            get { return _selectedService; }
            set
            {
                if (!SetProperty(ref _selectedService, value))
                    return;

                RaiseCommandStates();
            }
        }

        public string SearchToolTip => Loc.Get("TaskManager.Services.Search.ToolTip");

        public string RefreshLabel => Loc.Get("TaskManager.Refresh");

        public string StartLabel => Loc.Get("TaskManager.Services.Start");

        public string StopLabel => Loc.Get("TaskManager.Services.Stop");

        public string RestartLabel => Loc.Get("TaskManager.Services.Restart");

        public string OpenServicesConsoleLabel => Loc.Get("TaskManager.Services.OpenConsole");

        public string CopyPathLabel => Loc.Get("TaskManager.CopyPath");

        public string OpenLocationLabel => Loc.Get("TaskManager.OpenLocation");

        public ICommand RefreshCommand { get; }

        public ICommand StartCommand { get; }

        public ICommand StopCommand { get; }

        public ICommand RestartCommand { get; }

        public ICommand OpenServicesConsoleCommand { get; }

        public ICommand CopyPathCommand { get; }

        public ICommand OpenLocationCommand { get; }

        /// <summary>
        /// Any status other than Running allows Start, including StartPending and Paused.
        /// </summary>
        private bool CanStart => SelectedService != null && SelectedService.Status != ServiceControllerStatus.Running;

        /// <summary>
        /// Stop is offered for Running, Paused and the other pending states, but not once the
        /// service is Stopped or already stopping.
        /// </summary>
        private bool CanStop =>
            SelectedService != null &&
            SelectedService.Status != ServiceControllerStatus.Stopped &&
            SelectedService.Status != ServiceControllerStatus.StopPending;

        private bool CanRestart => SelectedService != null;

        private bool HasPath => SelectedService != null && !string.IsNullOrWhiteSpace(SelectedService.Path);

        /// <summary>
        /// Checks the disk on every evaluation, so Open Location is enabled only while the
        /// extracted executable exists.
        /// </summary>
        private bool HasExecutablePath
        {
            get
            {
                if (!HasPath)
                    return false;

                string executable = ExtractExecutablePath(SelectedService.Path);
                return !string.IsNullOrWhiteSpace(executable) && File.Exists(executable);
            }
        }

        /// <summary>
        /// _initialized is set only after a successful load, so an exception leaves it false and a
        /// later call retries. The overlay is closed either way.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (_initialized)
                return;

            try
            {
                LoadingOverlay.Begin("TaskManager.Services.LoadingTitle", "TaskManager.Services.LoadingStep");
                LoadingOverlay.Report(30, "TaskManager.Services.LoadingStep");
                // ListAll runs on a worker thread, and RefreshCore marshals the collection rebuild
                // to the UI thread itself.
                await Task.Run(RefreshCore).ConfigureAwait(true);
                LoadingOverlay.Report(100, "Window.Loading.Step.Ready");
                _initialized = true;
            }
            finally
            {
                LoadingOverlay.Complete();
            }
        }

        /// <summary>
        /// The first call starts loading without awaiting it. Later calls refresh synchronously on
        /// the calling thread.
        /// </summary>
        public void RefreshIfNeeded()
        {
            if (!_initialized)
            {
                _ = InitializeAsync();
                return;
            }

            Refresh();
        }

        private void Refresh()
        {
            RefreshCore();
            StatusMessage = Loc.Get("TaskManager.Services.Refreshed");
        }

        private void RefreshCore()
        {
            // The selected name is captured before the rows are replaced, because the old row
            // objects are discarded.
            string selectedName = SelectedService?.ServiceName;
            IReadOnlyList<WindowsServiceEntry> entries = WindowsServicesCatalog.ListAll();

            Action update = () =>
            {
                _services.Clear();
                foreach (WindowsServiceEntry entry in entries)
                {
                    _services.Add(new WindowsServiceRow(entry));
                }

                _servicesView.Refresh();
                UpdateSummary();
                // Restores the row with the same service name, compared case-insensitively.
                // Otherwise it picks the first row in catalog order (not sorted view order), or
                // null when the list is empty. Assigning the property also re-raises command
                // states.
                SelectedService = _services.FirstOrDefault(row =>
                    !string.IsNullOrWhiteSpace(selectedName) &&
                    string.Equals(row.ServiceName, selectedName, StringComparison.OrdinalIgnoreCase)) ??
                    _services.FirstOrDefault();
            };

            // On the UI thread, for example when called from Refresh, the update runs directly.
            // From the worker thread it goes through a synchronous Invoke. With no
            // Application.Current the rows are not updated.
            if (Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                update();
                return;
            }

            Application.Current?.Dispatcher.Invoke(update);
        }

        private void StartSelected()
        {
            if (SelectedService == null)
                return;

            string error;
            if (!WindowsServicesCatalog.TryStart(SelectedService.ServiceName, out error))
            {
                // The catalog's error text is used as a localization key. A null error falls back
                // to a generic start-failure key.
                StatusMessage = Loc.Get(error ?? "TaskManager.Services.Error.StartFailed");
                return;
            }

            // Re-reads the real status after a successful call rather than assuming Running, so
            // the row, summary and buttons follow the service.
            RefreshSelectedStatus();
            StatusMessage = Loc.Get("TaskManager.Services.Started");
        }

        private void StopSelected()
        {
            if (SelectedService == null)
                return;

            string error;
            if (!WindowsServicesCatalog.TryStop(SelectedService.ServiceName, out error))
            {
                StatusMessage = Loc.Get(error ?? "TaskManager.Services.Error.StopFailed");
                return;
            }

            RefreshSelectedStatus();
            StatusMessage = Loc.Get("TaskManager.Services.Stopped");
        }

        private void RestartSelected()
        {
            if (SelectedService == null)
                return;

            string error;
            if (!WindowsServicesCatalog.TryRestart(SelectedService.ServiceName, out error))
            {
                StatusMessage = Loc.Get(error ?? "TaskManager.Services.Error.RestartFailed");
                return;
            }

            RefreshSelectedStatus();
            StatusMessage = Loc.Get("TaskManager.Services.Restarted");
        }

        /// <summary>
        /// If the status query returns nothing, the row keeps its old status, but the view, summary
        /// and command states are still refreshed.
        /// </summary>
        private void RefreshSelectedStatus()
        {
            if (SelectedService == null)
                return;

            ServiceControllerStatus? status = WindowsServicesCatalog.TryGetStatus(SelectedService.ServiceName);
            if (status.HasValue)
                SelectedService.RefreshStatus(status.Value);

            _servicesView.Refresh();
            UpdateSummary();
            RaiseCommandStates();
        }

        private void OpenServicesConsole()
        {
            try
            {
                // UseShellExecute lets the shell open the .msc file through its file association.
                // Any launch failure becomes the generic error message.
                Process.Start(new ProcessStartInfo("services.msc") { UseShellExecute = true });
            }
            catch
            {
                StatusMessage = Loc.Get("TaskManager.Error.Unknown");
            }
        }

        private void CopyPath()
        {
            if (!HasPath)
                return;

            try
            {
                Clipboard.SetText(SelectedService.Path);
                StatusMessage = Loc.Get("TaskManager.Status.PathCopied");
            }
            catch
            {
                StatusMessage = Loc.Get("TaskManager.Error.Unknown");
            }
        }

        private void OpenLocation()
        {
            string executable = ExtractExecutablePath(SelectedService?.Path);
            if (string.IsNullOrWhiteSpace(executable))
                return;

            try
            {
                // explorer.exe with /select opens the containing folder with the file highlighted.
                // The path is quoted so that spaces survive.
                Process.Start("explorer.exe", "/select,\"" + executable + "\"");
            }
            catch
            {
                StatusMessage = Loc.Get("TaskManager.Error.Unknown");
            }
        }

        /// <summary>
        /// Items that are not rows are hidden. The trimmed query is a case-insensitive substring
        /// test on display name, service name, description and path. For example, " spool " becomes
        /// "spool" and can match any of the four.
        /// </summary>
        private bool FilterService(object item)
        {
            WindowsServiceRow row = item as WindowsServiceRow;
            if (row == null)
                return false;

            string query = SearchText?.Trim();
            if (string.IsNullOrEmpty(query))
                return true;

            return (row.DisplayName != null && row.DisplayName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (row.ServiceName != null && row.ServiceName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (row.Description != null && row.Description.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (row.Path != null && row.Path.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Running counts every row regardless of the filter, while shown counts what the filtered
        /// view yields. For example, 250 services with 110 running and 12 matching the search pass
        /// 110 and 12.
        /// </summary>
        private void UpdateSummary()
        {
            int running = _services.Count(row => row.Status == ServiceControllerStatus.Running);
            int shown = 0;
            foreach (object item in _servicesView)
            {
                shown++;
            }

            SummaryText = Loc.Format("TaskManager.Services.Summary", running, shown);
        }

        private void RaiseCommandStates()
        {
            (StartCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (StopCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (RestartCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CopyPathCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (OpenLocationCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Returns the executable part of a command line: a leading quoted segment, or else
        /// everything before the first space. A quoted "C:\Svc\a b.exe" followed by -k x yields
        /// C:\Svc\a b.exe, while C:\Svc\a.exe -k x yields C:\Svc\a.exe. An unquoted path containing
        /// a space is cut at that space.
        /// </summary>
        private static string ExtractExecutablePath(string rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
                return string.Empty;

            string value = rawPath.Trim();
            if (value.StartsWith("\"", StringComparison.Ordinal))
            {
                int closingQuote = value.IndexOf('"', 1);
                // closingQuote is -1 when there is no closing quote and 1 for an empty pair. Both
                // cases fall through to trimming quotes from the whole string, so "C:\a.exe with
                // no closing quote becomes C:\a.exe.
                if (closingQuote > 1)
                    return value.Substring(1, closingQuote - 1);

                return value.Trim('"');
            }

            int space = value.IndexOf(' ');
            return space > 0 ? value.Substring(0, space) : value;
        }
    }
}

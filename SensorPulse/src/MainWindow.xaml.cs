/*
 * Code-behind of the main window that ties the MainViewModel to its sections, dialogs and keyboard
 * shortcuts. The constructor binds the view model, hooks its PropertyChanged, report-refresh and
 * alert events, and sets up placement, localization, tray and hotkey; OnClosed removes those hooks
 * and detaches each section. Property changes on the view model decide which embedded section is
 * attached, activated or deactivated and when the system report is rebuilt. Child windows are
 * created on demand with this window as owner, and new critical alerts reach the tray through
 * ShowBalloon.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SensorPulse.Controls;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Models;
using SensorPulse.ViewModels;

namespace SensorPulse
{
    /// <summary>
    /// The main window: sections Sensors, Programs, Tools, Task manager and System report bound to
    /// the MainViewModel, the window buttons, keyboard shortcuts, and (MainWindow.Tray.cs) the tray
    /// icon and the overlay hotkey.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string PlacementId = "MainWindow";

        private readonly MainViewModel _viewModel;
        private SettingsWindow _settingsWindow;
        private bool _toolsAttached;
        private bool _taskManagerAttached;

        public MainWindow(MainViewModel viewModel)
        {
            // InitializeComponent must run first, because the named sections used below exist only
            // after it.
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;

            // These are static hooks, so the expanded state of group headers is read from and
            // saved to this view model.
            GroupExpanderBehavior.StateProvider = viewModel.GetGroupExpanded;
            GroupExpanderBehavior.StatePersister = viewModel.SetGroupExpanded;
            SystemReportSection.Attach(viewModel);
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
            viewModel.SystemReportRefreshRequested += OnSystemReportRefreshRequested;
            viewModel.Alerts.CollectionChanged += OnAlertsChanged;

            // Placement is saved on close here and restored in OnLoaded under the same
            // PlacementId.
            WindowPlacementHelper.AttachSaveOnClose(this, PlacementId);
            LocalizationService.ApplyToWindow(this);
            CreateTrayIcon();
            // Registration waits for SourceInitialized because the window handle does not exist
            // yet in the constructor.
            SourceInitialized += (_, _) => RegisterOverlayHotkey();
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        /// <summary>
        /// False when the settings window was never opened or has closed, since its Closed handler
        /// clears the field.
        /// </summary>
        public bool IsSettingsWindowOpen => _settingsWindow != null && _settingsWindow.IsVisible;

        /// <summary>Opens the settings window on a page ("monitoring", "data", "appearance" …), or brings it forward.</summary>
        public void ShowSettingsWindow(string pageKey)
        {
            if (_settingsWindow == null)
            {
                _settingsWindow = new SettingsWindow(_viewModel) { Owner = this };
                // Clearing the field on close makes the next call build a new window instead of
                // reusing a closed one.
                _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            }

            // The page is selected before Show, so the window appears on the requested page.
            _settingsWindow.ShowPage(pageKey);
            if (!_settingsWindow.IsVisible)
                _settingsWindow.Show();
            _settingsWindow.Activate();
        }

        public void OpenSettingsWindowForScreenshot()
        {
            ShowSettingsWindow("monitoring");
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            WindowPlacementHelper.TryRestore(this, PlacementId);
            WindowThemeHelper.Attach(this);
            // Fire-and-forget: the task is discarded, so loading does not wait for the update
            // check.
            _ = ShowReleaseNotificationsAsync();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // Unhooks the three view-model handlers added in the constructor, so the view model no
            // longer calls into the closed window.
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.SystemReportRefreshRequested -= OnSystemReportRefreshRequested;
            _viewModel.Alerts.CollectionChanged -= OnAlertsChanged;
            SystemReportSection.Detach();
            ToolsSection.Detach();
            TaskManagerSection.Detach();
            // Hotkey and tray teardown come last; DisposeTrayIcon also detaches the language
            // handler.
            UnregisterOverlayHotkey();
            DisposeTrayIcon();
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(MainViewModel.ShowToolsSection):
                    // Example: the first switch to Tools attaches and initializes its view model,
                    // then activates it; later switches only activate, and leaving the section
                    // calls deactivate.
                    SyncEmbeddedSection(_viewModel.ShowToolsSection, ref _toolsAttached,
                        () => { ToolsSection.Attach(_viewModel.ToolsViewModel, this); _ = _viewModel.ToolsViewModel.InitializeAsync(); },
                        ToolsSection.OnSectionActivated, ToolsSection.OnSectionDeactivated);
                    break;
                case nameof(MainViewModel.ShowTaskManagerSection):
                    SyncEmbeddedSection(_viewModel.ShowTaskManagerSection, ref _taskManagerAttached,
                        () => { TaskManagerSection.Attach(_viewModel.TaskManagerViewModel, this); _ = _viewModel.TaskManagerViewModel.InitializeAsync(); },
                        TaskManagerSection.OnSectionActivated, TaskManagerSection.OnSectionDeactivated);
                    break;
                case nameof(MainViewModel.ShowSystemReportSection):
                    // The report is refreshed each time the section becomes visible, not when it
                    // is hidden.
                    if (_viewModel.ShowSystemReportSection)
                        _ = RefreshSystemReportAsync();
                    break;
                case nameof(MainViewModel.TrayStatusText):
                    // Keeps the tray tooltip in step with the view model's status text.
                    UpdateTrayText();
                    break;
            }
        }

        private void OnSystemReportRefreshRequested(object sender, EventArgs e) => _ = RefreshSystemReportAsync();

        /// <summary>The report is built from fresh data on each visit and when the section is chosen again.</summary>
        private async Task RefreshSystemReportAsync()
        {
            // Source data is refreshed before the section is asked to display the report.
            await _viewModel.RefreshSystemReportSourceAsync();
            await SystemReportSection.EnsureReportDisplayedAsync();
        }

        /// <summary>An embedded section gets its view model, and loads it, on the first visit and is told when it shows or hides.</summary>
        private static void SyncEmbeddedSection(bool shown, ref bool attached, Action attach, Action activate, Action deactivate)
        {
            if (shown)
            {
                // attach runs once; the flag is set right after, so it never runs again for this
                // window.
                if (!attached)
                    attach();
                attached = true;
                // activate runs on every show, including the first one right after attach.
                activate();
            }
            else if (attached)
            {
                // A section that was never attached is not deactivated, so hiding an unvisited
                // section does nothing.
                deactivate();
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Checks only the Control bit, so Ctrl+Shift+H or Ctrl+Alt+F also match the shortcuts
            // below.
            var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            // F1 opens help for the visible section as chosen by GetHelpTopic.
            if (e.Key == Key.F1)
                HelpService.ShowHelp(GetHelpTopic(), this);
            else if (ctrl && e.Key == Key.H && !_viewModel.ShowToolsSection) // the tools editor uses Ctrl+H for replace
                OpenHistory(null);
            else if (ctrl && e.Key == Key.F && _viewModel.ShowSensorsSection)
                SensorSearchBox.Focus();
            else if (e.Key == Key.Escape && SensorSearchBox.IsKeyboardFocusWithin)
                _viewModel.ClearSearchCommand.Execute(null);
            else
            {
                // Unmatched keys go to the base handler and stay unhandled, so controls still
                // receive them.
                base.OnPreviewKeyDown(e);
                return;
            }

            // Matched shortcuts are marked handled so the focused control does not also process
            // them.
            e.Handled = true;
        }

        private string GetHelpTopic()
        {
            // The first section flag that is true wins; with none set, the dashboard topic is
            // used.
            if (_viewModel.ShowProgramsSection)
                return "main-programs";
            if (_viewModel.ShowToolsSection)
                return "tools";
            if (_viewModel.ShowTaskManagerSection)
                return "task-manager";
            if (_viewModel.ShowSystemReportSection)
                return "system-report";
            return "main-dashboard";
        }

        /// <summary>Opens the history, on one sensor when an identifier is given.</summary>
        private void OpenHistory(string sensorIdentifier)
        {
            // History opens only if it is available and access is granted; this window is passed
            // to TryEnsureHistoryAccess.
            if (!_viewModel.IsHistoryAvailable || !_viewModel.TryEnsureHistoryAccess(this))
                return;

            // A null identifier opens the general history; each call opens a new, non-modal
            // window.
            new HistoryWindow(_viewModel.CreateHistoryViewModel(sensorIdentifier)) { Owner = this }.Show();
        }

        private void OnHistoryClick(object sender, RoutedEventArgs e) => OpenHistory(null);

        private void OnSqlAdminClick(object sender, RoutedEventArgs e)
        {
            // Each click opens a new non-modal window with a fresh view model from the main view
            // model.
            new SqlAdminWindow(_viewModel.CreateSqlAdminViewModel()) { Owner = this }.Show();
        }

        private void OnSnmpMonitorClick(object sender, RoutedEventArgs e)
        {
            // Each click opens a new non-modal window with a fresh view model from the main view
            // model.
            new SnmpMonitorWindow(_viewModel.CreateSnmpMonitorViewModel()) { Owner = this }.Show();
        }

        private void OnSettingsClick(object sender, RoutedEventArgs e) => ShowSettingsWindow(null);

        private void OnHelpClick(object sender, RoutedEventArgs e) => HelpService.ShowHelp(GetHelpTopic(), this);

        private void OnAlertClick(object sender, RoutedEventArgs e)
        {
            // OpenHistory is passed so the alert dialog can open a sensor's history; the dialog is
            // modal.
            if ((sender as FrameworkElement)?.DataContext is ActiveAlertViewModel alert)
                new AlertDetailWindow(alert, OpenHistory) { Owner = this }.ShowDialog();
        }

        /// <summary>A double-click on a sensor tile opens its history.</summary>
        private void OnSensorTileMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the second click of a double-click opens history; single clicks do nothing
            // here.
            if (e.ClickCount == 2 && (sender as FrameworkElement)?.DataContext is SensorViewModel sensor)
                OpenHistory(sensor.Identifier);
        }

        private void OnProgramDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var command = _viewModel.LaunchProgramCommand;
            // SelectedItem is null when nothing is selected, and the command runs only when it can
            // execute on that item.
            var app = ProgramsGrid.SelectedItem;
            if (app != null && command.CanExecute(app))
                command.Execute(app);
        }

        /// <summary>A new critical alert shows a tray balloon while the window is not in front.</summary>
        private void OnAlertsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only additions count, and only while the window is not active and the critical-alert
            // notice setting is on.
            if (e.Action != NotifyCollectionChangedAction.Add || IsActive || !_viewModel.NotifyOnCriticalAlerts)
                return;

            // Non-critical alerts in the same batch are skipped; each critical one gets its own
            // balloon with no click action, which also clears any earlier balloon action.
            foreach (var alert in e.NewItems.OfType<ActiveAlertViewModel>().Where(a => a.Severity == SensorSeverity.Critical))
                ShowBalloon(Loc.Format("Tray.Balloon.CriticalTitle", alert.SensorName), alert.Message, Services.TrayNotificationIcon.Error, null);
        }
    }
}

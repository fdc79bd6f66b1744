/*
 * Code-behind for a WPF tools panel that wires a ToolsViewModel to its grids, splitters, context
 * menus, editor shortcuts and a WinForms-hosted GPU 3D preview. Attach binds the view model, and
 * setup runs in InitializeAfterAttach, called by Attach when the control is already loaded or by
 * the Loaded handler otherwise. That setup restores persisted splitter sizes, localizes grid
 * headers and creates the preview control once. Detach saves layout sizes, releases the preview
 * and, when the control owns the view model, disposes it. While _viewModel is null, the handlers
 * that use it return early.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Models;
using SensorPulse.ViewModels;
using SensorPulse.Services;
using WinFormsControl = System.Windows.Forms.Control;
using WinFormsHost = System.Windows.Forms.Integration.WindowsFormsHost;

namespace SensorPulse.Controls;

public partial class ToolsView : UserControl
{
    /// <summary>
    /// Registered with a default of false; the code here reads and writes it only through the
    /// IsEmbedded wrapper.
    /// </summary>
    public static readonly DependencyProperty IsEmbeddedProperty =
        DependencyProperty.Register(nameof(IsEmbedded), typeof(bool), typeof(ToolsView), new PropertyMetadata(false));

    /// <summary>
    /// Pixel width of the collapsed benchmark history rail, also used as the lower bound in
    /// PersistBenchmarkHistoryPanel so a collapsed width is never saved as the expanded one.
    /// </summary>
    private const double BenchmarkHistoryRailWidth = 36;

    /// <summary>
    /// Null before Attach and after Detach.
    /// </summary>
    private ToolsViewModel? _viewModel;
    /// <summary>
    /// Explicit owner from Attach; GetOwnerWindow falls back to the window that contains this
    /// control when it is null.
    /// </summary>
    private Window? _ownerWindow;
    /// <summary>
    /// When true, Unloaded calls Detach and Detach disposes the view model, so this control owns
    /// the view model's lifetime.
    /// </summary>
    private bool _disposeOnUnload;

    public ToolsView()
    {
        InitializeComponent();
        Loaded += OnToolsViewLoaded;
        Unloaded += OnToolsViewUnloaded;
    }

    public bool IsEmbedded
    {
        get => (bool)GetValue(IsEmbeddedProperty);
        set => SetValue(IsEmbeddedProperty, value);
    }

    /// <summary>
    /// A second call is ignored while a view model is attached, so Detach must run first to switch
    /// view models. A null view model throws before any field changes.
    /// </summary>
    public void Attach(ToolsViewModel viewModel, Window? ownerWindow, bool disposeOnUnload = false)
    {
        if (_viewModel != null)
            return;

        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _ownerWindow = ownerWindow;
        _disposeOnUnload = disposeOnUnload;
        DataContext = viewModel;
        viewModel.SetOwnerWindow(ownerWindow ?? Window.GetWindow(this));
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Focus requests are queued at Input priority rather than run inline, so the find box gets
        // focus after pending binding and layout work has made it visible.
        viewModel.RequestEditorFindFocus = () => Dispatcher.BeginInvoke(FocusEditorFindInput, System.Windows.Threading.DispatcherPriority.Input);
        viewModel.RequestEditorFindFolderFocus = () => Dispatcher.BeginInvoke(FocusEditorFindFolderInput, System.Windows.Threading.DispatcherPriority.Input);
        viewModel.Gpu3DIdlePreviewRequested += OnGpu3DIdlePreviewRequested;
        viewModel.Gpu3DIdlePreviewReleased += OnGpu3DIdlePreviewReleased;
        // If the control is not loaded yet, OnToolsViewLoaded performs the same initialization
        // later.
        if (IsLoaded)
            InitializeAfterAttach();
    }

    /// <summary>
    /// The layout is persisted while _viewModel is still set, because PersistBenchmarkHistoryPanel
    /// returns early when it is null.
    /// </summary>
    public void Detach()
    {
        if (_viewModel == null)
            return;

        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel.Gpu3DIdlePreviewRequested -= OnGpu3DIdlePreviewRequested;
        _viewModel.Gpu3DIdlePreviewReleased -= OnGpu3DIdlePreviewReleased;
        PersistStorageSplitter();
        PersistBenchmarkHistoryPanel();
        ReleaseGpu3DPreviewControl();
        // Disposal happens only for an owned view model; a shared one is left running for its
        // other users.
        if (_disposeOnUnload)
            _viewModel.Dispose();
        _viewModel = null;
        _ownerWindow = null;
    }

    public void OnSectionActivated()
    {
        _viewModel?.OnActivated();
    }

    public void OnSectionDeactivated()
    {
        _viewModel?.OnDeactivated();
    }

    private Window? GetOwnerWindow()
    {
        // Window.GetWindow returns null when the control is not in a window, so callers must
        // handle a null owner.
        return _ownerWindow ?? Window.GetWindow(this);
    }

    /// <summary>
    /// Applies the saved drives row height as a fixed pixel size, then pins the grid to it.
    /// </summary>
    private void RestoreStorageSplitter()
    {
        if (StorageDrivesRow == null)
            return;

        var height = ToolsUiSettingsStore.LoadStorageDrivesRowHeight();
        StorageDrivesRow.Height = new GridLength(height, GridUnitType.Pixel);
        SyncStorageDrivesGridHeight();
    }

    /// <summary>
    /// An absolute row height is saved as is. For star or auto rows the measured height is used
    /// instead, skipped when it is 0 (not laid out yet) so an unmeasured row does not overwrite the
    /// stored value.
    /// </summary>
    private void PersistStorageSplitter()
    {
        if (StorageDrivesRow == null)
            return;

        if (StorageDrivesRow.Height.IsAbsolute)
        {
            ToolsUiSettingsStore.SaveStorageDrivesRowHeight(StorageDrivesRow.Height.Value);
            return;
        }

        if (StorageDrivesRow.ActualHeight > 0)
            ToolsUiSettingsStore.SaveStorageDrivesRowHeight(StorageDrivesRow.ActualHeight);
    }

    private void OnStorageSplitterDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        SyncStorageDrivesGridHeight();
        PersistStorageSplitter();
    }

    private void OnStorageLayoutGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        SyncStorageDrivesGridHeight();
    }

    /// <summary>
    /// Pins both Height and MaxHeight of the drives grid to the row's actual height, so the grid
    /// stays inside the row instead of growing with its items. Example: a 240 px row gives Height =
    /// MaxHeight = 240. Before the first layout ActualHeight is 0 and nothing changes.
    /// </summary>
    private void SyncStorageDrivesGridHeight()
    {
        if (StorageDrivesRow == null || StorageDrivesGrid == null)
            return;

        var height = StorageDrivesRow.ActualHeight;
        if (height <= 0)
            return;

        StorageDrivesGrid.Height = height;
        StorageDrivesGrid.MaxHeight = height;
    }

    /// <summary>
    /// Opens properties for the selected drive and marks the event handled; double-clicks with no
    /// StorageDriveRow selected do nothing.
    /// </summary>
    private void OnStorageDrivesMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel == null || sender is not System.Windows.Controls.DataGrid grid)
            return;

        var drive = grid.SelectedItem as StorageDriveRow;
        if (drive == null)
            return;

        _viewModel.OpenStorageDriveProperties(drive);
        e.Handled = true;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ToolsViewModel.IsBenchmarkHistoryExpanded))
            ApplyBenchmarkHistoryPanelLayout();
    }

    private void RestoreBenchmarkHistoryPanel()
    {
        ApplyBenchmarkHistoryPanelLayout();
    }

    /// <summary>
    /// Expanded: 6 px splitter, width limited to 260 to 800 px, saved width restored. A saved 1000
    /// px ends up at 800 px because of MaxWidth. Collapsed: splitter hidden and min, max and width
    /// all set to the rail width, so the column cannot be dragged.
    /// </summary>
    private void ApplyBenchmarkHistoryPanelLayout()
    {
        if (BenchmarkHistoryColumn == null || BenchmarkHistorySplitterColumn == null || _viewModel == null)
            return;

        if (_viewModel.IsBenchmarkHistoryExpanded)
        {
            BenchmarkHistorySplitterColumn.Width = new GridLength(6);
            BenchmarkHistoryColumn.MinWidth = 260;
            BenchmarkHistoryColumn.MaxWidth = 800;
            var width = ToolsUiSettingsStore.LoadBenchmarkHistoryColumnWidth();
            BenchmarkHistoryColumn.Width = new GridLength(width, GridUnitType.Pixel);
        }
        else
        {
            BenchmarkHistorySplitterColumn.Width = new GridLength(0);
            BenchmarkHistoryColumn.MinWidth = BenchmarkHistoryRailWidth;
            BenchmarkHistoryColumn.MaxWidth = BenchmarkHistoryRailWidth;
            BenchmarkHistoryColumn.Width = new GridLength(BenchmarkHistoryRailWidth, GridUnitType.Pixel);
        }
    }

    /// <summary>
    /// Saves only while expanded, so the 36 px rail width never replaces the user's panel width.
    /// Star or auto widths fall back to the measured width, and only when it exceeds the rail
    /// width.
    /// </summary>
    private void PersistBenchmarkHistoryPanel()
    {
        if (BenchmarkHistoryColumn == null || _viewModel == null || !_viewModel.IsBenchmarkHistoryExpanded)
            return;

        if (BenchmarkHistoryColumn.Width.IsAbsolute)
        {
            ToolsUiSettingsStore.SaveBenchmarkHistoryColumnWidth(BenchmarkHistoryColumn.Width.Value);
            return;
        }

        if (BenchmarkHistoryColumn.ActualWidth > BenchmarkHistoryRailWidth)
            ToolsUiSettingsStore.SaveBenchmarkHistoryColumnWidth(BenchmarkHistoryColumn.ActualWidth);
    }

    private void OnBenchmarkHistorySplitterDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        PersistBenchmarkHistoryPanel();
    }

    /// <summary>
    /// The control is taken out of the host before it is stopped and disposed. Errors are logged,
    /// not thrown, so Detach still clears its fields.
    /// </summary>
    private void ReleaseGpu3DPreviewControl()
    {
        if (Gpu3DPreviewHost?.Child is not GpuStressGlControl control)
            return;

        try
        {
            Gpu3DPreviewHost.Child = null;
            control.StopPreview();
            control.Dispose();
        }
        catch (Exception ex)
        {
            ApplicationLogger.LogWarning($"GPU 3D preview cleanup failed: {ex.Message}", nameof(ToolsView));
        }
    }

    private void OnToolsViewLoaded(object sender, RoutedEventArgs e)
    {
        // Removing before adding keeps a single subscription when Loaded fires again after the
        // control re-enters the visual tree. The event is static, so the Unloaded handler removes
        // it to keep the service from holding this control.
        LocalizationService.LanguageChanged -= OnLanguageChanged;
        LocalizationService.LanguageChanged += OnLanguageChanged;

        if (_viewModel == null)
            return;

        InitializeAfterAttach();
    }

    /// <summary>
    /// May run on every load, so splitter sizes and headers are reapplied each time, while the
    /// Child check keeps more than one preview control from being created. The visibility handler
    /// is added only in the creation branch, once per created control. If creating the preview
    /// throws, a warning is logged and the rest of the panel stays usable without it.
    /// </summary>
    private void InitializeAfterAttach()
    {
        RestoreStorageSplitter();
        RestoreBenchmarkHistoryPanel();
        ApplyStorageLocalizedHeaders();

        if (Gpu3DPreviewHost?.Child != null)
            return;

        try
        {
            var gpuPreview = new GpuStressGlControl();
            Gpu3DPreviewHost.Child = gpuPreview;
            _viewModel.AttachGpu3DControl(gpuPreview);
            Gpu3DPreviewCard.IsVisibleChanged += OnGpu3DPreviewCardIsVisibleChanged;
            ScheduleGpu3DIdlePreviewRefresh();
        }
        catch (Exception ex)
        {
            ApplicationLogger.LogWarning($"GPU 3D preview host unavailable: {ex.Message}", nameof(ToolsView));
        }
    }

    /// <summary>
    /// Without ownership the view model stays attached across unload and reload, and Loaded
    /// reinitializes the layout.
    /// </summary>
    private void OnToolsViewUnloaded(object sender, RoutedEventArgs e)
    {
        LocalizationService.LanguageChanged -= OnLanguageChanged;
        if (_disposeOnUnload)
            Detach();
    }

    /// <summary>
    /// Headers are set in code rather than bound, so they are reapplied here; the view model then
    /// refreshes its own storage text.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        ApplyStorageLocalizedHeaders();
        _viewModel?.RefreshStorageForLanguageChange();
    }

    private void ApplyStorageLocalizedHeaders()
    {
        ApplyColumnHeader(StorageDrivesGrid, "Drive", "Storage.Column.Drive");
        ApplyColumnHeader(StorageDrivesGrid, "Label", "Storage.Column.Label");
        ApplyColumnHeader(StorageDrivesGrid, "Health", "Storage.Column.Health");
        ApplyColumnHeader(StorageDrivesGrid, "Total", "Storage.Column.Total");
        ApplyColumnHeader(StorageDrivesGrid, "Free", "Storage.Column.Free");
        ApplyColumnHeader(StorageDrivesGrid, "Used", "Storage.Column.Used");
        ApplyColumnHeader(StorageDrivesGrid, "Type", "Storage.Column.Type");
        ApplyColumnHeader(StorageDrivesGrid, "FileSystem", "Storage.Column.FileSystem");
        ApplyColumnHeader(LargeFilesGrid, "Size", "Storage.LargeFiles.Column.Size");
        ApplyColumnHeader(LargeFilesGrid, "Name", "Storage.LargeFiles.Column.Name");
        ApplyColumnHeader(LargeFilesGrid, "Path", "Storage.LargeFiles.Column.Path");
        ApplyColumnHeader(LargeFilesGrid, "Extension", "Storage.LargeFiles.Column.Extension");
    }

    /// <summary>
    /// Finds the column by its DataGridColumnLayout key, ignoring case, sets the header of the
    /// first match and stops. A null grid or an unknown key changes nothing.
    /// </summary>
    private static void ApplyColumnHeader(System.Windows.Controls.DataGrid? grid, string columnKey, string resourceKey)
    {
        if (grid == null || string.IsNullOrWhiteSpace(columnKey))
            return;

        foreach (var column in grid.Columns)
        {
            if (string.Equals(DataGridColumnLayout.GetColumnKey(column), columnKey, StringComparison.OrdinalIgnoreCase))
            {
                column.Header = Loc.Get(resourceKey);
                return;
            }
        }
    }

    private void OnGpu3DPreviewCardIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (Gpu3DPreviewCard.IsVisible)
            ScheduleGpu3DIdlePreviewRefresh();
    }

    private void OnGpu3DIdlePreviewRequested(object? sender, EventArgs e)
    {
        ScheduleGpu3DIdlePreviewRefresh();
    }

    private void OnGpu3DIdlePreviewReleased(object? sender, EventArgs e)
    {
        // Only an Idle preview is stopped, so a preview in another mode keeps running when the
        // idle preview is released.
        if (Gpu3DPreviewHost?.Child is GpuStressGlControl control && control.PreviewMode == GpuStressGlControl.GpuPreviewMode.Idle)
            control.StopPreview();
    }

    /// <summary>
    /// Activation is posted twice, first at Render and then at Loaded priority, so it runs after
    /// pending render and layout passes have given the host its real size. The view model check
    /// repeats in ActivateGpu3DIdlePreview because state can change while the calls wait in the
    /// queue.
    /// </summary>
    private void ScheduleGpu3DIdlePreviewRefresh()
    {
        if (_viewModel == null || !_viewModel.ShouldRunGpu3DIdlePreview())
            return;

        Dispatcher.BeginInvoke(() =>
        {
            Dispatcher.BeginInvoke(ActivateGpu3DIdlePreview, System.Windows.Threading.DispatcherPriority.Loaded);
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Layout is forced on the card and the host before RefreshSurface, so the GL surface matches
    /// the current size, then idle mode starts with the view model's lite setting. Failures are
    /// logged and the preview stays as it was.
    /// </summary>
    private void ActivateGpu3DIdlePreview()
    {
        if (_viewModel == null || !_viewModel.ShouldRunGpu3DIdlePreview())
            return;

        if (Gpu3DPreviewHost?.Child is not GpuStressGlControl control)
            return;

        try
        {
            Gpu3DPreviewCard?.UpdateLayout();
            Gpu3DPreviewHost.UpdateLayout();
            control.RefreshSurface();
            control.SetPreviewMode(
                GpuStressGlControl.GpuPreviewMode.Idle,
                _viewModel.Gpu3DLiteMode);
        }
        catch (Exception ex)
        {
            ApplicationLogger.LogWarning($"GPU 3D idle preview activation failed: {ex.Message}", nameof(ToolsView));
        }
    }

    private void OnAlertHistoryDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a left-button double-click opens details; the same rule applies to the detail
        // handlers below.
        if (e.ChangedButton != MouseButton.Left)
            return;

        var selected = (sender as DataGrid)?.SelectedItem as AlertEntry;
        if (selected != null)
        {
            var detail = new AlertDetailWindow(selected, null);
            // The detail window is shown owned by the control's owner window, or by the containing
            // window when none was passed.
            WindowFocusHelper.ShowOwnedWindow(GetOwnerWindow(), detail);
        }
    }

    private void OnBenchmarkHistoryDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;

        var selected = (sender as DataGrid)?.SelectedItem as BenchmarkRunEntry;
        if (selected != null)
        {
            var detail = new BenchmarkRunDetailWindow(selected);
            WindowFocusHelper.ShowOwnedWindow(GetOwnerWindow(), detail);
        }
    }

    private void OnBenchmarkScoreSnapshotDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;

        var selected = (sender as DataGrid)?.SelectedItem as BenchmarkScoreSnapshotEntry;
        if (selected != null)
        {
            var detail = new BenchmarkScoreSnapshotDetailWindow(selected);
            WindowFocusHelper.ShowOwnedWindow(GetOwnerWindow(), detail);
        }
    }

    private void OnLogsGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;

        var selected = (sender as System.Windows.Controls.DataGrid)?.SelectedItem as LogViewerService.LogEntry;
        if (selected != null)
        {
            var detail = new LogEntryDetailWindow(selected);
            WindowFocusHelper.ShowOwnedWindow(GetOwnerWindow(), detail);
        }
    }

    /// <summary>
    /// The combo item's Tag carries the day count; a missing or non-numeric tag leaves the current
    /// value unchanged.
    /// </summary>
    private void OnAlertHistoryDaysChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.ComboBox combo
            || combo.SelectedItem is not System.Windows.Controls.ComboBoxItem item)
            return;

        if (_viewModel != null && int.TryParse(item.Tag?.ToString(), out var days))
            _viewModel.AlertHistoryDays = days;
    }

    private void OnAlertHistorySeverityFilterChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_viewModel == null || sender is not System.Windows.Controls.ComboBox combo
            || combo.SelectedItem is not System.Windows.Controls.ComboBoxItem item)
            return;

        // Tags are matched to enum names ignoring case; a missing or unrecognized tag selects All.
        var tag = item.Tag?.ToString();
        if (string.Equals(tag, nameof(AlertHistorySeverityFilter.Warning), StringComparison.OrdinalIgnoreCase))
            _viewModel.AlertHistorySeverityFilter = AlertHistorySeverityFilter.Warning;
        else if (string.Equals(tag, nameof(AlertHistorySeverityFilter.Critical), StringComparison.OrdinalIgnoreCase))
            _viewModel.AlertHistorySeverityFilter = AlertHistorySeverityFilter.Critical;
        else
            _viewModel.AlertHistorySeverityFilter = AlertHistorySeverityFilter.All;
    }

    /// <summary>
    /// A ContextMenu is not part of the grid's visual tree and does not inherit its DataContext, so
    /// the view model is assigned each time the menu opens.
    /// </summary>
    private void OnStorageContextMenuOpened(object sender, RoutedEventArgs e)
    {
        if (sender is ContextMenu menu)
            menu.DataContext = _viewModel;
    }

    private void OnLargeFilesContextMenuOpened(object sender, RoutedEventArgs e)
    {
        OnStorageContextMenuOpened(sender, e);
    }

    private void OnStorageDrivesPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        SelectDataGridRowOnRightClick(sender, e);
    }

    private void OnLargeFilesPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        SelectDataGridRowOnRightClick(sender, e);
    }

    /// <summary>
    /// Walks up from the clicked element toward the grid and selects the first DataGridRow found,
    /// so the context menu acts on the row under the cursor. Clicks on headers or empty space reach
    /// the grid without a row and change nothing.
    /// </summary>
    private static void SelectDataGridRowOnRightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.DataGrid grid)
            return;

        for (var current = e.OriginalSource as DependencyObject;
             current != null && current != grid;
             current = System.Windows.Media.VisualTreeHelper.GetParent(current))
        {
            if (current is System.Windows.Controls.DataGridRow row)
            {
                row.IsSelected = true;
                return;
            }
        }
    }

    private void OnNetworkSpeedTestDurationChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_viewModel == null || sender is not System.Windows.Controls.ComboBox combo
            || combo.SelectedItem is not System.Windows.Controls.ComboBoxItem item)
            return;

        // Tag is the duration in seconds; a non-numeric tag is ignored.
        if (int.TryParse(item.Tag?.ToString(), out var seconds))
            _viewModel.BenchmarkDurationSeconds = seconds;
    }

    private void OnBenchmarkProfileChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_viewModel == null || sender is not System.Windows.Controls.ComboBox combo
            || combo.SelectedItem is not System.Windows.Controls.ComboBoxItem item)
            return;

        // Exact, case-sensitive comparison: any other tag, including a missing one, selects
        // SmallFft.
        if (item.Tag?.ToString() == nameof(CpuStressProfile.LargeFft))
            _viewModel.SelectedCpuStressProfile = CpuStressProfile.LargeFft;
        else
            _viewModel.SelectedCpuStressProfile = CpuStressProfile.SmallFft;
    }

    /// <summary>
    /// Walks up to the row under the cursor and, for the parent navigator entry only, runs the open
    /// command on a single click. The event is marked handled for that row even when the command
    /// cannot execute; other rows keep their normal handling.
    /// </summary>
    private void OnCompressionBrowserPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel == null)
            return;

        var dependencyObject = e.OriginalSource as DependencyObject;
        while (dependencyObject != null && dependencyObject is not DataGridRow)
            dependencyObject = VisualTreeHelper.GetParent(dependencyObject);

        if (dependencyObject is not DataGridRow row)
            return;

        var entry = row.DataContext as CompressionBrowserEntry;
        if (entry == null || !entry.IsParentNavigator)
            return;

        if (_viewModel.CompressionOpenEntryCommand.CanExecute(entry))
            _viewModel.CompressionOpenEntryCommand.Execute(entry);

        e.Handled = true;
    }

    /// <summary>
    /// File drops are shown as a copy and marked handled; other data keeps its default effects.
    /// </summary>
    private void OnEditorDragOver(object sender, System.Windows.DragEventArgs e)
    {
        if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            e.Effects = System.Windows.DragDropEffects.Copy;
            e.Handled = true;
            return;
        }

        e.Data.GetDataPresent(typeof(EditorDocumentViewModel));
    }

    private void OnEditorDrop(object sender, System.Windows.DragEventArgs e)
    {
        if (_viewModel == null || !e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            return;

        // A drop with no paths, or data not given as a string array, opens nothing.
        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
            return;

        _viewModel.OpenEditorFilesFromPaths(paths);
        e.Handled = true;
    }

    private void OnEditorPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Modifiers must equal Control exactly, so Ctrl+Shift+F or Ctrl+Alt+H do not trigger. The
        // event is marked handled only when a command runs, so otherwise the key still reaches the
        // editor.
        if (_viewModel == null || System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Control)
            return;

        if (e.Key == System.Windows.Input.Key.F)
        {
            if (_viewModel.ShowEditorFindCommand.CanExecute(null))
            {
                _viewModel.ShowEditorFindCommand.Execute(null);
                e.Handled = true;
            }
        }
        else if (e.Key == System.Windows.Input.Key.H && _viewModel.ShowEditorReplaceCommand.CanExecute(null))
        {
            _viewModel.ShowEditorReplaceCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnEditorFindResultDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_viewModel == null || sender is not DataGrid grid || grid.SelectedItem == null)
            return;

        // The selected result object is passed to the command as its parameter.
        if (_viewModel.OpenEditorFindResultCommand.CanExecute(grid.SelectedItem))
            _viewModel.OpenEditorFindResultCommand.Execute(grid.SelectedItem);
    }

    /// <summary>
    /// Both element focus and keyboard focus are set; existing text is selected so typing replaces
    /// the previous search.
    /// </summary>
    private void FocusEditorFindInput()
    {
        if (EditorFindTextBox == null)
            return;

        EditorFindTextBox.Focus();
        System.Windows.Input.Keyboard.Focus(EditorFindTextBox);
        if (!string.IsNullOrEmpty(EditorFindTextBox.Text))
            EditorFindTextBox.SelectAll();
    }

    private void FocusEditorFindFolderInput()
    {
        if (EditorFindInFolderPathBox == null)
            return;

        EditorFindInFolderPathBox.Focus();
        System.Windows.Input.Keyboard.Focus(EditorFindInFolderPathBox);
        if (!string.IsNullOrEmpty(EditorFindInFolderPathBox.Text))
            EditorFindInFolderPathBox.SelectAll();
    }

    /// <summary>
    /// Closes the hosting window unless it is the application's main window, so when the panel sits
    /// in the main window this does nothing.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        var window = GetOwnerWindow();
        if (window != null && window != System.Windows.Application.Current?.MainWindow)
            window.Close();
    }
}

/*
 * Shows a DataTable as a read-only, sortable grid whose column layout and zoom are kept between
 * uses. BindResultsTable builds one text column per table column, adds the filler column, applies
 * any saved layout under LayoutStorageKey, and binds the table's DefaultView. OnLoaded does the
 * same layout work once for columns that already exist when the control loads. Header clicks go
 * through OnResultsSorting, which computes an index order on a worker thread and then rewrites the
 * table rows, with _sortGeneration discarding results that a rebind has made stale. Column
 * reorder, resize and visibility changes all lead to ScheduleLayoutSave, and SqlAdminZoomInput
 * drives ZoomFontSize, which rescales row heights and pixel column widths.
 */
using System;
using System.Data;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SensorPulse.Helpers;

namespace SensorPulse.Controls
{
    public class SqlAdminDataGrid : DataGrid
    {
        /// <summary>
        /// Font size at which columns have their unscaled widths; _columnZoomFactor is measured
        /// against it.
        /// </summary>
        private const double DefaultFontSize = 13;

        public static readonly DependencyProperty LayoutStorageKeyProperty =
            DependencyProperty.Register(nameof(LayoutStorageKey), typeof(string), typeof(SqlAdminDataGrid), new PropertyMetadata(null));

        public static readonly DependencyProperty EnableRowDetailOnDoubleClickProperty =
            DependencyProperty.Register(nameof(EnableRowDetailOnDoubleClick), typeof(bool), typeof(SqlAdminDataGrid), new PropertyMetadata(false));

        /// <summary>
        /// Debounce timer for layout saves, created on first use in ScheduleLayoutSave.
        /// </summary>
        private DispatcherTimer _saveTimer;
        /// <summary>
        /// Guards EnsureInteractionHooks so repeated binds and loads never attach the same handlers
        /// twice.
        /// </summary>
        private bool _interactionHooksAttached;
        /// <summary>
        /// True once OnLoaded has done its layout pass; BindResultsTable clears it when it builds
        /// new columns.
        /// </summary>
        private bool _staticLayoutInitialized;
        /// <summary>
        /// Incremented by every sort that starts work and by every rebind; a background sort
        /// applies its result only if the value is unchanged when it finishes.
        /// </summary>
        private int _sortGeneration;
        /// <summary>
        /// While true, further header clicks are swallowed without sorting.
        /// </summary>
        private bool _sortInProgress;
        private double _fontSize = DefaultFontSize;
        /// <summary>
        /// Ratio of the current pixel column sizes to their unscaled sizes, e.g. 16/13 ≈ 1.23 after
        /// zooming from the default to 16.
        /// </summary>
        private double _columnZoomFactor = 1.0;

        public SqlAdminDataGrid()
        {
            // A resource reference rather than a direct Style assignment, so the style is resolved
            // by resource lookup and follows later resource changes.
            this.SetResourceReference(StyleProperty, "SqlAdminDataGridStyle");
            AutoGenerateColumns = false;
            EnableRowVirtualization = true;
            EnableColumnVirtualization = false;
            VirtualizingPanel.SetIsVirtualizing(this, true);
            VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
            VirtualizingPanel.SetScrollUnit(this, ScrollUnit.Pixel);
            VirtualizingPanel.SetCacheLength(this, new VirtualizationCacheLength(1.0, 1.0));
            VirtualizingPanel.SetCacheLengthUnit(this, VirtualizationCacheLengthUnit.Page);
            IsReadOnly = true;
            CanUserAddRows = false;
            CanUserDeleteRows = false;
            CanUserReorderColumns = true;
            CanUserResizeColumns = true;
            CanUserSortColumns = true;
            SelectionMode = DataGridSelectionMode.Extended;
            SelectionUnit = DataGridSelectionUnit.FullRow;
            ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader;
            HeadersVisibility = DataGridHeadersVisibility.Column;
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
            ScrollViewer.SetVerticalScrollBarVisibility(this, ScrollBarVisibility.Auto);
            ScrollViewer.SetHorizontalScrollBarVisibility(this, ScrollBarVisibility.Auto);
            ScrollViewer.SetCanContentScroll(this, false);
            // Every edit attempt is cancelled, so cells never enter edit mode even if IsReadOnly
            // is later switched off.
            BeginningEdit += (_, e) => e.Cancel = true;
            Sorting += OnResultsSorting;
            Loaded += OnLoaded;
            // Ctrl+wheel and Ctrl+key zoom read and write the size through these callbacks, so
            // clamping and column scaling all happen in ZoomFontSize.
            SqlAdminZoomInput.Attach(this,
                () => _fontSize,
                value => ZoomFontSize = value);
            // Sets the initial font, row and header heights; no columns exist yet, so nothing is
            // scaled.
            ApplyZoomFontSize();
        }

        public double ZoomFontSize
        {
            get => _fontSize;
            set
            {
                // Clamped first, then changes under 0.01 are ignored, so a zoom step pressed at a
                // limit does not rescale the columns.
                var next = SqlAdminFontSizeLimits.Clamp(value);
                if (Math.Abs(_fontSize - next) < 0.01)
                    return;

                _fontSize = next;
                ApplyZoomFontSize(scaleColumns: true);
            }
        }

        /// <summary>
        /// Row height is 1.85 times the font and header height 2.6 times, rounded away from zero
        /// with floors of 24 and 36. At 13 this gives 24 (from 24.05) and 36 (from 33.8); at 16 it
        /// gives 30 and 42.
        /// </summary>
        private void ApplyZoomFontSize(bool scaleColumns = false)
        {
            FontSize = _fontSize;
            double rowHeight = Math.Max(24, Math.Round(_fontSize * 1.85, MidpointRounding.AwayFromZero));
            RowHeight = rowHeight;
            ColumnHeaderHeight = Math.Max(36, Math.Round(_fontSize * 2.6, MidpointRounding.AwayFromZero));

            if (!scaleColumns || Columns.Count == 0)
                return;

            // Columns are scaled by the change since the last scale, not from the default. Going
            // from 13 to 16 scales by 1.2308, so a 100 px column becomes 123 px; going back to 13
            // scales by 1/1.2308 and returns it to 100 px.
            double targetFactor = _fontSize / DefaultFontSize;
            if (Math.Abs(targetFactor - _columnZoomFactor) < 0.001)
                return;

            double relative = targetFactor / _columnZoomFactor;
            ScaleColumnSizes(relative);
            _columnZoomFactor = targetFactor;
        }

        private void ScaleColumnSizes(double relativeFactor)
        {
            if (Math.Abs(relativeFactor - 1d) < 0.001)
                return;

            foreach (var column in Columns)
            {
                // The filler column keeps its own sizing and is never scaled.
                if (SqlAdminGridLayout.IsFillerColumn(column))
                    continue;

                // MinWidth never drops below 48 and a width never drops below the new MinWidth.
                // Star and auto widths keep their unit and are left unscaled.
                double minWidth = Math.Max(48, column.MinWidth * relativeFactor);
                column.MinWidth = minWidth;
                if (column.Width.IsAbsolute)
                {
                    double width = Math.Max(minWidth, column.Width.Value * relativeFactor);
                    column.Width = new DataGridLength(width, DataGridLengthUnitType.Pixel);
                }
            }
        }

        public string LayoutStorageKey
        {
            get => (string)GetValue(LayoutStorageKeyProperty);
            set => SetValue(LayoutStorageKeyProperty, value);
        }

        public bool EnableRowDetailOnDoubleClick
        {
            get => (bool)GetValue(EnableRowDetailOnDoubleClickProperty);
            set => SetValue(EnableRowDetailOnDoubleClickProperty, value);
        }

        /// <summary>
        /// Rebuilds the grid for a new result table; a null table or one with no columns leaves the
        /// grid empty with no columns.
        /// </summary>
        public void BindResultsTable(DataTable table)
        {
            // Detach before mutating columns.
            ItemsSource = null;
            Columns.Clear();
            _staticLayoutInitialized = false;
            // New columns are created at their unscaled widths, so the factor resets before the
            // zoom is reapplied at the end.
            _columnZoomFactor = 1d;

            if (table == null || table.Columns.Count == 0)
            {
                ItemsSource = null;
                return;
            }

            foreach (DataColumn column in table.Columns)
            {
                // One text column per table column, keyed by the column name so that saved layouts
                // match columns by name.
                var gridColumn = CreateResultsColumn(column.ColumnName);
                SqlAdminGridLayout.SetColumnKey(gridColumn, column.ColumnName);
                Columns.Add(gridColumn);
            }

            // The saved layout is applied after every column exists and before the source is
            // bound.
            SqlAdminGridLayout.EnsureFillerColumn(this);
            if (!string.IsNullOrWhiteSpace(LayoutStorageKey))
                SqlAdminGridLayout.Apply(this, LayoutStorageKey);

            ClearColumnSortIndicators();
            // Bumping the generation makes any sort still running on the previous table discard
            // its result.
            _sortGeneration++;
            // An empty view sort shows the rows in their physical order, which is the order
            // OnResultsSorting writes into the table.
            table.DefaultView.Sort = string.Empty;
            ItemsSource = table.DefaultView;
            EnsureInteractionHooks();
            // Columns are rescaled only when the current zoom differs from the default; at 16, for
            // example, they are multiplied by 16/13 from their created widths.
            ApplyZoomFontSize(Math.Abs(_fontSize - DefaultFontSize) > 0.01);
        }

        private void ClearColumnSortIndicators()
        {
            foreach (var column in Columns)
            {
                if (!SqlAdminGridLayout.IsFillerColumn(column))
                    column.SortDirection = null;
            }
        }

        /// <summary>
        /// Sorts the bound DataTable itself so results stay tabular (one row per record).
        /// The sort order is computed on a background thread; the table rows are
        /// reordered only once the order is complete.
        /// </summary>
        private async void OnResultsSorting(object sender, DataGridSortingEventArgs e)
        {
            // Clicks when the source is not a DataView fall through to the default handling.
            if (!(ItemsSource is DataView dataView))
                return;

            // Set before the column checks and while a sort is running, so the built-in DataGrid
            // sort never runs for results bound here; a click during a sort is ignored.
            e.Handled = true;
            if (_sortInProgress)
                return;

            string sortColumn = e.Column?.SortMemberPath;
            if (string.IsNullOrWhiteSpace(sortColumn) || SqlAdminGridLayout.IsFillerColumn(e.Column))
                return;

            var table = dataView.Table;
            if (!table.Columns.Contains(sortColumn))
                return;

            // An ascending column turns descending; a descending or unsorted column turns
            // ascending.
            var direction = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;

            // Header must always light the clicked column first — even for 0/1 rows.
            ApplySortIndicators(e.Column, direction);

            // With zero or one row the order cannot change, so only the header indicator is
            // updated.
            int rowCount = table.Rows.Count;
            if (rowCount <= 1)
                return;

            // Values are copied on the UI thread, so the worker task reads only this array and
            // never touches the table.
            var sortKeys = new object[rowCount];
            for (int i = 0; i < rowCount; i++)
                sortKeys[i] = table.Rows[i][sortColumn];

            int generation = ++_sortGeneration;
            _sortInProgress = true;
            var previousCursor = Cursor;
            Cursor = Cursors.Wait;

            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the checks and the row
                // rewrite below need.
                var order = await Task.Run(() => BuildSortOrder(sortKeys, direction))
                    .ConfigureAwait(true);

                // The result is dropped when a rebind bumped the generation or the grid now shows
                // a different table; the finally block still clears the flag and restores the
                // cursor.
                if (generation != _sortGeneration || !(ItemsSource is DataView current) || current.Table != table)
                    return;

                ApplyRowOrder(table, order);
                // The view is rebound after the rewrite, and the indicators are set again
                // afterwards so the header matches the applied order.
                ItemsSource = table.DefaultView;
                ApplySortIndicators(e.Column, direction);
            }
            finally
            {
                _sortInProgress = false;
                Cursor = previousCursor;
            }
        }

        private void ApplySortIndicators(DataGridColumn activeColumn, ListSortDirection direction)
        {
            foreach (var column in Columns)
            {
                if (SqlAdminGridLayout.IsFillerColumn(column))
                    continue;

                // Only the clicked column shows a direction; every other data column is cleared.
                column.SortDirection = ReferenceEquals(column, activeColumn) ? direction : (ListSortDirection?)null;
            }
        }

        private static int[] BuildSortOrder(object[] sortKeys, ListSortDirection direction)
        {
            // Indices are sorted instead of rows, so order[i] is the original row index that
            // belongs at position i.
            var indices = Enumerable.Range(0, sortKeys.Length).ToArray();
            Array.Sort(indices, (a, b) =>
            {
                int result = CompareSortKeys(sortKeys[a], sortKeys[b]);
                // Descending just negates the comparison, which also moves null values to the end.
                return direction == ListSortDirection.Ascending ? result : -result;
            });
            return indices;
        }

        private static int CompareSortKeys(object left, object right)
        {
            // DBNull and null count as the same smallest value, so they come first in ascending
            // order.
            if (left == DBNull.Value) left = null;
            if (right == DBNull.Value) right = null;
            if (ReferenceEquals(left, right)) return 0;
            if (left == null) return -1;
            if (right == null) return 1;

            // Values of the same type use their own comparison. Mixed types fall back to a
            // case-insensitive ordinal text comparison: int 10 against long 9 compares "10" with
            // "9" and puts 10 first.
            if (left is IComparable comparable && left.GetType() == right.GetType())
                return comparable.CompareTo(right);

            return string.Compare(Convert.ToString(left), Convert.ToString(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rewrites the DataTable rows in the given order so the DataView reflects
        /// the complete sort.
        /// </summary>
        private static void ApplyRowOrder(DataTable table, int[] order)
        {
            if (table == null || order == null || order.Length == 0)
                return;

            // Capture the ItemArray snapshots in the sorted order first.
            var snapshots = new object[order.Length][];
            // Snapshots are taken before the table is cleared, because order holds indices into
            // the current rows.
            for (int i = 0; i < order.Length; i++)
                snapshots[i] = table.Rows[order[i]].ItemArray;

            // Clear the table and reinsert every row in the final sorted order.
            table.BeginLoadData();
            try
            {
                // Rows are re-added from the snapshots with load mode on, so the table ends up
                // with new row objects in sorted order.
                table.Rows.Clear();
                foreach (var snap in snapshots)
                    table.Rows.Add(snap);
            }
            finally
            {
                // EndLoadData runs in finally, so the table leaves load mode even if an Add
                // throws.
                table.EndLoadData();
            }
        }

        /// <summary>
        /// Handles columns that exist before the control loads. It does nothing after its one
        /// layout pass or when there are no columns.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_staticLayoutInitialized || Columns.Count == 0)
                return;

            SqlAdminGridLayout.EnsureFillerColumn(this);
            if (!string.IsNullOrWhiteSpace(LayoutStorageKey))
                SqlAdminGridLayout.Apply(this, LayoutStorageKey);

            SqlAdminGridLayout.FreezeAutoWidthsToPixels(this);
            EnsureInteractionHooks();
            _staticLayoutInitialized = true;
        }

        private void EnsureInteractionHooks()
        {
            if (_interactionHooksAttached)
                return;

            ColumnDisplayIndexChanged += OnColumnLayoutChanged;
            // handledEventsToo is true so the button-up that ends a header resize still reaches
            // this handler, even if an inner element has already marked it handled.
            AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMouseLeftButtonUp), true);
            PreviewMouseRightButtonDown += OnPreviewMouseRightButtonDown;
            PreviewMouseDoubleClick += OnPreviewMouseDoubleClick;
            _interactionHooksAttached = true;
        }

        private static DataGridTextColumn CreateResultsColumn(string columnName)
        {
            const double minWidth = 72;
            // Width is 8 px per header character, clamped to 96–280. "id" gets 96, a 20-character
            // name gets 160 and a 40-character name gets 280.
            double width = Math.Min(280, Math.Max(96, columnName.Length * 8));

            return new DataGridTextColumn
            {
                Header = columnName,
                SortMemberPath = columnName,
                // The row's indexer takes any column name, also COUNT(*) or names with dots and
                // spaces, which a property path would misread; ^ escapes the indexer's own marks.
                Binding = new Binding("[" + columnName.Replace("^", "^^").Replace(",", "^,").Replace("]", "^]") + "]")
                {
                    Mode = BindingMode.OneWay,
                    NotifyOnTargetUpdated = false,
                    NotifyOnSourceUpdated = false
                },
                MinWidth = minWidth,
                Width = new DataGridLength(width, DataGridLengthUnitType.Pixel),
                CanUserReorder = true,
                CanUserResize = true,
                CanUserSort = true
            };
        }

        private void OnColumnLayoutChanged(object sender, DataGridColumnEventArgs e)
        {
            SqlAdminGridLayout.PinFillerColumn(this);
            ScheduleLayoutSave();
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only a button-up on a header resize gripper schedules a save; other clicks do not.
            if (IsColumnHeaderResizeSource(e.OriginalSource as DependencyObject))
                ScheduleLayoutSave();
        }

        private void OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsUnderColumnHeader(e.OriginalSource as DependencyObject))
                return;

            ShowColumnVisibilityMenu();
            // Marked handled so the right-click goes no further once the column menu is open.
            e.Handled = true;
        }

        /// <summary>
        /// Opens a modal detail window for the double-clicked data row when
        /// EnableRowDetailOnDoubleClick is set; double-clicks on headers and with other buttons are
        /// ignored.
        /// </summary>
        private void OnPreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!EnableRowDetailOnDoubleClick || e.ChangedButton != MouseButton.Left)
                return;

            if (IsUnderColumnHeader(e.OriginalSource as DependencyObject))
                return;

            var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
            if (!(row?.Item is DataRowView rowView))
                return;

            // Position within the grid's current items, so after a sort it is the row's displayed
            // position.
            int rowIndex = Items.IndexOf(rowView);
            if (rowIndex < 0)
                return;

            var detail = new SqlAdminRowDetailWindow(SqlAdminRowDetailFormatter.Build(rowView, rowIndex));
            var owner = Window.GetWindow(this);
            // Shown as an owned dialog when the grid sits in a window, otherwise as a plain modal.
            if (owner != null)
                WindowFocusHelper.ShowOwnedDialog(owner, detail);
            else
                detail.ShowDialog();
            e.Handled = true;
        }

        private void ShowColumnVisibilityMenu()
        {
            if (Columns.Count == 0)
                return;

            var menu = new ContextMenu();
            menu.Items.Add(new MenuItem
            {
                Header = Loc.Get("DataGrid.Columns.MenuTitle"),
                IsEnabled = false,
                FontWeight = FontWeights.SemiBold
            });
            menu.Items.Add(new Separator());

            // Listed in display order so the menu matches the on-screen column order after any
            // reordering.
            foreach (var column in Columns.OrderBy(col => col.DisplayIndex))
            {
                if (SqlAdminGridLayout.IsFillerColumn(column))
                    continue;

                bool isVisible = column.Visibility == Visibility.Visible;
                var header = ResolveColumnHeader(column);
                menu.Items.Add(CreateColumnVisibilityMenuItem(column, header, isVisible));
            }

            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        private MenuItem CreateColumnVisibilityMenuItem(DataGridColumn column, string header, bool isVisible)
        {
            var item = new MenuItem
            {
                Header = BuildColumnVisibilityHeader(header, isVisible),
                Tag = column
            };

            item.Click += (_, __) =>
            {
                // The column is read back from Tag when the item is clicked.
                var targetColumn = item.Tag as DataGridColumn;
                if (targetColumn == null)
                    return;

                bool showColumn = targetColumn.Visibility != Visibility.Visible;
                // Hiding the last visible data column is refused with a message, so the grid
                // always keeps at least one.
                if (!showColumn && CountVisibleDataColumns() <= 1)
                {
                    MessageBox.Show(
                        Loc.Get("DataGrid.Columns.AtLeastOne"),
                        Loc.Get("DataGrid.Columns.MenuTitle"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                targetColumn.Visibility = showColumn ? Visibility.Visible : Visibility.Collapsed;
                // The header is rebuilt so its marker shows the new visibility.
                item.Header = BuildColumnVisibilityHeader(ResolveColumnHeader(targetColumn), showColumn);
                ScheduleLayoutSave();
            };

            return item;
        }

        private static object BuildColumnVisibilityHeader(string header, bool isVisible)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock
                    {
                        // The marker is empty for hidden columns, while the fixed 18 px width
                        // keeps the header text aligned in both states.
                        Text = isVisible ? "\uE73E" : string.Empty,
                        FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                        FontSize = 14,
                        Width = 18,
                        Margin = new Thickness(0, 0, 8, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = new System.Windows.Media.SolidColorBrush(
                            ThemeColors.GetColor("NormalBrush", System.Windows.Media.Color.FromRgb(52, 211, 153)))
                    },
                    new TextBlock
                    {
                        Text = header,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
        }

        private int CountVisibleDataColumns()
        {
            int n = 0;
            foreach (var column in Columns)
            {
                if (SqlAdminGridLayout.IsFillerColumn(column) || column.Visibility != Visibility.Visible)
                    continue;
                n++;
            }
            return n;
        }

        private static string ResolveColumnHeader(DataGridColumn column)
        {
            // Uses the trimmed header when it is a non-blank string, and otherwise the stored
            // column key.
            return column?.Header is string h && !string.IsNullOrWhiteSpace(h)
                ? h.Trim()
                : SqlAdminGridLayout.ResolveColumnKey(column);
        }

        private void ScheduleLayoutSave()
        {
            // Without a storage key nothing is ever saved.
            if (string.IsNullOrWhiteSpace(LayoutStorageKey))
                return;

            if (_saveTimer == null)
            {
                _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _saveTimer.Tick += (_, __) =>
                {
                    // The timer fires once per burst: each tick stops it, and the save is skipped
                    // if the grid is no longer loaded.
                    _saveTimer.Stop();
                    if (!IsLoaded)
                        return;

                    SqlAdminGridLayout.FreezeAutoWidthsToPixels(this);
                    SqlAdminGridLayout.Save(this, LayoutStorageKey);
                };
            }

            // Stop then Start restarts the 500 ms wait, so a burst of resizes or reorders produces
            // one save 500 ms after the last one.
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        private static bool IsColumnHeaderResizeSource(DependencyObject source)
        {
            // Walks up from the clicked element. A header gripper thumb means a resize, while
            // reaching the header itself first means a plain header click.
            for (var current = source; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is Thumb t1 && t1.Name == "PART_HeaderGripper")
                    return true;
                if (current is Thumb t2 && t2.Name == "PART_LeftHeaderGripper")
                    return true;
                if (current is DataGridColumnHeader)
                    return false;
            }

            return false;
        }

        private static bool IsUnderColumnHeader(DependencyObject source)
        {
            for (var current = source; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is DataGridColumnHeader)
                    return true;
            }

            return false;
        }

        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            // Returns the start element itself when it is already a T, and null when no ancestor
            // matches.
            while (current != null)
            {
                if (current is T match)
                    return match;

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }
    }
}

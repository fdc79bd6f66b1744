/*
 * Manages the columns of the SQL Admin grids through two attached properties, one giving a column
 * a stable key and one marking the trailing filler column. EnsureFillerColumn adds the filler, and
 * PinFillerColumn keeps it last whenever columns move. Save writes each data column's key, display
 * index, pixel width or -1, and hidden state to DataGridColumnLayoutStore. Apply reads that back,
 * matches columns by key and restores position, width and visibility, then pins the filler again.
 * FreezeAutoWidthsToPixels turns measured auto or star widths into pixel widths, which a later
 * Save stores as real widths rather than -1.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Column keys, the trailing filler column and the remembered column order, widths and
    /// visibility of the SQL Admin grids (stored through DataGridColumnLayoutStore).
    /// </summary>
    internal static class SqlAdminGridLayout
    {
        /// <summary>
        /// Defaults to null, in which case ResolveColumnKey falls back to the header text.
        /// </summary>
        public static readonly DependencyProperty ColumnKeyProperty =
            DependencyProperty.RegisterAttached("ColumnKey", typeof(string), typeof(SqlAdminGridLayout), new PropertyMetadata(null));

        /// <summary>
        /// Private, so only EnsureFillerColumn can mark a column as the filler.
        /// </summary>
        private static readonly DependencyProperty IsFillerProperty =
            DependencyProperty.RegisterAttached("IsFiller", typeof(bool), typeof(SqlAdminGridLayout), new PropertyMetadata(false));

        public static void SetColumnKey(DataGridColumn column, string key) => column?.SetValue(ColumnKeyProperty, key);

        /// <summary>The key set on the column, else its header text.</summary>
        public static string ResolveColumnKey(DataGridColumn column)
        {
            if (column == null)
                return string.Empty;

            var key = column.GetValue(ColumnKeyProperty) as string;
            if (!string.IsNullOrWhiteSpace(key))
                return key;

            // A non-string header uses its ToString text. A column with no key and no header gets
            // "", so all such columns share that key.
            return (column.Header as string ?? column.Header?.ToString() ?? string.Empty).Trim();
        }

        /// <summary>
        /// The cast is safe because the property defaults to false.
        /// </summary>
        public static bool IsFillerColumn(DataGridColumn column) => column != null && (bool)column.GetValue(IsFillerProperty);

        /// <summary>Appends one empty star-width column that takes the space right of the data.</summary>
        public static void EnsureFillerColumn(DataGrid grid)
        {
            // An existing filler is re-pinned instead of a second one being added; for a null grid
            // PinFillerColumn just returns.
            if (grid == null || grid.Columns.Any(IsFillerColumn))
            {
                PinFillerColumn(grid);
                return;
            }

            // Star width 1 absorbs whatever width the data columns leave. The column has no
            // binding, so its cells stay empty.
            var filler = new DataGridTextColumn
            {
                Header = string.Empty,
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                CanUserSort = false,
                CanUserReorder = false,
                CanUserResize = false,
                IsReadOnly = true
            };
            filler.SetValue(IsFillerProperty, true);
            grid.Columns.Add(filler);
        }

        /// <summary>Keeps the filler column last after the user reorders columns.</summary>
        public static void PinFillerColumn(DataGrid grid)
        {
            var filler = grid?.Columns.FirstOrDefault(IsFillerColumn);
            // With five columns the filler is moved to display index 4 and the others shift left.
            if (filler != null && filler.DisplayIndex != grid.Columns.Count - 1)
                filler.DisplayIndex = grid.Columns.Count - 1;
        }

        public static void Apply(DataGrid grid, string layoutKey)
        {
            // When no layout or no saved column list exists, the grid is left unchanged.
            var layout = DataGridColumnLayoutStore.LoadGrid(layoutKey);
            if (grid == null || layout?.Columns == null)
                return;

            // A lookup tolerates duplicate keys; only the first column with a key is restored
            // below.
            var byKey = grid.Columns.Where(c => !IsFillerColumn(c)).ToLookup(ResolveColumnKey);
            // Placing columns in ascending saved index means each later move shifts only positions
            // to its right, so columns already placed keep their index.
            foreach (var saved in layout.Columns.OrderBy(c => c.DisplayIndex))
            {
                // Saved keys with no matching column are skipped.
                var column = byKey[saved.Key].FirstOrDefault();
                if (column == null)
                    continue;

                // An index outside the current column count, the filler included, is ignored and
                // the column keeps its place.
                if (saved.DisplayIndex >= 0 && saved.DisplayIndex < grid.Columns.Count)
                    column.DisplayIndex = saved.DisplayIndex;
                // Save writes -1 for widths that were not pixel widths, so those columns keep
                // their current width.
                if (saved.Width > 0)
                    column.Width = new DataGridLength(saved.Width, DataGridLengthUnitType.Pixel);
                // Only an explicit false hides the column; null or true shows it, even when it was
                // hidden before.
                column.Visibility = saved.Visible == false ? Visibility.Collapsed : Visibility.Visible;
            }

            // Moving data columns can shift the filler, so it is pinned last once more.
            PinFillerColumn(grid);
        }

        /// <summary>Turns auto and star widths of the data columns into their current pixel widths.</summary>
        public static void FreezeAutoWidthsToPixels(DataGrid grid)
        {
            if (grid == null)
                return;

            foreach (var column in grid.Columns)
            {
                // Skips the filler, pixel widths, and columns not yet measured (ActualWidth 0).
                if (IsFillerColumn(column) || column.Width.IsAbsolute || column.ActualWidth <= 0)
                    continue;

                // An auto column measured at 142.5 becomes Pixel 142.5.
                column.Width = new DataGridLength(column.ActualWidth, DataGridLengthUnitType.Pixel);
            }
        }

        public static void Save(DataGrid grid, string layoutKey)
        {
            if (grid == null)
                return;

            // Visible is stored as null when shown and false otherwise, which Apply reads back the
            // same way. Width is -1 for auto or star widths.
            DataGridColumnLayoutStore.SaveGrid(layoutKey, grid.Columns
                .Where(c => !IsFillerColumn(c))
                .Select(c => new DataGridColumnLayoutStore.ColumnLayoutDto
                {
                    Key = ResolveColumnKey(c),
                    DisplayIndex = c.DisplayIndex,
                    Width = c.Width.IsAbsolute ? c.Width.Value : -1,
                    Visible = c.Visibility == Visibility.Visible ? (bool?)null : false
                }));
        }
    }
}

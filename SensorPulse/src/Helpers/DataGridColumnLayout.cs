using System.Windows;
using System.Windows.Controls;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// A stable key on a DataGrid column (set in XAML), so code finds a column whatever its
    /// localized header says.
    /// </summary>
    public static class DataGridColumnLayout
    {
        public static readonly DependencyProperty ColumnKeyProperty = DependencyProperty.RegisterAttached(
            "ColumnKey", typeof(string), typeof(DataGridColumnLayout), new PropertyMetadata(null));

        public static string GetColumnKey(DataGridColumn column) => (string)column?.GetValue(ColumnKeyProperty);

        public static void SetColumnKey(DataGridColumn column, string value) => column.SetValue(ColumnKeyProperty, value);
    }
}

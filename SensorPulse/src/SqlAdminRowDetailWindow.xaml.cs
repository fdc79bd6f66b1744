/*
 * Shows a SqlAdminRowDetailViewModel as the window's data context, then calls
 * WindowThemeHelper.Apply, the two WindowPlacementHelper calls with the class name, and finally
 * LocalizationService.ApplyToWindow.
 */
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.ViewModels;
using System.Windows;

namespace SensorPulse
{
    public partial class SqlAdminRowDetailWindow : Window
    {
        public SqlAdminRowDetailWindow(SqlAdminRowDetailViewModel viewModel)
        {
            InitializeComponent();
            // The view model is not null-checked, so a null one leaves the data context empty.
            DataContext = viewModel;
            WindowThemeHelper.Apply(this);
            WindowPlacementHelper.AttachSaveOnClose(this, nameof(SqlAdminRowDetailWindow));
            WindowPlacementHelper.TryRestore(this, nameof(SqlAdminRowDetailWindow));
            LocalizationService.ApplyToWindow(this);
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

/*
 * Shows a StorageDrivePropertiesViewModel as the window's data context and passes the class name
 * to WindowPlacementHelper.
 */
using SensorPulse.Helpers;
using SensorPulse.ViewModels;
using System;
using System.Windows;

namespace SensorPulse
{
    public partial class StorageDrivePropertiesWindow : Window
    {
        public StorageDrivePropertiesWindow(StorageDrivePropertiesViewModel viewModel)
        {
            InitializeComponent();
            // InitializeComponent runs before this check, so the XAML is loaded even when a null
            // view model then throws.
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            WindowPlacementHelper.AttachSaveOnClose(this, nameof(StorageDrivePropertiesWindow));
            WindowPlacementHelper.TryRestore(this, nameof(StorageDrivePropertiesWindow));
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

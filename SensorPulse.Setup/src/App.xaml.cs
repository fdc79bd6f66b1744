using System;
using System.Windows;
using SensorPulse.Setup.Localization;
using SensorPulse.Setup.Services;
using SensorPulse.Setup.ViewModels;

namespace SensorPulse.Setup
{
    /// <summary>
    /// The setup's start: creates the wizard and its window. An error on the way ends the setup
    /// with a message box.
    /// </summary>
    public partial class App : Application
    {
        private SetupWizardViewModel _viewModel;

        private void OnStartup(object sender, StartupEventArgs e)
        {
            try
            {
                _viewModel = new SetupWizardViewModel(SetupMode.Online);
                var mainWindow = new MainWindow { DataContext = _viewModel };
                MainWindow = mainWindow;
                mainWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    SetupLoc.Format("Setup.Fatal.Message", ex.Message),
                    SetupLoc.Get("Setup.Fatal.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        private void OnExit(object sender, ExitEventArgs e)
        {
            _viewModel?.Dispose();
        }
    }
}

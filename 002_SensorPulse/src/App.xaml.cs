using System.Windows;

namespace SensorPulse
{
    /// <summary>The program's start: creates the main window and shows it.</summary>
    public partial class App : Application
    {
        private void OnStartup(object sender, StartupEventArgs e)
        {
            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            mainWindow.Show();
        }
    }
}

using System.Windows;

namespace SensorPulse
{
    /// <summary>The main window: hosts the dashboard and the program's sections.</summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}

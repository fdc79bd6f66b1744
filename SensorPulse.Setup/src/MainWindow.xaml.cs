using System.ComponentModel;
using System.Windows;
using SensorPulse.Setup.Localization;
using SensorPulse.Setup.ViewModels;

namespace SensorPulse.Setup
{
    /// <summary>
    /// The wizard window, bound to SetupWizardViewModel. The header shows the step's title and
    /// description, which also carry the status while installing and the result at the end.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // Fixed texts that the view model doesn't expose.
            WelcomeHeadingText.Text = SetupLoc.Get("Setup.Welcome.Heading");
            InstallFolderLabel.Text = SetupLoc.Get("Setup.Label.InstallFolder");
            BrowseButton.Content = SetupLoc.Get("Setup.Btn.Browse");
            ProgramFilesButton.Content = SetupLoc.Get("Setup.Btn.ProgramFiles");
            UserProgramsButton.Content = SetupLoc.Get("Setup.Btn.UserPrograms");
            StartMenuCheckBox.Content = SetupLoc.Get("Setup.Check.StartMenu");
            DesktopCheckBox.Content = SetupLoc.Get("Setup.Check.Desktop");
            LaunchAfterCheckBox.Content = SetupLoc.Get("Setup.Check.LaunchAfter");
            BackButton.Content = SetupLoc.Get("Setup.Btn.Back");
            FinishButton.Content = SetupLoc.Get("Setup.Btn.Finish");
            CancelButton.Content = SetupLoc.Get("Setup.Btn.Cancel");
        }

        /// <summary>
        /// The same rule as Cancel: the window stays open while the install runs.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (DataContext is SetupWizardViewModel viewModel && viewModel.IsBusy)
            {
                e.Cancel = true;
            }
        }
    }
}

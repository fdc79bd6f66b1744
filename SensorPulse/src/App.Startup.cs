using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Services;
using SensorPulse.ViewModels;

namespace SensorPulse
{
    /// <summary>
    /// The start-up sequence: elevation preference, database (with the licence guard), log level and
    /// language from the settings, the bundled PawnIO driver when elevated, cache warm-up, then the
    /// view model and the main window; in screenshot mode the website screenshots run over it.
    /// </summary>
    public partial class App
    {
        private MainViewModel _viewModel;

        partial void StartProgram(StartupEventArgs e)
        {
            // A user who prefers elevated mode gets the UAC prompt at start; declining starts normally.
            if (!ScreenshotMode.IsActive && ElevationPreferenceStore.Load() && !ProcessElevationHelper.IsElevated()
                && ProcessElevationHelper.TryRestartAsAdministrator(Process.GetCurrentProcess().Id))
            {
                ReleaseSingleInstanceMutexForHandoff();
                return;
            }

            try
            {
                var forcedLocalMessage = StartupDatabase.Prepare();
                if (forcedLocalMessage != null)
                {
                    // A saved remote provider was switched to local SQLite; the message announces the restart.
                    MessageBox.Show(forcedLocalMessage, Loc.Get("App.Error.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                    if (ProcessElevationHelper.TryRestartApplication(Process.GetCurrentProcess().Id))
                    {
                        ReleaseSingleInstanceMutexForHandoff();
                        return;
                    }
                }

                using (var settings = DatabaseService.CreateFromConfig())
                    LocalizationService.ApplyFromSetting(settings.GetSetting(MainViewModel.LanguageSettingKey));
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError(ex, "The database could not be prepared at start.", nameof(App));
                MessageBox.Show(
                    Loc.Format("Main.StartupError.Message", Loc.Format("Main.Database.InitFailed", ex.Message), AppPaths.DataFolder),
                    Loc.Get("Main.StartupError.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Elevated, the bundled PawnIO driver is installed once without a prompt; it may take a while,
            // and the hardware access hint is refreshed when it is done.
            var elevated = ProcessElevationHelper.IsElevated();
            var pawnIoInstall = System.Threading.Tasks.Task.Run(() => PawnIoSetupHelper.TryEnsureInstalled(elevated));
            StartupPerformanceCache.BeginWarmup();
            var viewModel = _viewModel = new MainViewModel();
            pawnIoInstall.ContinueWith(_ => viewModel.RefreshHardwareAccessState(),
                System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
            WindowPlacementHelper.Configure(_viewModel.Database.GetSetting, _viewModel.Database.SetSetting);

            var mainWindow = new MainWindow(_viewModel);
            MainWindow = mainWindow;
            if (ScreenshotMode.IsActive)
            {
                var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "screenshots",
                    LocalizationService.GetLanguageFolder(ScreenshotMode.Language));
                Directory.CreateDirectory(folder);
                _ = RunScreenshotsAsync(mainWindow, folder);
                return;
            }

            // Started with Windows: the program waits in the notification area.
            if (!AutostartMode.IsActive)
                mainWindow.Show();
            _viewModel.ApplyGameOverlayStartupState();
        }

        partial void StopProgram()
        {
            _viewModel?.Dispose();
        }

        private async System.Threading.Tasks.Task RunScreenshotsAsync(MainWindow mainWindow, string folder)
        {
            try
            {
                await new WebsiteScreenshotCapture(mainWindow, _viewModel, folder).RunAsync();
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError(ex, "Website screenshot run failed.", nameof(App));
            }

            Shutdown();
        }
    }
}

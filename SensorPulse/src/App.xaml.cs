using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SensorPulse.Helpers;

namespace SensorPulse
{
    /// <summary>
    /// The program's start: reads the start arguments, keeps a single instance and catches
    /// unhandled errors; the start-up sequence proper (database, settings, view model, main window)
    /// is in App.Startup.cs.
    /// </summary>
    public partial class App : Application
    {
        private SingleInstanceGuard _singleInstance;

        private void OnStartup(object sender, StartupEventArgs e)
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            AutostartMode.TryActivate(e.Args);
            ScreenshotMode.TryActivate(e.Args);

            try
            {
                _singleInstance = new SingleInstanceGuard(SingleInstanceGuard.DefaultName);
            }
            catch (Exception ex)
            {
                // The slot's objects exist but this start may not open them (another token's
                // instance): it ends rather than staying without a window.
                ApplicationLogger.LogError(ex, "The single-instance check could not open its objects.", nameof(App));
                Shutdown();
                return;
            }

            if (!_singleInstance.TryAcquire(e.Args))
            {
                // Another instance runs: it is brought to the front and this start ends.
                _singleInstance.SignalOwner();
                Shutdown();
                return;
            }

            try
            {
                StartProgram(e);
            }
            catch (Exception ex)
            {
                // Without this the handled UI-thread exception would leave a process with no window.
                ApplicationLogger.LogError(ex, "The program could not start.", nameof(App));
                MessageBox.Show(Loc.Format("Main.StartupError.Message", ex.Message, AppPaths.DataFolder),
                    Loc.Get("Main.StartupError.Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                MainWindow = null;
            }

            if (MainWindow == null)
            {
                // The start ended early (an error, or a restart took over): nothing is shown.
                Shutdown();
                return;
            }

            _singleInstance.ListenForActivation(() => Dispatcher.BeginInvoke(new Action(BringMainWindowToFront)));
        }

        /// <summary>Creates and shows the main window, or ends the start with a message.</summary>
        partial void StartProgram(StartupEventArgs e);

        /// <summary>Stops what the start created before the process ends.</summary>
        partial void StopProgram();

        /// <summary>
        /// Lets a process started to replace this one (restart as administrator or as normal user,
        /// restart after a factory reset) take the single-instance slot while this one shuts down.
        /// </summary>
        public void ReleaseSingleInstanceMutexForHandoff()
        {
            _singleInstance?.Release();
        }

        private void OnExit(object sender, ExitEventArgs e)
        {
            StopProgram();
            _singleInstance?.Dispose();
            ApplicationLogger.FlushPendingEntries();
        }

        private void BringMainWindowToFront()
        {
            var window = MainWindow;
            if (window == null)
                return;

            if (!window.IsVisible)
                window.Show();
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ApplicationLogger.LogError(e.Exception, "Unhandled exception on the UI thread.", nameof(App));
            // The error is shown and the program keeps running.
            e.Handled = true;
            MessageBox.Show(
                Loc.Format("App.Error.Message", e.Exception.Message, ApplicationLogger.LogFolder),
                Loc.Get("App.Error.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ApplicationLogger.LogError(e.ExceptionObject as Exception, "Unhandled exception; the program ends.", nameof(App));
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            ApplicationLogger.LogError(e.Exception, "Unobserved task exception.", nameof(App));
            e.SetObserved();
        }
    }
}

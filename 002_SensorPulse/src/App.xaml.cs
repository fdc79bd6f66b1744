using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SensorPulse.Helpers;

namespace SensorPulse
{
    /// <summary>
    /// The program's start: reads the start arguments, keeps a single instance, catches unhandled
    /// errors, then creates the main window and shows it.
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

            _singleInstance = new SingleInstanceGuard(SingleInstanceGuard.DefaultName);
            if (!_singleInstance.TryAcquire(e.Args))
            {
                // Another instance runs: it is brought to the front and this start ends.
                _singleInstance.SignalOwner();
                Shutdown();
                return;
            }

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            _singleInstance.ListenForActivation(() => Dispatcher.BeginInvoke(new Action(BringMainWindowToFront)));
            mainWindow.Show();
        }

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

/*
 * Keeps a window's loading overlay state and starts a view model's loading once its window is
 * shown. The loading code drives LoadingOverlayController in order: Begin or BeginIndeterminate to
 * show it, Report for each step, Complete to hide it. AttachOnLoaded runs InitializeAsync once, on
 * the window's first Loaded event. If InitializeAsync throws, it also completes the overlay so the
 * window is not left covered.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using SensorPulse.ViewModels;

namespace SensorPulse.Helpers
{
    /// <summary>State of a window's loading overlay: title, current step and percent.</summary>
    public sealed class LoadingOverlayController : ObservableObject
    {
        private bool _isInitializing;
        private string _title = string.Empty;
        private string _stepText = string.Empty;
        private int _progress;

        public bool IsInitializing
        {
            get => _isInitializing;
            // All four setters are private and go through the base class's SetProperty, so only
            // Begin, BeginIndeterminate, Report and Complete change the overlay.
            private set => SetProperty(ref _isInitializing, value);
        }

        public string Title
        {
            get => _title;
            private set => SetProperty(ref _title, value);
        }

        public string StepText
        {
            get => _stepText;
            private set => SetProperty(ref _stepText, value);
        }

        public int Progress
        {
            get => _progress;
            private set => SetProperty(ref _progress, value);
        }

        public void Begin(string titleKey, string stepKey)
        {
            Title = Loc.Get(titleKey);
            StepText = Loc.Get(stepKey);
            Progress = 0;
            // IsInitializing is set last, after the title, step and percent, so the overlay shows
            // with its texts already filled and not with those of the previous run.
            IsInitializing = true;
        }

        /// <summary>An overlay without a percentage (e.g. while a benchmark stops); the status may take format arguments.</summary>
        public void BeginIndeterminate(string titleKey, string statusKey, object[] statusArgs)
        {
            Title = Loc.Get(titleKey);
            StepText = statusArgs != null && statusArgs.Length > 0 ? Loc.Format(statusKey, statusArgs) : Loc.Get(statusKey);
            Progress = 0;
            IsInitializing = true;
        }

        public void Report(int percent, string stepKey)
        {
            // Out-of-range percents are clamped, not rejected: Report(130, key) shows 100 and
            // Report(-5, key) shows 0.
            Progress = Math.Max(0, Math.Min(100, percent));
            StepText = Loc.Get(stepKey);
        }

        public void Complete()
        {
            // Progress goes to 100 before the overlay is hidden; a later Begin sets it back to 0.
            Progress = 100;
            IsInitializing = false;
        }
    }

    /// <summary>A view model that loads its data after its window has appeared.</summary>
    public interface IAsyncWindowInitializer
    {
        LoadingOverlayController LoadingOverlay { get; }

        Task InitializeAsync();
    }

    public static class WindowInitializationHelper
    {
        /// <summary>Starts the view model's loading once the window is shown.</summary>
        public static void AttachOnLoaded(Window window, IAsyncWindowInitializer initializer)
        {
            // A null window or initializer leaves nothing attached, and loading never starts.
            if (window == null || initializer == null)
                return;

            // The handler is declared before it is assigned so the lambda can refer to itself when
            // it unsubscribes.
            RoutedEventHandler onLoaded = null;
            onLoaded = async (_, __) =>
            {
                // Unsubscribing first means a later Loaded event on the same window does not start
                // loading a second time.
                window.Loaded -= onLoaded;
                try
                {
                    await initializer.InitializeAsync();
                }
                catch (Exception ex)
                {
                    // Nothing awaits this async handler, so the exception is caught and logged
                    // here. On success the overlay is left for InitializeAsync to complete.
                    initializer.LoadingOverlay?.Complete();
                    ApplicationLogger.LogError(ex, "Window initialization failed.", window.GetType().Name);
                }
            };
            window.Loaded += onLoaded;
        }
    }
}

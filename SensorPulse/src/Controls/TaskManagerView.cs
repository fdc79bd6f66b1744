/*
 * Code-behind that binds a TaskManagerViewModel and forwards UI events to it. Attach works only
 * once until Detach runs, and it passes the host window to the view model. Detach disposes the
 * view model only when disposeOnUnload was requested, and unloading calls Detach only in that
 * case, so otherwise the caller owns the view model's lifetime. The selection handlers turn combo
 * box choices into a priority command or a refresh interval, and the close button closes only a
 * window other than the main one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SensorPulse.ViewModels;

namespace SensorPulse.Controls
{
    public partial class TaskManagerView : UserControl
    {
        public static readonly DependencyProperty IsEmbeddedProperty =
            DependencyProperty.Register(
                nameof(IsEmbedded),
                typeof(bool),
                typeof(TaskManagerView),
                new PropertyMetadata(false));

        private TaskManagerViewModel? _viewModel;
        private Window? _hostWindow;
        private bool _disposeOnUnload;

        public TaskManagerView()
        {
            InitializeComponent();
            Unloaded += OnUnloaded;
        }

        public bool IsEmbedded
        {
            get => (bool)GetValue(IsEmbeddedProperty);
            set => SetValue(IsEmbeddedProperty, value);
        }

        public void Attach(TaskManagerViewModel viewModel, Window? hostWindow, bool disposeOnUnload = false)
        {
            // A second Attach is ignored while one view model is attached, so event wiring and the
            // host window are not replaced.
            if (_viewModel != null)
            {
                return;
            }

            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            _hostWindow = hostWindow;
            DataContext = viewModel;
            // Window.GetWindow returns null when the control is not yet in a window, so the view
            // model may get a null host.
            viewModel.SetHostWindow(hostWindow ?? Window.GetWindow(this));
            _disposeOnUnload = disposeOnUnload;
        }

        public void Detach()
        {
            if (_viewModel == null)
            {
                return;
            }

            // The view model is disposed only if this view was told it owns it.
            if (_disposeOnUnload)
            {
                _viewModel.Dispose();
            }

            _viewModel = null;
            _hostWindow = null;
        }

        public void OnSectionActivated() => _viewModel?.OnActivated();

        public void OnSectionDeactivated() => _viewModel?.OnDeactivated();

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_disposeOnUnload)
            {
                Detach();
            }
        }

        private void OnPrioritySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips demo mode and selection changes made while the view model updates the priority
            // display, so a programmatic change does not run the command again.
            if (_viewModel == null || _viewModel.IsScreenshotDemoMode || _viewModel.IsUpdatingSelectedProcessPriorityDisplay)
            {
                return;
            }

            if (sender is not ComboBox comboBox || comboBox.SelectedItem is not PriorityOption option)
            {
                return;
            }

            _viewModel.SetPriorityCommand.Execute(option.Value);
        }

        private void OnRefreshIntervalChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_viewModel == null
                || sender is not ComboBox comboBox
                || comboBox.SelectedItem is not ComboBoxItem item)
            {
                return;
            }

            // The item's Tag holds the interval in seconds, for example a tag of "5" sets 5; a
            // missing or non-numeric tag changes nothing.
            if (int.TryParse(item.Tag?.ToString(), out var seconds))
            {
                _viewModel.RefreshIntervalSeconds = seconds;
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            var window = _hostWindow ?? Window.GetWindow(this);
            // Never closes the application's main window, so in embedded use the button has no
            // effect.
            if (window != null && window != Application.Current?.MainWindow)
            {
                window.Close();
            }
        }
    }
}

/*
 * Shows the details of one history reading from its view model. Tag-based localized labels are
 * applied at construction and again on every property change of the view model. The height cap of
 * the scroll area is recomputed on load and after every property change. On close the window
 * unsubscribes and calls Detach on the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SensorPulse.Controls;
using SensorPulse.Helpers;
using SensorPulse.ViewModels;

namespace SensorPulse
{
    public partial class HistoryReadingDetailWindow : Window
    {
        private readonly HistoryReadingDetailViewModel _viewModel;

        public HistoryReadingDetailWindow(HistoryReadingDetailViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            LocalizedTagText.Apply(this);
            Loaded += OnLoaded;
            Closed += OnClosed;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            WindowPlacementHelper.AttachSaveOnClose(this, "HistoryReadingDetailWindow");
            WindowPlacementHelper.TryRestore(this, "HistoryReadingDetailWindow");
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplyScrollAreaBounds();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // The handler is removed first, so any PropertyChanged raised during Detach no longer
            // reaches this window.
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.Detach();
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A language change rebuilds the content, so the section labels follow here.
            LocalizedTagText.Apply(this);
            // Runs for every property name, not only for language changes, so content rebuilt for
            // any reason gets its size checked again.
            ApplyScrollAreaBounds();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ApplyScrollAreaBounds()
        {
            // Deferred at Loaded priority so that it runs after pending layout work, when the
            // ActualHeight values reflect the current content.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateLayout();

                double maxWindowHeight = SystemParameters.WorkArea.Height * 0.88;
                MaxHeight = maxWindowHeight;

                // The header is taken as the window height minus the scroll viewer's own height,
                // with a floor of 220.
                double headerHeight = ActualHeight - (ContentScrollViewer?.ActualHeight ?? 0d);
                if (headerHeight < 220d)
                    headerHeight = 220d;

                double availableHeight = maxWindowHeight - headerHeight;
                // Work area 1000 gives a cap of 880, and a 300 header leaves 580, which is clamped
                // to 520; work area 600 gives 528, and a 220 header leaves 308, which is kept;
                // anything under 240 is raised to 240.
                double maxScrollState = Math.Max(240d, Math.Min(520d, availableHeight));

                ContentScrollViewer.MaxHeight = maxScrollState;
                ContentScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}

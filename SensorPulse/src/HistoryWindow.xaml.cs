/*
 * Hosts the history view model and its chart. Selecting a chart point asks the view model for a
 * detail view model for that reading and shows it in a new owned window. Closing the window
 * unhooks the chart event and disposes the view model.
 */
using System.Windows;
using SensorPulse.Helpers;
using SensorPulse.ViewModels;

namespace SensorPulse
{
    /// <summary>
    /// Child window for sensor reading history + chart.
    /// Closing it unsubscribes and disposes the view model.
    /// </summary>
    public partial class HistoryWindow : Window
    {
        public HistoryWindow(HistoryViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Removed again in the Closed handler below, together with the disposal of the view
            // model.
            Chart.PointSelected += OnChartPointSelected;

            Closed += (s, e) =>
            {
                Chart.PointSelected -= OnChartPointSelected;
                viewModel.Dispose();
            };

            WindowPlacementHelper.AttachSaveOnClose(this, "HistoryWindow");
            WindowPlacementHelper.TryRestore(this, "HistoryWindow");
            WindowInitializationHelper.AttachOnLoaded(this, viewModel);
        }

        private void OnChartPointSelected(SensorPulse.Models.SensorReading reading)
        {
            // The view model is read from DataContext at click time. Nothing opens unless a sensor
            // is selected, a reading arrived and a detail view model was produced.
            var viewModel = DataContext as HistoryViewModel;
            if (viewModel?.SelectedSensor == null || reading == null)
                return;

            HistoryReadingDetailViewModel detailViewModel = viewModel.CreateReadingDetailViewModel(reading);
            if (detailViewModel == null)
                return;

            // Each selection creates a separate detail window owned by this one.
            var detailWindow = new HistoryReadingDetailWindow(detailViewModel);
            WindowFocusHelper.ShowOwnedWindow(this, detailWindow);
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

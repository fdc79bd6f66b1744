/*
 * A dialog for choosing a custom time range in UTC, seeded with the starting bounds. OK asks the
 * view model to validate the input. A valid range is copied into FromUtc and ToUtc and closes the
 * dialog with a true result. An invalid range shows the error and keeps the dialog open, and
 * Cancel closes it with false.
 */
using System;
using System.Windows;
using SensorPulse.Helpers;
using SensorPulse.ViewModels;

namespace SensorPulse
{
    public partial class LogTimeRangeWindow : Window
    {
        private readonly LogTimeRangeViewModel _viewModel;

        public LogTimeRangeWindow(DateTime fromUtc, DateTime toUtc)
        {
            InitializeComponent();

            _viewModel = new LogTimeRangeViewModel(fromUtc, toUtc);
            DataContext = _viewModel;
            Title = Loc.Get("Logs.Windows.Time.Custom.Title");
        }

        /// <summary>
        /// Both stay at the default DateTime value unless OK succeeds, so callers should read them
        /// only after a true result.
        /// </summary>
        public DateTime FromUtc { get; private set; }
        public DateTime ToUtc { get; private set; }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            if (!_viewModel.TryGetRangeUtc(out DateTime fromUtc, out DateTime toUtc, out string error))
            {
                ThemedDialogHelper.ShowOk(this,
                    Loc.Get("Logs.Windows.Time.Custom.Error.Title"),
                    error,
                    ThemedDialogMode.Ok);
                // The dialog stays open so the user can correct the input.
                return;
            }

            // The properties are filled before DialogResult is set, so the caller sees them once
            // the dialog returns true.
            FromUtc = fromUtc;
            ToUtc = toUtc;
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

/*
 * Edits the thresholds of one ThresholdItemViewModel through a copy. The dialog binds a new view
 * model built from the source's model and validates the values on save. Only then does it copy the
 * warning, critical, direction and hysteresis values back to the source and close with
 * DialogResult true. Closing the dialog any other way leaves the source unchanged.
 */
using System.Windows;

using System.Windows.Controls;

using SensorPulse.Helpers;

using SensorPulse.Models;

using SensorPulse.ViewModels;



namespace SensorPulse

{
    public partial class ThresholdEditWindow : Window

    {

        private readonly ThresholdItemViewModel _source;



        public ThresholdEditWindow(ThresholdItemViewModel source)

        {

            _source = source;

            InitializeComponent();

            // Because a copy is bound, edits in the dialog never touch the source until a save
            // succeeds.
            DataContext = new ThresholdItemViewModel(source.ToModel(), source.DisplayName);

        }



        private void OnSaveClick(object sender, RoutedEventArgs e)

        {

            if (DataContext is not ThresholdItemViewModel edited)

                return;



            // On invalid values, the localized message is shown and the dialog stays open with the
            // edits kept.
            if (!TryParseValues(edited, out var error))

            {

                MessageBox.Show(error, Title, MessageBoxButton.OK, MessageBoxImage.Warning);

                return;

            }



            // Only these five properties are copied back; any other changes on the copy are
            // dropped.
            _source.WarningValue = edited.WarningValue;

            _source.CriticalValue = edited.CriticalValue;
            _source.LowerIsWorse = edited.LowerIsWorse;
            _source.WarningHysteresis = edited.WarningHysteresis;
            _source.CriticalHysteresis = edited.CriticalHysteresis;
            DialogResult = true;

            Close();

        }



        /// <summary>
        /// Checks the already-bound numeric values. On failure, error holds a localized message; on
        /// success it stays null.
        /// </summary>
        private static bool TryParseValues(ThresholdItemViewModel edited, out string error)

        {

            error = null;

            // Negative values are rejected before any ordering rule is checked.
            if (edited.WarningValue < 0 || edited.CriticalValue < 0)

            {

                error = Loc.Get("Thresholds.Edit.Error.Negative");

                return false;

            }



            // When higher values are worse, critical must be at least the warning value. Example:
            // warning 80 with critical 90 passes, and critical 70 fails. Equal values pass both
            // ordering checks.
            if (!edited.LowerIsWorse && edited.CriticalValue < edited.WarningValue)

            {

                error = Loc.Get("Thresholds.Edit.Error.OrderHigh");

                return false;

            }



            // When lower values are worse, the order flips. Example: warning 20 with critical 10
            // passes, and critical 30 fails.
            if (edited.LowerIsWorse && edited.CriticalValue > edited.WarningValue)

            {

                error = Loc.Get("Thresholds.Edit.Error.OrderLow");

                return false;

            }



            return true;

        }

    }

}

/*
 * Themed modal prompt that shows a title and a message with either Yes/No buttons or a single OK
 * button, and reports the choice through Confirmed.
 */
using System.Windows;
using System.Windows.Media;
using SensorPulse.Helpers;

namespace SensorPulse
{
    public partial class ConfirmationDialog : Window
    {
        public ConfirmationDialog(string title, string message, ThemedDialogMode mode)
        {
            InitializeComponent();
            Title = title ?? string.Empty;
            MessageText.Text = message ?? string.Empty;
            ApplyMode(mode);
            WindowThemeHelper.Attach(this);
        }

        /// <summary>
        /// Stays false if the dialog is closed without a button, for example from the title bar.
        /// Both Yes and OK set it to true.
        /// </summary>
        public bool Confirmed { get; private set; }

        private void ApplyMode(ThemedDialogMode mode)
        {
            bool yesNo = mode == ThemedDialogMode.YesNo;
            YesButton.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
            NoButton.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
            OkButton.Visibility = yesNo ? Visibility.Collapsed : Visibility.Visible;

            // Information mode tints the icon with AccentBrush and every other mode uses
            // WarningBrush. If the resource cannot be found, the icon keeps the strokes set in
            // markup.
            Brush iconBrush = mode == ThemedDialogMode.Information
                ? TryFindResource("AccentBrush") as Brush
                : TryFindResource("WarningBrush") as Brush;
            if (iconBrush == null)
            {
                return;
            }

            IconTriangle.Stroke = iconBrush;
            IconMark.Stroke = iconBrush;
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = true;
            // Setting DialogResult closes the window when it was opened with ShowDialog.
            DialogResult = true;
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            DialogResult = false;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = true;
            DialogResult = true;
        }
    }
}

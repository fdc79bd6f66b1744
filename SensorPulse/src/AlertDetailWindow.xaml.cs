/*
 * Shows the full details of one alert object, which is either an ActiveAlertViewModel, an
 * AlertEntry or any other object, and binds it as the DataContext. The constructor works out the
 * sensor identifier and the window title once. It shows the first-seen and occurrence fields only
 * for live alerts and subscribes to language changes until the window closes. For objects of other
 * types, the title text and the identifier come from public string properties found by name
 * through reflection. The history button hands the identifier to the optional callback that the
 * caller supplied.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Models;
using SensorPulse.ViewModels;

namespace SensorPulse
{
    /// <summary>
    /// Full-details window for a single Active Alert or Alert History row.
    /// </summary>
    public partial class AlertDetailWindow : Window
    {
        /// <summary>
        /// Kept so that a later language change can rebuild the title and notify this same object.
        /// </summary>
        private readonly object _alert;
        private readonly Action<string> _openHistory;
        private readonly string _sensorIdentifier;

        public AlertDetailWindow(object alert, Action<string> openHistory = null)
        {
            InitializeComponent();

            _alert = alert;
            DataContext = alert;
            _openHistory = openHistory;
            // _openHistory and _sensorIdentifier must both be set before ConfigureLiveAlertFields
            // runs, because it reads both to decide whether the history button shows.
            _sensorIdentifier = ResolveSensorIdentifier(alert);
            Title = BuildTitle(alert);
            ConfigureLiveAlertFields(alert);
            // LanguageChanged is reached through the type, so it is a static event; OnClosed
            // removes the handler so a closed window does not stay subscribed.
            LocalizationService.LanguageChanged += OnLanguageChanged;
            Closed += OnClosed;

            WindowPlacementHelper.AttachSaveOnClose(this, "AlertDetailWindow");
            WindowPlacementHelper.TryRestore(this, "AlertDetailWindow");
        }

        private void OnClosed(object sender, EventArgs e)
        {
            LocalizationService.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            Title = BuildTitle(_alert);
            // Only the two known alert types get a change notification; any other object only gets
            // the new title.
            if (_alert is ActiveAlertViewModel live)
                live.NotifySeverityTextChanged();
            else if (_alert is AlertEntry entry)
                entry.NotifyLocalizedTextChanged();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnOpenHistoryClick(object sender, RoutedEventArgs e)
        {
            // Repeats the visibility rule, so a click does nothing when there is no callback or no
            // identifier.
            if (string.IsNullOrEmpty(_sensorIdentifier) || _openHistory == null)
                return;
            _openHistory(_sensorIdentifier);
        }

        private void ConfigureLiveAlertFields(object alert)
        {
            if (alert is ActiveAlertViewModel live)
            {
                LiveFieldsPanel.Visibility = Visibility.Visible;
                // This is a custom pattern with weekday and month names and a 24-hour clock, and
                // the names follow the current culture.
                FirstSeenBox.Text = live.FirstSeen.ToString("dddd, MMMM dd, yyyy HH:mm:ss");
                OccurrencesBox.Text = live.Occurrences.ToString();
            }
            else
            {
                LiveFieldsPanel.Visibility = Visibility.Collapsed;
            }

            // The button appears only when a callback exists and the identifier is non-empty.
            OpenHistoryButton.Visibility = _openHistory != null
                && !string.IsNullOrEmpty(_sensorIdentifier)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private static string BuildTitle(object alert)
        {
            // If the property is missing, is not a string, or holds null, the localized fallback
            // text is used in its place.
            string severity = GetString(alert, "SeverityText") ?? Loc.Get("AlertDetail.Title.SeverityFallback");
            string sensor = GetString(alert, "SensorName") ?? Loc.Get("AlertDetail.Title.SensorFallback");
            return Loc.Format("AlertDetail.Title.Format", severity, sensor);
        }

        private static string ResolveSensorIdentifier(object alert)
        {
            if (alert is ActiveAlertViewModel live)
                return live.SensorIdentifier;
            if (alert is AlertEntry entry)
                return entry.SensorIdentifier;
            // Other types without a public string SensorIdentifier give null here, which hides the
            // history button.
            return GetString(alert, "SensorIdentifier");
        }

        private static string GetString(object alert, string propertyName)
        {
            if (alert == null)
                return null;

            // Looks up a public property by its exact name; a value that is not a string turns
            // into null through the as cast.
            var property = alert.GetType().GetProperty(propertyName);
            return property?.GetValue(alert) as string;
        }
    }
}

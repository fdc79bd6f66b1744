/*
 * Shows one LogViewerService.LogEntry as the window's data context, titled from the entry's
 * display source. The constructor subscribes to LocalizationService.LanguageChanged and OnClosed
 * unsubscribes. On a language change only the title is rebuilt; unlike the benchmark detail
 * windows, no notification is sent to the entry.
 */
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Services;
using System;
using System.Windows;

namespace SensorPulse
{
    public partial class LogEntryDetailWindow : Window
    {
        private readonly LogViewerService.LogEntry _entry;

        public LogEntryDetailWindow(LogViewerService.LogEntry entry)
        {
            _entry = entry ?? throw new ArgumentNullException(nameof(entry));
            InitializeComponent();
            DataContext = _entry;
            Title = BuildTitle(_entry);
            LocalizationService.LanguageChanged += OnLanguageChanged;
            // Closed removes the LanguageChanged handler so the event no longer reaches this
            // window after it closes.
            Closed += OnClosed;
            WindowPlacementHelper.AttachSaveOnClose(this, nameof(LogEntryDetailWindow));
            WindowPlacementHelper.TryRestore(this, nameof(LogEntryDetailWindow));
        }

        private void OnClosed(object sender, EventArgs e)
        {
            LocalizationService.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            Title = BuildTitle(_entry);
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static string BuildTitle(LogViewerService.LogEntry entry)
        {
            string source = entry?.DisplaySource;
            // An empty or whitespace-only source, such as "  ", gives the plain title instead of a
            // formatted one.
            if (string.IsNullOrWhiteSpace(source))
                return Loc.Get("Logs.Detail.Title");
            return Loc.Format("Logs.Detail.Title.Format", source);
        }
    }
}

/*
 * Shows one BenchmarkScoreSnapshotEntry as the window's data context, titled from the snapshot's
 * display timestamp. The constructor hooks OnLanguageChanged to
 * LocalizationService.LanguageChanged, so a language switch rebuilds the title and has the entry
 * raise its localized-text notification. OnClosed detaches that handler, and the class name is
 * handed to WindowPlacementHelper for both placement calls.
 */
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Models;
using System;
using System.Windows;

namespace SensorPulse
{
    public partial class BenchmarkScoreSnapshotDetailWindow : Window
    {
        private readonly BenchmarkScoreSnapshotEntry _entry;

        public BenchmarkScoreSnapshotDetailWindow(BenchmarkScoreSnapshotEntry entry)
        {
            _entry = entry ?? throw new ArgumentNullException(nameof(entry));
            InitializeComponent();
            DataContext = _entry;
            Title = BuildTitle(_entry);
            LocalizationService.LanguageChanged += OnLanguageChanged;
            // Unsubscribing in OnClosed ends the link from the LocalizationService event to this
            // window once it closes.
            Closed += OnClosed;
            WindowPlacementHelper.AttachSaveOnClose(this, nameof(BenchmarkScoreSnapshotDetailWindow));
            WindowPlacementHelper.TryRestore(this, nameof(BenchmarkScoreSnapshotDetailWindow));
        }

        private void OnClosed(object sender, EventArgs e)
        {
            LocalizationService.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            Title = BuildTitle(_entry);
            // Bound text derived from the entry is re-read only when the entry raises this
            // notification.
            _entry.NotifyLocalizedTextChanged();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static string BuildTitle(BenchmarkScoreSnapshotEntry entry)
        {
            // A null DisplayTimestamp falls back to the generic snapshot title text as the format
            // argument.
            return Loc.Format("Benchmark.Snapshot.Detail.Title.Format", entry?.DisplayTimestamp ?? Loc.Get("Benchmark.Snapshot.Detail.Title"));
        }
    }
}

/*
 * Shows one BenchmarkRunEntry as the window's data context, titled from the entry's test type
 * through Loc. The constructor subscribes OnLanguageChanged to
 * LocalizationService.LanguageChanged, so a language switch rebuilds the title and asks the entry
 * to refresh its localized text; OnClosed removes that subscription.
 */
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Models;
using System;
using System.Windows;

namespace SensorPulse
{
    public partial class BenchmarkRunDetailWindow : Window
    {
        private readonly BenchmarkRunEntry _entry;

        public BenchmarkRunDetailWindow(BenchmarkRunEntry entry)
        {
            // A null entry throws before InitializeComponent runs, so no half-built window exists.
            _entry = entry ?? throw new ArgumentNullException(nameof(entry));
            InitializeComponent();
            DataContext = _entry;
            Title = BuildTitle(_entry);
            LocalizationService.LanguageChanged += OnLanguageChanged;
            // The handler sits on an event reached through the LocalizationService type, so it
            // must be removed when the window closes or the closed window keeps receiving language
            // changes.
            Closed += OnClosed;
            WindowPlacementHelper.AttachSaveOnClose(this, nameof(BenchmarkRunDetailWindow));
            WindowPlacementHelper.TryRestore(this, nameof(BenchmarkRunDetailWindow));
        }

        private void OnClosed(object sender, EventArgs e)
        {
            LocalizationService.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            Title = BuildTitle(_entry);
            _entry.NotifyLocalizedTextChanged();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static string BuildTitle(BenchmarkRunEntry entry)
        {
            // When DisplayTestType is null, the generic detail title text is passed as the format
            // argument instead.
            return Loc.Format("Benchmark.Detail.Title.Format", entry?.DisplayTestType ?? Loc.Get("Benchmark.Detail.Title"));
        }
    }
}

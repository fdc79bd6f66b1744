/*
 * Shows one historical sensor reading in a detail view. The constructor builds the display content
 * with HistoryReadingDetailBuilder, and every bound property reads from that single content
 * object. Unless screenshot mode is active, an AI analysis then runs in the background, and its
 * result is written into the same content on the UI dispatcher. A language change rebuilds the
 * content and starts the analysis again. Detach must be called when the view closes: it cancels
 * pending analysis and unsubscribes from the static LanguageChanged event, which would otherwise
 * keep this instance alive.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.ViewModels
{
    public sealed class HistoryReadingDetailViewModel : INotifyPropertyChanged
    {
        private readonly SensorOption _sensor;
        private readonly SensorReading _reading;
        private readonly AlertService _thresholds;
        private readonly DatabaseService _database;
        private readonly ReadingDetailChartContext _chart;
        private readonly OllamaReadingInsightService _ollama;
        /// <summary>
        /// One token is shared by every AI run. Detach cancels it once and it is never recreated,
        /// so after Detach no run can update the view.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// RefreshContent replaces this object as a whole, and AI runs compare their captured copy
        /// against it to tell whether their result is stale.
        /// </summary>
        private HistoryReadingDetailContent _content;
        private bool _detached;

        public HistoryReadingDetailViewModel(
            SensorOption sensor,
            SensorReading reading,
            AlertService thresholds,
            DatabaseService database,
            ReadingDetailChartContext chart)
        {
            _sensor = sensor;
            _reading = reading;
            // A null thresholds argument falls back to a default AlertService, so the builder
            // always receives one.
            _thresholds = thresholds ?? new AlertService();
            _database = database;
            _chart = chart;
            _ollama = new OllamaReadingInsightService(database);
            // This must come before the AI load, which returns early while the content is still
            // null.
            RefreshContent();
            if (!ScreenshotMode.IsActive)
                LoadAiInsightAsync();
            LocalizationService.LanguageChanged += OnLanguageChanged;
        }

        public string SensorName => _content.SensorName;

        public string HardwareName => _content.HardwareName;

        public string DisplayValue => _content.DisplayValue;

        public DateTime Timestamp => _content.Timestamp;

        public SensorSeverity Severity => _content.Severity;

        public string SeverityText => _content.SeverityText;

        public string ThresholdText => _content.ThresholdText;

        public string Summary => _content.Summary;

        public string Explanation => _content.Explanation;

        public IReadOnlyList<string> ContextInsights => _content.ContextInsights;

        public IReadOnlyList<string> Solutions => _content.Solutions;

        public string AiAnalysis => _content.AiAnalysis;

        public string AiStatusText => _content.AiStatusText;

        public bool HasContextInsights => _content.HasContextInsights;

        public bool HasSolutions => _content.HasSolutions;

        public bool IsAiLoading => _content.IsAiLoading;

        public bool IsAiAvailable => _content.IsAiAvailable;

        public bool HasAiSection => _content.HasAiSection;

        /// <summary>
        /// The title is recomputed on every read, so the all-properties notification also refreshes
        /// it.
        /// </summary>
        public string Title =>
            Loc.Format("History.Detail.Title.Format", SeverityText, SensorName);

        public event PropertyChangedEventHandler PropertyChanged;

        public void Detach()
        {
            // The guard makes a repeated call harmless; without it, Cancel on the already disposed
            // source would throw ObjectDisposedException.
            if (_detached)
                return;
            _detached = true;
            _cancellation.Cancel();
            _cancellation.Dispose();
            LocalizationService.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            RefreshContent();
            // The earlier run is not cancelled here. Its result is dropped later because its
            // captured content no longer matches the rebuilt one.
            LoadAiInsightAsync();
        }

        private void RefreshContent()
        {
            _content = HistoryReadingDetailBuilder.Build(
                _sensor, _reading, _thresholds, _chart, _database);
            // An empty property name tells bindings that every property may have changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        private async Task LoadAiInsightAsync()
        {
            if (_content == null)
                return;
            // This captures the content the run belongs to, for the staleness check after the
            // await.
            var content = _content;
            _content.IsAiLoading = true;
            _content.HasAiSection = true;
            _content.AiStatusText = Loc.Get("History.Detail.Ai.Loading");
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
            try
            {
                // The reading's own type and unit win over the sensor's. For example, if the
                // reading's Unit is null and the sensor's is "°C", the analysis uses "°C".
                var sensorType = _reading.SensorType ?? _sensor.SensorType;
                var unit = _reading.Unit ?? _sensor.Unit;
                var snapshot = ReadingTrendAnalyzer.Analyze(_chart?.ChartReadings, _reading, sensorType, unit);
                // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
                // the update below is marshalled through the dispatcher.
                var aiResult = await _ollama
                    .TryAnalyzeAsync(
                        _sensor,
                        _reading,
                        _chart,
                        snapshot,
                        _content.ContextInsights,
                        _content.RuleSolutions,
                        _cancellation.Token)
                    .ConfigureAwait(false);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Once Detach has cancelled, a late AI result is dropped and the closed view
                    // is not updated; so is a result for content a language change has replaced.
                    if (_cancellation.IsCancellationRequested || content != _content)
                        return;
                    HistoryReadingDetailBuilder.ApplyAiInsight(_content, aiResult);
                    _content.IsAiLoading = false;
                    // An unavailable result shows its own status text, or the localized
                    // "unavailable" text when it provides none.
                    if (!aiResult.IsAvailable)
                        _content.AiStatusText = aiResult.StatusText ?? Loc.Get("History.Detail.Ai.Unavailable");
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // Cancellation ends the run silently. Any other failure stops the loading state
                // and shows the localized error text, unless Detach has already cancelled.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (_cancellation.IsCancellationRequested)
                        return;
                    _content.IsAiLoading = false;
                    _content.AiStatusText = Loc.Get("History.Detail.Ai.Error");
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
                });
            }
        }
    }
}

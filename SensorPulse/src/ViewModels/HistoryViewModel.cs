/*
 * Loads one sensor's readings from DatabaseService for a time range and exposes them as a
 * downsampled chart series, min/max/average figures and a localized summary line. The range is
 * either a duration counted back from now (days + hours + minutes) or a From–To range; setting one
 * clears the other, and TryBuildRange turns the current fields into start, end and label.
 * LoadAsync queries on a worker thread, and a generation counter lets only the newest load apply
 * its result. Loading begins with InitializeAsync; after that, sensor changes and RefreshCommand
 * trigger it. The summary is kept as key plus arguments so a language change can re-render it, and
 * Dispose ends the language subscription.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.ViewModels
{
    /// <summary>
    /// History window: one sensor's stored readings over a time range, either the last
    /// minutes/hours/days or a From–To range, drawn downsampled with min/max/average of the range.
    /// </summary>
    public sealed class HistoryViewModel : ObservableObject, IAsyncWindowInitializer, IDisposable
    {
        private readonly DatabaseService _database;
        /// <summary>
        /// Used only in the footer's retention text.
        /// </summary>
        private readonly int _retentionDays;
        private SensorOption _selectedSensor;
        private bool _initialized;
        private bool _isLoading;
        /// <summary>
        /// Incremented by every LoadAsync and by Dispose. A load applies its result only while the
        /// counter still equals the value it took.
        /// </summary>
        private int _loadGeneration;
        private int _rangeMinutes;
        /// <summary>
        /// The default range is the last hour.
        /// </summary>
        private int _rangeHours = 1;
        private int _rangeDays;
        private DateTime? _fromDate;
        private int _fromHour;
        private int _fromMinute;
        private DateTime? _toDate;
        private int _toHour;
        private int _toMinute;
        /// <summary>
        /// _rangeReadings holds every reading of the last load and feeds the stats, the count and
        /// the export. _chartReadings is the downsampled copy that is drawn.
        /// </summary>
        private IReadOnlyList<SensorReading> _chartReadings = new List<SensorReading>();
        private List<SensorReading> _rangeReadings = new List<SensorReading>();
        private DateTime _rangeFrom;
        private DateTime _rangeTo;
        private string _rangeLabel = string.Empty;
        private string _summaryText;
        /// <summary>
        /// Localization key and arguments of the current summary. The key is null while SummaryText
        /// holds text that cannot be re-rendered, such as an export result or a range error.
        /// </summary>
        private string _summaryKey;
        private object[] _summaryArgs;
        private DateTime? _lastUpdated;
        private ReadingStats _stats;

        public HistoryViewModel(DatabaseService database, List<SensorOption> sensors, int retentionDays)
        {
            _database = database;
            _retentionDays = retentionDays;
            Sensors = sensors ?? new List<SensorOption>();
            // Fire-and-forget is acceptable here because LoadAsync handles its own errors, and the
            // command is disabled while a load runs.
            RefreshCommand = new RelayCommand(_ => { var ignored = LoadAsync(); }, _ => !IsLoading);
            // Export needs a finished load with at least one reading.
            ExportCommand = new RelayCommand(_ => ExportVisibleReadings(), _ => !IsLoading && _rangeReadings.Count > 0);
            SetSummary(Sensors.Count == 0 ? "History.Summary.NoSensors" : "History.Summary.SelectSensor");
            LocalizationService.LanguageChanged += OnLanguageChanged;
        }

        public LoadingOverlayController LoadingOverlay { get; } = new LoadingOverlayController();

        public IList<SensorOption> Sensors { get; }

        public SensorOption SelectedSensor
        {
            get => _selectedSensor;
            set
            {
                // Only a real change loads, and only after InitializeAsync has run; an earlier
                // choice waits for that first load.
                if (!SetProperty(ref _selectedSensor, value))
                    return;

                OnPropertyChanged(nameof(Unit));
                if (_initialized)
                    _ = LoadAsync();
            }
        }

        public string Unit => SelectedSensor?.Unit;

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                // Both commands depend on IsLoading, so their CanExecute is re-queried on each
                // change.
                if (!SetProperty(ref _isLoading, value))
                    return;

                ((RelayCommand)RefreshCommand).RaiseCanExecuteChanged();
                ((RelayCommand)ExportCommand).RaiseCanExecuteChanged();
            }
        }

        /// <summary>The readings drawn: the range's readings, at most ChartDownsampler.DefaultMaxPoints.</summary>
        public IReadOnlyList<SensorReading> ChartReadings
        {
            get => _chartReadings;
            private set => SetProperty(ref _chartReadings, value);
        }

        /// <summary>Number of stored readings in the range before downsampling.</summary>
        public int RawDataPointCount => _rangeReadings.Count;

        public bool HasData => _rangeReadings.Count > 0;

        public int RangeMinutes
        {
            get => _rangeMinutes;
            // Changing a duration does not reload; the new range applies on the next load.
            set => SetDuration(ref _rangeMinutes, value);
        }

        public int RangeHours
        {
            get => _rangeHours;
            set => SetDuration(ref _rangeHours, value);
        }

        public int RangeDays
        {
            get => _rangeDays;
            set => SetDuration(ref _rangeDays, value);
        }

        /// <summary>Start of a From–To range; setting a date resets the last-duration fields to 0.</summary>
        public DateTime? FromDate
        {
            get => _fromDate;
            set => SetRangeDate(ref _fromDate, value);
        }

        public int FromHour
        {
            get => _fromHour;
            // Hours are clamped to 0–23 and minutes to 0–59 in these setters, so 25 becomes 23.
            set => SetRangeTime(ref _fromHour, Math.Max(0, Math.Min(23, value)));
        }

        public int FromMinute
        {
            get => _fromMinute;
            set => SetRangeTime(ref _fromMinute, Math.Max(0, Math.Min(59, value)));
        }

        /// <summary>End of a From–To range; empty means up to now.</summary>
        public DateTime? ToDate
        {
            get => _toDate;
            set => SetRangeDate(ref _toDate, value);
        }

        public int ToHour
        {
            get => _toHour;
            set => SetRangeTime(ref _toHour, Math.Max(0, Math.Min(23, value)));
        }

        public int ToMinute
        {
            get => _toMinute;
            set => SetRangeTime(ref _toMinute, Math.Max(0, Math.Min(59, value)));
        }

        public int[] HourOptions { get; } = Enumerable.Range(0, 24).ToArray();
        public int[] MinuteOptions { get; } = Enumerable.Range(0, 60).ToArray();

        /// <summary>
        /// Either date switches to From–To mode, even when only ToDate is set; TryBuildRange then
        /// reports the missing From.
        /// </summary>
        public bool IsFromToRange => FromDate.HasValue || ToDate.HasValue;

        public string RangeLabel => _rangeLabel;

        /// <summary>The chosen range as text with its start and end, or the reason it is invalid.</summary>
        public string TimeRangePreview => TryBuildRange(DateTime.Now, out var from, out var to, out var label, out var error)
            ? Loc.Format("History.TimeRange.Preview", from.ToString("g"), to.ToString("g"), label)
            : error;

        public string SummaryText
        {
            get => _summaryText;
            private set => SetProperty(ref _summaryText, value);
        }

        public string MinimumDisplay => FormatStat(_stats?.Minimum);
        public string MaximumDisplay => FormatStat(_stats?.Maximum);
        public string AverageDisplay => FormatStat(_stats?.Average);
        /// <summary>
        /// With no stats the timestamps are empty, while the value displays show a dash.
        /// </summary>
        public string MinimumTimestamp => _stats?.MinimumAt.ToString("g") ?? string.Empty;
        public string MaximumTimestamp => _stats?.MaximumAt.ToString("g") ?? string.Empty;

        public string RetentionText => Loc.Format("History.Footer.Retention", _retentionDays);

        public string LastUpdatedText => _lastUpdated.HasValue
            ? Loc.Format("History.Footer.LastUpdated", _lastUpdated.Value.ToString("T"))
            : string.Empty;

        public string WindowTitle => SelectedSensor == null
            ? Loc.Get("History.Title.Default")
            : SelectedSensor.DisplayName + " – " + Loc.Get("History.Title.WithSensor");

        public ICommand RefreshCommand { get; }
        public ICommand ExportCommand { get; }

        /// <summary>Preselects a sensor without loading; the window's InitializeAsync loads it.</summary>
        public void PrepareInitialSensor(SensorOption sensor)
        {
            if (sensor == null)
                return;

            // The backing field is set directly so the setter's load does not run. The three
            // notifications let bindings show the sensor, unit and title at once.
            _selectedSensor = sensor;
            OnPropertyChanged(nameof(SelectedSensor));
            OnPropertyChanged(nameof(Unit));
            OnPropertyChanged(nameof(WindowTitle));
        }

        public async Task InitializeAsync()
        {
            LoadingOverlay.Begin("History.Loading.Title", "History.Loading.Step.Chart");
            try
            {
                // Set before the first load so that later SelectedSensor changes load immediately.
                _initialized = true;
                await LoadAsync();
            }
            finally
            {
                // The overlay is closed even if the load throws.
                LoadingOverlay.Complete();
            }
        }

        /// <summary>
        /// Reads the selected sensor's readings for the range on a worker thread; a load started
        /// later wins over one still running.
        /// </summary>
        public async Task LoadAsync()
        {
            // Taking a new generation first marks any running load as stale, even when this call
            // ends early for lack of a sensor.
            int generation = ++_loadGeneration;
            OnPropertyChanged(nameof(WindowTitle));
            var sensor = SelectedSensor;
            if (sensor == null)
            {
                // With no sensor, the chart and stats are emptied and the summary asks for a
                // sensor or says none exist.
                ShowReadings(new List<SensorReading>());
                SetSummary(Sensors.Count == 0 ? "History.Summary.NoSensors" : "History.Summary.SelectSensor");
                return;
            }

            // An invalid range leaves the previously loaded readings on screen and shows only the
            // error. The error is not stored as a key, so a language change keeps its text as is.
            if (!TryBuildRange(DateTime.Now, out var from, out var to, out var label, out var error))
            {
                SummaryText = error;
                _summaryKey = null;
                return;
            }

            IsLoading = true;
            SetSummary("History.Summary.Loading");
            try
            {
                // Without a database the result is an empty list, which is reported as no data.
                var rows = _database == null
                    ? new List<SensorReading>()
                    : await Task.Run(() => _database.GetReadingsRange(sensor.Identifier, sensor.HardwareType, from, to));
                // A newer load or Dispose moved the counter while the query ran, so this result is
                // dropped.
                if (generation != _loadGeneration)
                    return;

                _rangeFrom = from;
                _rangeTo = to;
                _rangeLabel = label;
                ShowReadings(rows ?? new List<SensorReading>());
                _lastUpdated = DateTime.Now;
                OnPropertyChanged(nameof(LastUpdatedText));
                OnPropertyChanged(nameof(RangeLabel));
                // The count in the summary is the raw count before downsampling.
                if (_rangeReadings.Count == 0)
                    SetSummary("History.Summary.NoData", label);
                else
                    SetSummary("History.Summary.DataPoints", _rangeReadings.Count, label);
            }
            catch (Exception ex)
            {
                // A stale load's error is neither logged nor shown.
                if (generation != _loadGeneration)
                    return;

                ApplicationLogger.LogError(ex, "Loading the sensor history failed.", nameof(HistoryViewModel));
                ShowReadings(new List<SensorReading>());
                SetSummary("History.Summary.Error", ex.Message);
            }
            finally
            {
                // Only the newest load clears IsLoading, so a stale load cannot re-enable the
                // commands while a newer one runs.
                if (generation == _loadGeneration)
                    IsLoading = false;
            }
        }

        /// <summary>
        /// From–To when a date is set (From is then required and must not be after To; an empty To
        /// means now), otherwise the last minutes + hours + days, which must be more than zero.
        /// </summary>
        private bool TryBuildRange(DateTime now, out DateTime from, out DateTime to, out string label, out string error)
        {
            // Outputs default to now and null so that every return path leaves them assigned.
            from = to = now;
            label = error = null;
            if (IsFromToRange)
            {
                if (!FromDate.HasValue)
                {
                    error = Loc.Get("History.Summary.InvalidSinceTimeRange");
                    return false;
                }

                // The date is cut to midnight before the chosen hour and minute are added. For
                // example, a From date at 14:30 with no To date covers 14:30 that day up to now.
                from = FromDate.Value.Date.AddHours(FromHour).AddMinutes(FromMinute);
                if (ToDate.HasValue)
                    to = ToDate.Value.Date.AddHours(ToHour).AddMinutes(ToMinute);
                // Equal start and end are allowed; only a start after the end is rejected.
                if (from > to)
                {
                    error = Loc.Get("History.Summary.InvalidRangeOrder");
                    return false;
                }

                label = ToDate.HasValue
                    ? Loc.Format("History.TimeRange.RangeComposite", from.ToString("g"), to.ToString("g"))
                    : Loc.Format("History.TimeRange.SinceComposite", from.ToString("g"));
                return true;
            }

            // The durations add up. For example, 1 day, 2 hours and 0 minutes reach 26 hours back
            // from now, and the label joins the one-day and many-hours texts with the separator
            // while the zero part is left out.
            var span = TimeSpan.FromDays(RangeDays) + TimeSpan.FromHours(RangeHours) + TimeSpan.FromMinutes(RangeMinutes);
            // All three fields at zero give an empty span and the invalid-range error.
            if (span <= TimeSpan.Zero)
            {
                error = Loc.Get("History.Summary.InvalidTimeRange");
                return false;
            }

            from = now - span;
            var parts = new List<string>();
            AddDurationPart(parts, RangeDays, "History.TimeRange.OneDay", "History.TimeRange.ManyDays");
            AddDurationPart(parts, RangeHours, "History.TimeRange.OneHour", "History.TimeRange.ManyHours");
            AddDurationPart(parts, RangeMinutes, "History.TimeRange.OneMinute", "History.TimeRange.ManyMinutes");
            label = Loc.Format("History.TimeRange.LastComposite", string.Join(Loc.Get("History.TimeRange.Separator"), parts));
            return true;
        }

        private static void AddDurationPart(List<string> parts, int value, string oneKey, string manyKey)
        {
            // A value of 1 uses the singular key, a value above 1 the plural key, and 0 or less
            // adds nothing.
            if (value > 0)
                parts.Add(Loc.Format(value == 1 ? oneKey : manyKey, value));
        }

        private void ShowReadings(List<SensorReading> rows)
        {
            // The stats, the chart and the export all come from this one list, so they always
            // describe the same load.
            _rangeReadings = rows;
            _stats = ReadingStats.From(rows);
            // Downsampling only thins the drawn series; the count and the stats use every reading.
            ChartReadings = ChartDownsampler.Downsample(rows, ChartDownsampler.DefaultMaxPoints);
            OnPropertyChanged(nameof(RawDataPointCount));
            OnPropertyChanged(nameof(HasData));
            OnPropertyChanged(nameof(MinimumDisplay));
            OnPropertyChanged(nameof(MaximumDisplay));
            OnPropertyChanged(nameof(AverageDisplay));
            OnPropertyChanged(nameof(MinimumTimestamp));
            OnPropertyChanged(nameof(MaximumTimestamp));
            ((RelayCommand)ExportCommand).RaiseCanExecuteChanged();
        }

        private string FormatStat(double? value)
        {
            // A dash stands for no data or no sensor. Otherwise the value is formatted for the
            // sensor's type and unit with at most one decimal.
            if (!value.HasValue || SelectedSensor == null)
                return "—";

            return SensorUnitHelper.Format(SelectedSensor.SensorType, SelectedSensor.Unit, value.Value, "0.#");
        }

        private void SetDuration(ref int field, int value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Negative values are stored as 0, and the CallerMemberName parameter names the
            // property being set.
            if (!SetProperty(ref field, Math.Max(0, value), propertyName))
                return;

            // A last duration replaces a From–To range.
            if (value > 0 && IsFromToRange)
            {
                // Only a positive duration clears the dates; setting a duration to 0 keeps a
                // From–To range in place.
                _fromDate = null;
                _toDate = null;
                OnPropertyChanged(nameof(FromDate));
                OnPropertyChanged(nameof(ToDate));
                OnPropertyChanged(nameof(IsFromToRange));
            }

            // The preview is raised even when no dates were cleared, since the changed duration
            // alone alters it.
            OnPropertyChanged(nameof(TimeRangePreview));
        }

        private void SetRangeDate(ref DateTime? field, DateTime? value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (!SetProperty(ref field, value, propertyName))
                return;

            // A From–To date resets the last-duration fields to 0.
            if (value.HasValue)
            {
                // The fields are written directly, not through SetDuration, so clearing the
                // durations does not clear the dates again.
                _rangeMinutes = _rangeHours = _rangeDays = 0;
                OnPropertyChanged(nameof(RangeMinutes));
                OnPropertyChanged(nameof(RangeHours));
                OnPropertyChanged(nameof(RangeDays));
            }

            // Clearing both dates leaves the durations at 0, so duration mode then has an empty
            // span until a duration is set.
            OnPropertyChanged(nameof(IsFromToRange));
            OnPropertyChanged(nameof(TimeRangePreview));
        }

        private void SetRangeTime(ref int field, int value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (SetProperty(ref field, value, propertyName))
                OnPropertyChanged(nameof(TimeRangePreview));
        }

        private void SetSummary(string key, params object[] args)
        {
            // Key and arguments are kept so that OnLanguageChanged can format the same summary in
            // the new language.
            _summaryKey = key;
            _summaryArgs = args;
            SummaryText = Loc.Format(key, args);
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // Sensor display names are localized, so each option is told to refresh its name.
            foreach (var sensor in Sensors)
                sensor.NotifyDisplayNameChanged();
            if (_summaryKey != null)
                SummaryText = Loc.Format(_summaryKey, _summaryArgs);
            OnPropertyChanged(nameof(RetentionText));
            OnPropertyChanged(nameof(LastUpdatedText));
            OnPropertyChanged(nameof(TimeRangePreview));
            OnPropertyChanged(nameof(WindowTitle));
        }

        /// <summary>
        /// Detail of one chart point with the range's figures and the stored alert thresholds; null
        /// while no sensor is selected.
        /// </summary>
        public HistoryReadingDetailViewModel CreateReadingDetailViewModel(SensorReading reading)
        {
            if (SelectedSensor == null || reading == null)
                return null;

            // A fresh AlertService is filled from the stored thresholds on every call, so the
            // detail shows the thresholds as currently saved.
            var thresholds = new AlertService();
            AlertThresholdStore.LoadInto(thresholds, _database);
            // A snapshot of the current range's figures, handed to the detail view model.
            var chart = new ReadingDetailChartContext
            {
                ChartReadings = ChartReadings,
                RangeLabel = RangeLabel,
                MinimumDisplay = MinimumDisplay,
                MaximumDisplay = MaximumDisplay,
                AverageDisplay = AverageDisplay,
                MinimumTimestamp = MinimumTimestamp,
                MaximumTimestamp = MaximumTimestamp,
                RawDataPointCount = RawDataPointCount
            };
            return new HistoryReadingDetailViewModel(SelectedSensor, reading, thresholds, _database, chart);
        }

        /// <summary>Asks for a file and saves the range's readings (not only the drawn points) as CSV.</summary>
        private void ExportVisibleReadings()
        {
            // Nothing is exported without a sensor or readings.
            if (SelectedSensor == null || _rangeReadings.Count == 0)
                return;

            var dialog = new SaveFileDialog
            {
                Filter = Loc.Get("History.Export.Filter"),
                FileName = ExportFileNameHelper.BuildDatedFileName(SelectedSensor.Name, ".csv")
            };
            if (dialog.ShowDialog() != true)
                return;

            // The export result replaces the summary. Clearing the key stops a language change
            // from overwriting it with the earlier summary.
            SummaryText = ExportReadings(dialog.FileName);
            _summaryKey = null;
        }

        internal string ExportReadings(string path)
        {
            try
            {
                // Every reading of the range is written, not only the downsampled chart points.
                CsvExportHelper.ExportHistory(path, SelectedSensor.DisplayName, _rangeReadings);
                return Loc.Get("History.Export.Done");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                // Only I/O, access and argument failures become a message; any other exception
                // reaches the caller.
                return Loc.Format("History.Export.Error", ex.Message);
            }
        }

        public void Dispose()
        {
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            // Moving the counter makes any running load drop its result, and that load does not
            // clear IsLoading.
            _loadGeneration++;
        }

        /// <summary>Minimum, maximum (with their times) and average of the range's readings.</summary>
        private sealed class ReadingStats
        {
            public double Minimum;
            public double Maximum;
            public double Average;
            public DateTime MinimumAt;
            public DateTime MaximumAt;

            public static ReadingStats From(IReadOnlyList<SensorReading> rows)
            {
                // A null or empty list gives null stats, which the displays show as a dash.
                if (rows == null || rows.Count == 0)
                    return null;

                // The first reading seeds minimum and maximum. Because the checks are strict, ties
                // keep the earliest reading in list order; for example, values 3, 1, 1 give
                // minimum 1 at the second reading's time.
                var stats = new ReadingStats { Minimum = rows[0].Value, Maximum = rows[0].Value, MinimumAt = rows[0].Timestamp, MaximumAt = rows[0].Timestamp };
                double sum = 0;
                foreach (var row in rows)
                {
                    sum += row.Value;
                    if (row.Value < stats.Minimum)
                    {
                        stats.Minimum = row.Value;
                        stats.MinimumAt = row.Timestamp;
                    }

                    if (row.Value > stats.Maximum)
                    {
                        stats.Maximum = row.Value;
                        stats.MaximumAt = row.Timestamp;
                    }
                }

                // The average is taken over all readings; for example, 2, 4 and 9 give 5.
                stats.Average = sum / rows.Count;
                return stats;
            }
        }
    }
}

/*
 * Supplies the localized labels and formatted live values for the overlay shown while a benchmark
 * runs. The constructor fills the labels once and subscribes to the static LanguageChanged event
 * so they are fetched again after a language switch; Dispose must be called to remove that
 * subscription. The caller pushes raw numbers through Update, which turns each into display text
 * with the current culture. Missing or invalid readings become the localized empty-value text
 * rather than a number.
 */
using System;
using System.Globalization;
using SensorPulse.Helpers;
using SensorPulse.Localization;

namespace SensorPulse.ViewModels
{
    public sealed class BenchmarkOverlayViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Kept in a field so Dispose can remove the very delegate that was added; the static event
        /// would otherwise keep this instance reachable.
        /// </summary>
        private readonly EventHandler _languageChangedHandler;
        private string _title;
        private string _elapsed;
        private string _progress;
        private string _fps;
        private string _avgFps;
        private string _gpuLoad;
        private string _cpuLoad;
        private string _gpuTemp;
        private string _cpuTemp;
        private string _peakGpuTemp;
        private string _peakCpuTemp;
        private string _mode;

        public BenchmarkOverlayViewModel()
        {
            // Labels are filled before subscribing, so they are set even if no language change
            // ever fires.
            RefreshLabels();
            _languageChangedHandler = (_, __) => RefreshLabels();
            LocalizationService.LanguageChanged += _languageChangedHandler;
        }

        public string Title
        {
            get => _title;
            private set => SetProperty(ref _title, value);
        }

        /// <summary>
        /// Label properties have private setters and are written only by RefreshLabels.
        /// </summary>
        public string ElapsedLabel { get; private set; }

        public string Elapsed
        {
            get => _elapsed;
            private set => SetProperty(ref _elapsed, value);
        }

        public string ProgressLabel { get; private set; }

        public string Progress
        {
            get => _progress;
            private set => SetProperty(ref _progress, value);
        }

        public string FpsLabel { get; private set; }

        public string Fps
        {
            get => _fps;
            private set => SetProperty(ref _fps, value);
        }

        public string AvgFpsLabel { get; private set; }

        public string AvgFps
        {
            get => _avgFps;
            private set => SetProperty(ref _avgFps, value);
        }

        public string GpuLoadLabel { get; private set; }

        public string GpuLoad
        {
            get => _gpuLoad;
            private set => SetProperty(ref _gpuLoad, value);
        }

        public string CpuLoadLabel { get; private set; }

        public string CpuLoad
        {
            get => _cpuLoad;
            private set => SetProperty(ref _cpuLoad, value);
        }

        public string GpuTempLabel { get; private set; }

        public string GpuTemp
        {
            get => _gpuTemp;
            private set => SetProperty(ref _gpuTemp, value);
        }

        public string CpuTempLabel { get; private set; }

        public string CpuTemp
        {
            get => _cpuTemp;
            private set => SetProperty(ref _cpuTemp, value);
        }

        public string PeakGpuTempLabel { get; private set; }

        public string PeakGpuTemp
        {
            get => _peakGpuTemp;
            private set => SetProperty(ref _peakGpuTemp, value);
        }

        public string PeakCpuTempLabel { get; private set; }

        public string PeakCpuTemp
        {
            get => _peakCpuTemp;
            private set => SetProperty(ref _peakCpuTemp, value);
        }

        public string ModeLabel { get; private set; }

        public string Mode
        {
            get => _mode;
            private set => SetProperty(ref _mode, value);
        }

        /// <summary>
        /// Replaces every value property in one call; Mode is localized here, so after a language
        /// switch it shows the new language only at the next Update. Null load and temperature
        /// arguments mean no reading.
        /// </summary>
        public void Update(
            double elapsedSeconds,
            double progressPercent,
            double fps,
            double avgFps,
            double? gpuLoad,
            double? cpuLoad,
            double? gpuTemp,
            double? cpuTemp,
            double peakGpuTemp,
            double peakCpuTemp,
            bool liteMode)
        {
            Elapsed = FormatSeconds(elapsedSeconds);
            Progress = FormatPercent(progressPercent);
            Fps = FormatFps(fps);
            AvgFps = FormatFps(avgFps);
            GpuLoad = FormatPercent(gpuLoad);
            CpuLoad = FormatPercent(cpuLoad);
            GpuTemp = FormatTemp(gpuTemp);
            CpuTemp = FormatTemp(cpuTemp);
            // Peak temperatures arrive as plain doubles; zero or less is treated as no peak yet
            // and mapped to null, e.g. 0 gives the empty text while 71.4 is formatted normally.
            PeakGpuTemp = FormatTemp(peakGpuTemp > 0 ? peakGpuTemp : (double?)null);
            PeakCpuTemp = FormatTemp(peakCpuTemp > 0 ? peakCpuTemp : (double?)null);
            Mode = liteMode
                ? Loc.Get("Benchmark.Profile.GpuLite")
                : Loc.Get("Benchmark.Overlay.Mode.Normal");
        }

        private void RefreshLabels()
        {
            Title = Loc.Get("Benchmark.Overlay.Title");
            ElapsedLabel = Loc.Get("Benchmark.Overlay.Elapsed");
            ProgressLabel = Loc.Get("Benchmark.Overlay.Progress");
            FpsLabel = Loc.Get("Main.Overlay.Fps");
            AvgFpsLabel = Loc.Get("Benchmark.Overlay.AvgFps");
            GpuLoadLabel = Loc.Get("Main.Overlay.Gpu");
            CpuLoadLabel = Loc.Get("Main.Overlay.Cpu");
            GpuTempLabel = Loc.Get("Benchmark.Overlay.GpuTemp");
            CpuTempLabel = Loc.Get("Benchmark.Overlay.CpuTemp");
            PeakGpuTempLabel = Loc.Get("Benchmark.Overlay.PeakGpu");
            PeakCpuTempLabel = Loc.Get("Benchmark.Overlay.PeakCpu");
            ModeLabel = Loc.Get("Benchmark.Profile.Label");
        }

        private static string FormatSeconds(double seconds)
        {
            // The "0" format rounds to whole seconds, e.g. 12.6 becomes "13 s".
            return string.Format(CultureInfo.CurrentCulture, "{0:0} s", seconds);
        }

        private static string FormatPercent(double? value)
        {
            // Null and NaN both map to the empty text; the number itself is passed unrounded, so
            // the localized format string decides the digits shown.
            if (!value.HasValue || double.IsNaN(value.Value))
            {
                return Loc.Get("Main.Overlay.Value.Empty");
            }

            return string.Format(
                CultureInfo.CurrentCulture,
                Loc.Get("Main.Overlay.Format.Percent"),
                value.Value);
        }

        /// <summary>
        /// Overload for the non-nullable progress value, routed through the nullable version so NaN
        /// progress is handled the same way.
        /// </summary>
        private static string FormatPercent(double value)
        {
            return FormatPercent((double?)value);
        }

        private static string FormatTemp(double? value)
        {
            // Unlike percentages, zero and negative temperatures also count as missing here.
            if (!value.HasValue || double.IsNaN(value.Value) || value.Value <= 0)
            {
                return Loc.Get("Main.Overlay.Value.Empty");
            }

            return string.Format(
                CultureInfo.CurrentCulture,
                Loc.Get("Main.Overlay.Format.Temperature"),
                value.Value);
        }

        private static string FormatFps(double value)
        {
            // Zero, negative and NaN FPS are shown as the empty text.
            if (value <= 0 || double.IsNaN(value))
            {
                return Loc.Get("Main.Overlay.Value.Empty");
            }

            return string.Format(
                CultureInfo.CurrentCulture,
                Loc.Get("Main.Overlay.Format.Fps"),
                value);
        }

        public void Dispose()
        {
            // Removes the static subscription; without it the event keeps this object and its
            // handler alive.
            LocalizationService.LanguageChanged -= _languageChangedHandler;
        }
    }
}

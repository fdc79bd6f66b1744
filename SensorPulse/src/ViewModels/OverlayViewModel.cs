/*
 * Drives the in-game overlay: it turns each batch of sensor samples into CPU/GPU load and
 * temperature text, an FPS value, a 1% low FPS value and a small frametime graph.
 * UpdateFromSamples picks metrics with OverlayMetricsPicker, fills gaps from the last known
 * metrics, feeds the frame rate into an OverlayFpsSampler and an OverlayFrametimeTracker, and
 * rewrites the metric text only when the metrics changed, while FPS text and the graph are
 * refreshed on every call. Labels are localized at construction and on each LanguageChanged event;
 * Dispose removes that subscription and disposes the sampler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Services;

namespace SensorPulse.ViewModels
{
    public class OverlayViewModel : ObservableObject, IDisposable
    {
        private readonly EventHandler _languageChangedHandler;

        private string _cpuLabel;
        private string _gpuLabel;
        private string _cpuLoad = "–";
        private string _gpuLoad = "–";
        private string _cpuTemp = "–";
        private string _gpuTemp = "–";
        private string _fps = "–";
        private string _fps1PercentLow = string.Empty;
        private string _fpsLabel;
        private string _fps1PercentLowLabel;
        private bool _showFrametimeGraph = true;
        private bool _showFps1PercentLow = true;
        /// <summary>
        /// Last applied metrics after gap filling; null until the first update, and used both for
        /// the unchanged check and to reformat text after a language switch.
        /// </summary>
        private OverlayMetricsPicker.Metrics? _lastMetrics;

        /// <summary>
        /// The sampler and tracker are owned by this instance; Dispose disposes the sampler and
        /// resets the tracker.
        /// </summary>
        private readonly OverlayFpsSampler _fpsSampler = new OverlayFpsSampler();
        private readonly OverlayFrametimeTracker _frametimeTracker = new OverlayFrametimeTracker();

        public OverlayViewModel()
        {
            RefreshLabels();
            _languageChangedHandler = (_, __) => RefreshLabels();
            LocalizationService.LanguageChanged += _languageChangedHandler;
        }

        public string CpuLabel
        {
            get => _cpuLabel;
            private set => SetProperty(ref _cpuLabel, value);
        }

        public string GpuLabel
        {
            get => _gpuLabel;
            private set => SetProperty(ref _gpuLabel, value);
        }

        public string CpuLoad
        {
            get => _cpuLoad;
            private set => SetProperty(ref _cpuLoad, value);
        }

        public string GpuLoad
        {
            get => _gpuLoad;
            private set => SetProperty(ref _gpuLoad, value);
        }

        public string CpuTemp
        {
            get => _cpuTemp;
            private set => SetProperty(ref _cpuTemp, value);
        }

        public string GpuTemp
        {
            get => _gpuTemp;
            private set => SetProperty(ref _gpuTemp, value);
        }

        public string FpsLabel
        {
            get => _fpsLabel;
            private set => SetProperty(ref _fpsLabel, value);
        }

        public string Fps1PercentLowLabel
        {
            get => _fps1PercentLowLabel;
            private set => SetProperty(ref _fps1PercentLowLabel, value);
        }

        public string Fps
        {
            get => _fps;
            private set => SetProperty(ref _fps, value);
        }

        public string Fps1PercentLow
        {
            get => _fps1PercentLow;
            private set => SetProperty(ref _fps1PercentLow, value);
        }

        public bool ShowFrametimeGraph
        {
            get => _showFrametimeGraph;
            set => SetProperty(ref _showFrametimeGraph, value);
        }

        public bool ShowFps1PercentLow
        {
            get => _showFps1PercentLow;
            set
            {
                // Turning the 1% low off clears its text at once; turning it on shows a value only
                // after the next ApplyFps.
                if (!SetProperty(ref _showFps1PercentLow, value))
                {
                    return;
                }

                if (!value)
                {
                    Fps1PercentLow = string.Empty;
                }
            }
        }

        private PointCollection _frametimeGraphPoints = new PointCollection();
        private PointCollection _frametimeGraphAreaPoints = new PointCollection();

        public PointCollection FrametimeGraphPoints
        {
            get => _frametimeGraphPoints;
            private set => SetProperty(ref _frametimeGraphPoints, value);
        }

        public PointCollection FrametimeGraphAreaPoints
        {
            get => _frametimeGraphAreaPoints;
            private set => SetProperty(ref _frametimeGraphAreaPoints, value);
        }
        /// <summary>
        /// Refreshes labels, then writes fixed sample values and an eight-point graph; _lastMetrics
        /// is not touched, so the next UpdateFromSamples replaces them.
        /// </summary>
        public void ApplyDemoValuesForScreenshot()
        {
            RefreshLabels();

            CpuLoad = "42 %";
            GpuLoad = "68 %";
            CpuTemp = "58 °C";
            GpuTemp = "72 °C";
            Fps = "144 FPS";
            Fps1PercentLow = "118 FPS";

            UpdateFrametimeGraph(new[]
            {
                0.2, 0.35, 0.5, 0.45, 0.6, 0.55, 0.7, 0.65
            });
        }

        public void UpdateFromSamples(IReadOnlyList<SensorSample> samples)
        {
            OverlayMetricsPicker.Metrics metrics = OverlayMetricsPicker.Pick(samples);
            // Gap filling happens before the unchanged check, so a reading that briefly drops out
            // keeps its old value and does not count as a change.
            if (_lastMetrics.HasValue)
            {
                metrics = MergeWithLastKnown(metrics, _lastMetrics.Value);
            }

            double? fps = _fpsSampler.Sample(samples);
            // Only a positive sample is recorded; the sampler's raw reading is preferred over the
            // returned value when it has one.
            if (fps.HasValue && fps.Value > 0)
            {
                double rawFps = _fpsSampler.LastRawFps ?? fps.Value;
                _frametimeTracker.RecordFps(rawFps);
            }

            // When the metrics are unchanged the four metric texts are left as they are, but FPS,
            // 1% low and the graph still update.
            if (_lastMetrics.HasValue && MetricsEqual(_lastMetrics.Value, metrics))
            {
                ApplyFps(fps);
                return;
            }

            _lastMetrics = metrics;
            ApplyMetrics(metrics);
            ApplyFps(fps);
        }

        /// <summary>
        /// Metrics is a value type, so the parameter is a copy and filling its null fields does not
        /// change the caller's value. Once a field has been seen, this merge never turns it back to
        /// null, e.g. previous CpuTemp 55 and current null gives 55.
        /// </summary>
        private static OverlayMetricsPicker.Metrics MergeWithLastKnown(
            OverlayMetricsPicker.Metrics current,
            OverlayMetricsPicker.Metrics previous)
        {
            if (current.CpuTemp == null)
            {
                current.CpuTemp = previous.CpuTemp;
            }

            if (current.GpuTemp == null)
            {
                current.GpuTemp = previous.GpuTemp;
            }

            if (current.CpuLoad == null)
            {
                current.CpuLoad = previous.CpuLoad;
            }

            if (current.GpuLoad == null)
            {
                current.GpuLoad = previous.GpuLoad;
            }

            return current;
        }

        private void RefreshLabels()
        {
            CpuLabel = Loc.Get("Main.Overlay.Cpu");
            GpuLabel = Loc.Get("Main.Overlay.Gpu");
            FpsLabel = Loc.Get("Main.Overlay.Fps");
            Fps1PercentLowLabel = Loc.Get("Main.Overlay.Fps1PercentLow");
            // Metric text is reformatted after a language change because the format strings come
            // from Loc; before the first update there is nothing to reformat.
            if (_lastMetrics.HasValue)
            {
                ApplyMetrics(_lastMetrics.Value);
            }
        }

        private void ApplyMetrics(OverlayMetricsPicker.Metrics metrics)
        {
            CpuLoad = FormatPercent(metrics.CpuLoad);
            GpuLoad = FormatPercent(metrics.GpuLoad);
            CpuTemp = FormatTemperature(metrics.CpuTemp);
            GpuTemp = FormatTemperature(metrics.GpuTemp);
        }

        private void ApplyFps(double? fps)
        {
            Fps = FormatFps(fps);
            Fps1PercentLow = FormatFps1PercentLow(_frametimeTracker.GetFps1PercentLow());
            UpdateFrametimeGraph(_frametimeTracker.GetNormalizedGraphPoints());
        }

        private static string FormatPercent(double? value)
        {
            if (!value.HasValue || double.IsNaN(value.Value))
            {
                return Loc.Get("Main.Overlay.Value.Empty");
            }

            // Values are rounded to whole numbers before formatting, e.g. 41.6 becomes 42;
            // Math.Round defaults to rounding half to even, so 42.5 becomes 42.
            return string.Format(CultureInfo.CurrentCulture,
                Loc.Get("Main.Overlay.Format.Percent"),
                Math.Round(value.Value, 0));
        }

        private static string FormatTemperature(double? value)
        {
            if (!value.HasValue || double.IsNaN(value.Value))
            {
                return Loc.Get("Main.Overlay.Value.Empty");
            }

            return string.Format(CultureInfo.CurrentCulture,
                Loc.Get("Main.Overlay.Format.Temperature"),
                Math.Round(value.Value, 0));
        }

        private static string FormatFps(double? value)
        {
            // Null, NaN and zero or negative FPS all show the empty text.
            if (!value.HasValue || double.IsNaN(value.Value) || value.Value <= 0)
            {
                return Loc.Get("Main.Overlay.Value.Empty");
            }

            return string.Format(CultureInfo.CurrentCulture,
                Loc.Get("Main.Overlay.Format.Fps"),
                Math.Round(value.Value, 0));
        }

        private string FormatFps1PercentLow(double? value)
        {
            // Returns an empty string rather than the empty-value placeholder, so a hidden or
            // missing 1% low leaves no text at all.
            if (!ShowFps1PercentLow)
            {
                return string.Empty;
            }

            if (!value.HasValue || double.IsNaN(value.Value) || value.Value <= 0)
            {
                return string.Empty;
            }

            return string.Format(CultureInfo.CurrentCulture,
                Loc.Get("Main.Overlay.Format.Fps1PercentLow"),
                Math.Round(value.Value, 0));
        }

        private void UpdateFrametimeGraph(IReadOnlyList<double> normalized)
        {
            FrametimeGraphPoints = BuildGraphPoints(normalized);
            FrametimeGraphAreaPoints = BuildGraphAreaPoints(normalized);
        }

        /// <summary>
        /// Maps normalized values, read as 0 at the bottom to 1 at the top, onto a 120 by 28 canvas
        /// where y grows downward. Example with three values 0, 0.5, 1: x is 0, 60, 120 and y is
        /// 28, 14, 0.
        /// </summary>
        private static PointCollection BuildGraphPoints(IReadOnlyList<double> normalized)
        {
            var points = new PointCollection();
            if (normalized == null || normalized.Count == 0)
            {
                return points;
            }

            const double width = 120;
            const double height = 28;
            for (int i = 0; i < normalized.Count; i++)
            {
                // A single value would divide by zero, so it is placed at x 0.
                double x = normalized.Count == 1 ? 0 : width * i / (normalized.Count - 1);
                double y = height * (1.0 - normalized[i]);
                points.Add(new Point(x, y));
            }

            return points;
        }

        /// <summary>
        /// Builds the fill polygon: the line points followed by the last and first x on the bottom
        /// edge at y 28, closing the shape under the line. Example: line ends (0,28) and (120,0)
        /// add (120,28) then (0,28).
        /// </summary>
        private static PointCollection BuildGraphAreaPoints(IReadOnlyList<double> normalized)
        {
            PointCollection linePoints = BuildGraphPoints(normalized);
            var areaPoints = new PointCollection();
            if (linePoints.Count == 0)
            {
                return areaPoints;
            }

            foreach (Point point in linePoints)
            {
                areaPoints.Add(point);
            }

            areaPoints.Add(new Point(linePoints[linePoints.Count - 1].X, 28));
            areaPoints.Add(new Point(linePoints[0].X, 28));
            return areaPoints;
        }

        /// <summary>
        /// Compares the four fields exactly, with no tolerance, so any tiny change in a reading
        /// counts as a change.
        /// </summary>
        private static bool MetricsEqual(OverlayMetricsPicker.Metrics left, OverlayMetricsPicker.Metrics right)
        {
            return NullableEquals(left.CpuLoad, right.CpuLoad)
                   && NullableEquals(left.GpuLoad, right.GpuLoad)
                   && NullableEquals(left.CpuTemp, right.CpuTemp)
                   && NullableEquals(left.GpuTemp, right.GpuTemp);
        }

        private static bool NullableEquals(double? left, double? right)
        {
            if (!left.HasValue && !right.HasValue)
            {
                return true;
            }

            if (!left.HasValue || !right.HasValue)
            {
                return false;
            }

            // double.Equals treats NaN as equal to NaN, unlike ==, so two NaN readings count as
            // unchanged.
            return left.Value.Equals(right.Value);
        }

        public void Dispose()
        {
            // Removing the stored handler from the static event stops it keeping this instance
            // alive.
            LocalizationService.LanguageChanged -= _languageChangedHandler;
            _fpsSampler.Dispose();
            _frametimeTracker.Reset();
            _lastMetrics = null;
        }
    }
}

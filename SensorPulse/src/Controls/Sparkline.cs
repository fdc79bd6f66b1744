/*
 * Draws a line chart with a filled area beneath it from a series of numbers, taken from an
 * ISparklineSampleSource when one is set and otherwise from the Values enumerable. Change
 * notifications from the source, an observable collection, property changes or resizing drop the
 * cached geometry and set a dirty flag, and a single static DispatcherTimer shared by all loaded
 * instances invalidates dirty charts every 500 ms. At render time the values are copied into a
 * reusable scratch buffer, and a hash of sizes, properties and data decides whether the cached
 * frozen geometries and pen can be reused. The y range comes from fixed bounds, a zero floor and a
 * rounded-up maximum. With PerformanceAreaStyle set, the chart is drawn inside a gridded plot area
 * that leaves room for optional y-axis value labels and x-axis time labels. Instances join the
 * shared timer set on Loaded and leave it on Unloaded, which also drops their event subscriptions
 * so the timer stops once none remain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Controls
{
    public class Sparkline : FrameworkElement
    {
        /// <summary>
        /// Period of the shared refresh timer; a chart that is only marked dirty, as on resize or
        /// load, is invalidated by the next tick, up to this long later.
        /// </summary>
        private const int RefreshIntervalMs = 500;

        /// <summary>
        /// Width reserved left of the plot for y-axis labels whenever YAxisLabelMode is not None;
        /// DrawYAxisLabels also steps back by this amount from plotX to place its text.
        /// </summary>
        private const double YAxisLabelAreaWidth = 48.0;
        /// <summary>
        /// Height reserved below the plot for the x-axis time labels; DrawXAxisTimeLabels places
        /// its text 2 units below the top of this band.
        /// </summary>
        private const double XAxisLabelAreaHeight = 18.0;
        private const double AxisLabelFontSize = 10.0;
        private const double AxisLabelPadding = 4.0;
        private static readonly Typeface AxisLabelTypeface = new Typeface("Segoe UI");
        /// <summary>
        /// Guards Instances and the starting and stopping of the shared timer; OnLoaded, OnUnloaded
        /// and each tick all take it.
        /// </summary>
        private static readonly object InstanceLock = new object();
        /// <summary>
        /// Every loaded chart, which is the set the shared tick walks; being a set, a repeated
        /// Loaded does not add a chart twice.
        /// </summary>
        private static readonly HashSet<Sparkline> Instances = new HashSet<Sparkline>();
        /// <summary>
        /// One timer for all instances, created lazily by the first load and stopped, but kept,
        /// when the set empties.
        /// </summary>
        private static DispatcherTimer _refreshTimer;
        /// <summary>
        /// Buffer holding the materialized values for the current render; it can be longer than the
        /// live count, so only the first count entries are meaningful.
        /// </summary>
        private double[] _scratchData;

        /// <summary>
        /// Hash of the sizes, properties and data that the cached geometry was built from; a value
        /// of 0 together with a null line geometry means nothing is cached.
        /// </summary>
        private long _renderCacheKey;
        /// <summary>
        /// Frozen geometries and pen built by TryEnsureRenderCache and reused by OnRender until the
        /// key changes or InvalidateRenderCache clears them.
        /// </summary>
        private Geometry _cachedLineGeometry;
        private Geometry _cachedFillGeometry;
        private Pen _cachedPen;

        /// <summary>
        /// Besides re-rendering, the callback moves the CollectionChanged subscription from the old
        /// collection to the new one.
        /// </summary>
        public static readonly DependencyProperty ValuesProperty =
            DependencyProperty.Register(
                nameof(Values),
                typeof(IEnumerable),
                typeof(Sparkline),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    OnValuesChanged));

        /// <summary>
        /// Caps how many leading values are drawn; 0 or less draws them all.
        /// </summary>
        public static readonly DependencyProperty ValueCountProperty =
            DependencyProperty.Register(
                nameof(ValueCount),
                typeof(int),
                typeof(Sparkline),
                new FrameworkPropertyMetadata(
                    0,
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    OnValueCountChanged));

        /// <summary>
        /// When set, this takes precedence over Values. It has no AffectsRender flag, so its
        /// callback invalidates the visual itself.
        /// </summary>
        public static readonly DependencyProperty SampleSourceProperty =
            DependencyProperty.Register(
                nameof(SampleSource),
                typeof(ISparklineSampleSource),
                typeof(Sparkline),
                new FrameworkPropertyMetadata(
                    null,
                    OnSampleSourceChanged));

        public static readonly DependencyProperty LineBrushProperty =
            DependencyProperty.Register(
                nameof(LineBrush),
                typeof(Brush),
                typeof(Sparkline),
                new FrameworkPropertyMetadata(
                    System.Windows.Media.Brushes.DodgerBlue,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty LineThicknessProperty =
            DependencyProperty.Register(
                nameof(LineThickness),
                typeof(double),
                typeof(Sparkline),
                new FrameworkPropertyMetadata(
                    1.8,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// NaN means automatic; either bound can be fixed on its own, and TryComputeYAxisRange
        /// applies each one separately.
        /// </summary>
        public static readonly DependencyProperty YAxisMinimumProperty =
            DependencyProperty.Register(
                nameof(YAxisMinimum),
                typeof(double),
                typeof(Sparkline),
                new FrameworkPropertyMetadata(
                    double.NaN,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty YAxisMaximumProperty =
            DependencyProperty.Register(
                nameof(YAxisMaximum),
                typeof(double),
                typeof(Sparkline),
                new FrameworkPropertyMetadata(
                    double.NaN,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Switches OnRender to the gridded plot with axis labels, and makes the shared tick
        /// invalidate the chart every period even when nothing marked it dirty.
        /// </summary>
        public static readonly DependencyProperty PerformanceAreaStyleProperty =
            DependencyProperty.Register(
                nameof(PerformanceAreaStyle),
                typeof(bool),
                typeof(Sparkline),
                new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Number of horizontal grid bands, which is also the number of steps between y-axis
        /// labels: 4 gives 5 lines and up to 5 labels.
        /// </summary>
        public static readonly DependencyProperty HorizontalGridDivisionsProperty =
            DependencyProperty.Register(
                nameof(HorizontalGridDivisions),
                typeof(int),
                typeof(Sparkline),
                new FrameworkPropertyMetadata(
                    4,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty VerticalGridDivisionsProperty =
            DependencyProperty.Register(
                nameof(VerticalGridDivisions),
                typeof(int),
                typeof(Sparkline),
                new FrameworkPropertyMetadata(
                    12,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Any mode other than None reserves the label column; ScaleEndpoints labels only the
        /// bottom and top grid lines.
        /// </summary>
        public static readonly DependencyProperty YAxisLabelModeProperty =
            DependencyProperty.Register(
                nameof(YAxisLabelMode),
                typeof(SparklineAxisLabelMode),
                typeof(Sparkline),
                new FrameworkPropertyMetadata(
                    SparklineAxisLabelMode.None,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty YAxisLabelSuffixProperty =
            DependencyProperty.Register(
                nameof(YAxisLabelSuffix),
                typeof(string),
                typeof(Sparkline),
                new FrameworkPropertyMetadata(
                    string.Empty,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ShowXAxisTimeLabelsProperty =
            DependencyProperty.Register(
                nameof(ShowXAxisTimeLabels),
                typeof(bool),
                typeof(Sparkline),
                new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Only the number shown as the left x-axis label; point spacing depends solely on the plot
        /// width and the value count.
        /// </summary>
        public static readonly DependencyProperty XAxisWindowSecondsProperty =
            DependencyProperty.Register(
                nameof(XAxisWindowSeconds),
                typeof(int),
                typeof(Sparkline),
                new FrameworkPropertyMetadata(
                    60,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// When true and no YAxisMaximum is set, the data maximum is rounded up by NiceCeiling.
        /// </summary>
        public static readonly DependencyProperty YAxisAutoNiceMaximumProperty =
            DependencyProperty.Register(
                nameof(YAxisAutoNiceMaximum),
                typeof(bool),
                typeof(Sparkline),
                new FrameworkPropertyMetadata(
                    true,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Set by every change handler and cleared by the shared tick when it invalidates the
        /// chart; it starts true so the first tick after loading draws the chart.
        /// </summary>
        private bool _renderDirty = true;

        /// <summary>
        /// Lifetime handlers are attached once here, while OnLoaded and OnUnloaded do the per-load
        /// subscribing.
        /// </summary>
        public Sparkline()
        {
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            SizeChanged += OnSizeChanged;
            SnapsToDevicePixels = true;
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The new size also changes the cache key, but the cache is dropped outright and the
            // redraw is left to the next tick rather than requested at once.
            InvalidateRenderCache();
            MarkDirty();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Adding to the set and starting the timer happen under the same lock the tick takes,
            // so the set and the timer state change together.
            lock (InstanceLock)
            {
                Instances.Add(this);
                EnsureRefreshTimerRunning();
            }
            // Unloaded detached these, so they are attached again; detaching first avoids doubles.
            DetachSampleSource(SampleSource);
            AttachSampleSource(SampleSource);
            if (Values is INotifyCollectionChanged observable)
            {
                observable.CollectionChanged -= OnCollectionChanged;
                observable.CollectionChanged += OnCollectionChanged;
            }
            // Only marked dirty here, so the shared tick issues the first invalidation after load.
            InvalidateRenderCache();
            MarkDirty();
            // The theme subscription is made only when the style is already on at load time.
            if (PerformanceAreaStyle)
                ThemeChangeNotifier.Changed += OnThemeChangedForPerformanceArea;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Reverses the subscriptions made in OnLoaded, because the sources' delegates would
            // otherwise keep referring to a chart that has left the tree.
            ThemeChangeNotifier.Changed -= OnThemeChangedForPerformanceArea;
            DetachSampleSource(SampleSource);
            if (Values is INotifyCollectionChanged observable)
                observable.CollectionChanged -= OnCollectionChanged;
            // Frees the buffer while unloaded; EnsureScratchCapacity allocates a new one on the
            // next render.
            _scratchData = null;
            InvalidateRenderCache();
            lock (InstanceLock)
            {
                Instances.Remove(this);
                // Stops the timer when this was the last loaded chart.
                UpdateRefreshTimerState();
            }
        }

        /// <summary>
        /// Caller holds InstanceLock. A DispatcherTimer runs on the dispatcher of the thread that
        /// creates it, which is the thread of the first chart to load; Background priority lets
        /// higher-priority queued work run before the ticks.
        /// </summary>
        private static void EnsureRefreshTimerRunning()
        {
            if (_refreshTimer == null)
            {
                _refreshTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(RefreshIntervalMs)
                };
                _refreshTimer.Tick += OnSharedRefreshTick;
            }

            if (!_refreshTimer.IsEnabled)
                _refreshTimer.Start();
        }

        /// <summary>
        /// Caller holds InstanceLock. The timer is only stopped, so a later load restarts the same
        /// instance through EnsureRefreshTimerRunning.
        /// </summary>
        private static void UpdateRefreshTimerState()
        {
            if (_refreshTimer == null)
                return;

            if (Instances.Count == 0)
                _refreshTimer.Stop();
        }

        /// <summary>
        /// Copies the set under the lock and invalidates outside it, so Loaded or Unloaded handlers
        /// can change the set without disturbing the loop.
        /// </summary>
        private static void OnSharedRefreshTick(object sender, EventArgs e)
        {
            Sparkline[] targets;
            lock (InstanceLock)
            {
                if (Instances.Count == 0)
                {
                    UpdateRefreshTimerState();
                    return;
                }

                targets = new Sparkline[Instances.Count];
                Instances.CopyTo(targets);
            }

            for (int i = 0; i < targets.Length; i++)
            {
                Sparkline chart = targets[i];
                // Hidden or unloaded charts keep their dirty flag, so they are redrawn on the
                // first tick after they become visible again.
                if (!chart.IsVisible || !chart.IsLoaded)
                    continue;

                // Performance-area charts are invalidated on every tick; plain sparklines only
                // when something marked them dirty.
                if (!chart._renderDirty && !chart.PerformanceAreaStyle)
                    continue;

                // The flag is cleared before invalidating, so a change that arrives later sets it
                // again for the next tick.
                chart._renderDirty = false;
                chart.InvalidateVisual();
            }
        }

        /// <summary>
        /// Invalidates immediately so new data shows without waiting for the tick; the dirty flag
        /// is set as well.
        /// </summary>
        private static void OnValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Sparkline chart = (Sparkline)d;
            chart.InvalidateRenderCache();
            chart.MarkDirty();
            if (e.OldValue is INotifyCollectionChanged oldObservable)
                oldObservable.CollectionChanged -= chart.OnCollectionChanged;

            if (e.NewValue is INotifyCollectionChanged newObservable)
                newObservable.CollectionChanged += chart.OnCollectionChanged;

            chart.InvalidateVisual();
        }

        private static void OnValueCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Sparkline chart = (Sparkline)d;
            chart.InvalidateRenderCache();
            chart.MarkDirty();
            chart.InvalidateVisual();
        }

        /// <summary>
        /// Static property callback; the instance overload taking (object, EventArgs) is the one
        /// hooked to SamplesChanged, and the compiler picks between them by signature.
        /// </summary>
        private static void OnSampleSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Sparkline chart = (Sparkline)d;
            chart.DetachSampleSource(e.OldValue as ISparklineSampleSource);
            chart.AttachSampleSource(e.NewValue as ISparklineSampleSource);
            chart.InvalidateRenderCache();
            chart.MarkDirty();
            chart.InvalidateVisual();
        }

        /// <summary>
        /// A null source is allowed and simply leaves nothing attached.
        /// </summary>
        private void AttachSampleSource(ISparklineSampleSource source)
        {
            if (source == null)
                return;

            source.SamplesChanged += OnSampleSourceChanged;
        }

        private void DetachSampleSource(ISparklineSampleSource source)
        {
            if (source == null)
                return;

            source.SamplesChanged -= OnSampleSourceChanged;
        }

        /// <summary>
        /// Handles SamplesChanged from the attached source and requests a redraw at once.
        /// </summary>
        private void OnSampleSourceChanged(object sender, EventArgs e)
        {
            InvalidateRenderCache();
            MarkDirty();
            InvalidateVisual();
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            InvalidateRenderCache();
            MarkDirty();
            InvalidateVisual();
        }

        private void MarkDirty()
        {
            _renderDirty = true;
        }

        /// <summary>
        /// Returns early when the style was turned off after load; the subscription itself lasts
        /// until Unloaded.
        /// </summary>
        private void OnThemeChangedForPerformanceArea(object sender, EventArgs e)
        {
            if (!PerformanceAreaStyle)
                return;

            InvalidateRenderCache();
            MarkDirty();
            InvalidateVisual();
        }

        /// <summary>
        /// Zeroing the key and nulling the line geometry makes the next cache check in
        /// TryEnsureRenderCache fail, so everything is rebuilt.
        /// </summary>
        private void InvalidateRenderCache()
        {
            _renderCacheKey = 0;
            _cachedLineGeometry = null;
            _cachedFillGeometry = null;
            _cachedPen = null;
        }

        /// <summary>
        /// Nothing is drawn for a zero-sized element, when there is no data, or in plain style when
        /// fewer than two values are available.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            double width = ActualWidth;
            double height = ActualHeight;
            if (width <= 0 || height <= 0)
                return;

            if (SampleSource == null && Values == null)
                return;

            if (PerformanceAreaStyle)
            {
                DrawPerformanceAreaChart(dc, width, height);
                return;
            }

            // The plain sparkline uses the whole element, so the y range outputs are discarded.
            if (!TryEnsureRenderCache(width, height, out double _, out double _))
                return;

            dc.DrawGeometry(ResolveAreaFillBrush(), null, _cachedFillGeometry);
            dc.DrawGeometry(null, _cachedPen, _cachedLineGeometry);
        }

        /// <summary>
        /// The fill brush is derived from the line brush on every render and is not cached; a null
        /// LineBrush falls back exactly as the pen does.
        /// </summary>
        private Brush ResolveAreaFillBrush()
        {
            return ChartAreaFillHelper.CreateFromLineBrush(
                LineBrush ?? (PerformanceAreaStyle ? CreatePerformanceLineBrush() : System.Windows.Media.Brushes.DodgerBlue));
        }

        /// <summary>
        /// The grid is drawn first so it sits under the area and line; the geometry is built at
        /// plot size and shifted into place, and labels are drawn last. With fewer than two values
        /// the empty grid still appears.
        /// </summary>
        private void DrawPerformanceAreaChart(DrawingContext dc, double width, double height)
        {
            GetPlotMetrics(width, height, out double plotX, out double plotY, out double plotW, out double plotH);
            DrawPerformancePlotChrome(dc, plotX, plotY, plotW, plotH);

            if (!TryEnsureRenderCache(plotW, plotH, out double axisMin, out double axisMax))
                return;

            // Geometry coordinates run from 0 to plotW and plotH; the translate shifts them right
            // past the label column, since plotY is always 0.
            dc.PushTransform(new TranslateTransform(plotX, plotY));
            dc.DrawGeometry(ResolveAreaFillBrush(), null, _cachedFillGeometry);
            dc.DrawGeometry(null, _cachedPen, _cachedLineGeometry);
            dc.Pop();

            if (YAxisLabelMode != SparklineAxisLabelMode.None)
                DrawYAxisLabels(dc, plotX, plotY, plotH, axisMin, axisMax);

            if (ShowXAxisTimeLabels)
                DrawXAxisTimeLabels(dc, plotX, plotY, plotW, plotH, height);
        }

        /// <summary>
        /// Example: width 300 and height 120 with y labels and time labels give plotX 48, plotW 252
        /// and plotH 102; Math.Max keeps both sizes at least 1.
        /// </summary>
        private void GetPlotMetrics(double width, double height, out double plotX, out double plotY, out double plotW, out double plotH)
        {
            double leftInset = YAxisLabelMode != SparklineAxisLabelMode.None ? YAxisLabelAreaWidth : 0.0;
            double bottomInset = ShowXAxisTimeLabels ? XAxisLabelAreaHeight : 0.0;

            plotX = leftInset;
            plotY = 0.0;
            plotW = Math.Max(1.0, width - leftInset);
            plotH = Math.Max(1.0, height - bottomInset);
        }

        /// <summary>
        /// New frozen brushes are made on each render, so theme colour changes take effect at the
        /// next draw.
        /// </summary>
        private void DrawPerformancePlotChrome(DrawingContext dc, double plotX, double plotY, double plotW, double plotH)
        {
            SolidColorBrush plotBrush = new SolidColorBrush(
                ThemeColors.GetColor("ChartPlotBrush", Color.FromRgb(233, 236, 241)));
            plotBrush.Freeze();
            dc.DrawRectangle(plotBrush, null, new Rect(plotX, plotY, plotW, plotH));

            System.Windows.Media.Pen gridPen = new System.Windows.Media.Pen(
                new SolidColorBrush(ThemeColors.GetColor("ChartGridBrush", Color.FromArgb(51, 23, 28, 38))),
                1.0);
            gridPen.Freeze();

            // A divisions value of 0 or less is treated as 1, which gives a top and a bottom line.
            int hDivisions = Math.Max(1, HorizontalGridDivisions);
            for (int i = 0; i <= hDivisions; i++)
            {
                double ratio = (double)i / hDivisions;
                double y = plotY + (1.0 - ratio) * plotH;
                // Snapping to a pixel centre keeps the 1-unit line on one device row: with plotH
                // 100 and 4 divisions, i = 1 gives y 75, which becomes 75.5.
                y = Math.Round(y) + 0.5;
                dc.DrawLine(gridPen, new System.Windows.Point(plotX, y), new System.Windows.Point(plotX + plotW, y));
            }

            int vDivisions = Math.Max(1, VerticalGridDivisions);
            for (int i = 0; i <= vDivisions; i++)
            {
                double x = plotX + (i / (double)vDivisions) * plotW;
                x = Math.Round(x) + 0.5;
                dc.DrawLine(gridPen, new System.Windows.Point(x, plotY), new System.Windows.Point(x, plotY + plotH));
            }
        }

        /// <summary>
        /// Materializes the values, checks the cache key, derives the y range, maps the values to
        /// points, then builds the line, the fill and the pen. Returns false when fewer than two
        /// values exist.
        /// </summary>
        private bool TryEnsureRenderCache(double width, double height, out double axisMin, out double axisMax)
        {
            axisMin = 0.0;
            axisMax = 1.0;

            if (!TryMaterializeValues(out int count))
                return false;

            long key = ComputeCacheKey(width, height, count);
            if (key == _renderCacheKey && _cachedLineGeometry != null)
            {
                // The axis range is not cached but the labels still need it, so it is recomputed
                // even on a cache hit.
                TryComputeYAxisRange(count, out axisMin, out axisMax);
                return true;
            }

            if (!TryComputeYAxisRange(count, out axisMin, out axisMax))
                return false;

            double min = axisMin;
            double max = axisMax;
            double range = max - min;
            // Guards the division below against a zero span.
            if (Math.Abs(range) < double.Epsilon)
                range = 1.0;

            // The plain sparkline keeps its extremes 2 units inside the top and bottom edges,
            // while the performance style spans the full plot height; if the height is 4 or less,
            // the inset is dropped from the usable height.
            double inset = PerformanceAreaStyle ? 0.0 : 2.0;
            double usableHeight = height - inset * 2;
            if (usableHeight <= 0)
                usableHeight = height;

            // Points are spread evenly from 0 to width: width 100 with 5 values gives step 25.
            // With range 0 to 50, a value of 20 normalizes to 0.4; at height 40 in plain style, y
            // = 2 + 0.6 × 36 = 23.6.
            double step = count > 1 ? width / (count - 1) : width;
            System.Windows.Point[] points = new System.Windows.Point[count];
            for (int i = 0; i < count; i++)
            {
                double normalized = (_scratchData[i] - min) / range;
                // Values outside a fixed range are clamped to the top or bottom edge.
                normalized = Math.Max(0, Math.Min(1, normalized));
                double y = inset + (1 - normalized) * usableHeight;
                points[i] = new System.Windows.Point(i * step, y);
            }

            StreamGeometry lineGeom = new StreamGeometry();
            using (StreamGeometryContext ctx = lineGeom.Open())
            {
                // At least two points exist here, so points[0] and the last point are valid.
                ctx.BeginFigure(points[0], isFilled: false, isClosed: false);
                for (int i = 1; i < points.Length; i++)
                    ctx.LineTo(points[i], isStroked: true, isSmoothJoin: false);
            }
            lineGeom.Freeze();

            // The fill always closes to the bottom edge of the area it is built for, whatever the
            // axis minimum is.
            double baselineY = height;

            StreamGeometry fillGeom = new StreamGeometry();
            using (StreamGeometryContext ctx = fillGeom.Open())
            {
                // The fill figure starts on the baseline under the first point, rises to it,
                // follows the line, and drops to the baseline under the last point before closing.
                ctx.BeginFigure(new System.Windows.Point(points[0].X, baselineY), isFilled: true, isClosed: true);
                ctx.LineTo(points[0], isStroked: true, isSmoothJoin: false);
                for (int i = 1; i < points.Length; i++)
                    ctx.LineTo(points[i], isStroked: true, isSmoothJoin: false);
                ctx.LineTo(new System.Windows.Point(points[points.Length - 1].X, baselineY), isStroked: true, isSmoothJoin: false);
            }
            // Configured before Freeze, since a frozen geometry can no longer be changed.
            ChartAreaFillHelper.ConfigureAreaGeometry(fillGeom);
            fillGeom.Freeze();

            System.Windows.Media.Pen linePen = new System.Windows.Media.Pen(
                LineBrush ?? (PerformanceAreaStyle ? CreatePerformanceLineBrush() : System.Windows.Media.Brushes.DodgerBlue),
                LineThickness);
            // Miter joins keep sharp corners at the peaks in the performance style.
            if (PerformanceAreaStyle)
                linePen.LineJoin = System.Windows.Media.PenLineJoin.Miter;
            linePen.Freeze();

            _cachedLineGeometry = lineGeom;
            _cachedFillGeometry = fillGeom;
            _cachedPen = linePen;
            _renderCacheKey = key;
            return true;
        }

        /// <summary>
        /// Properties that affect only the grid or the labels are included too, so changing any of
        /// them also forces a rebuild. The unchecked block lets the multiplications wrap instead of
        /// throwing.
        /// </summary>
        private long ComputeCacheKey(double width, double height, int count)
        {
            unchecked
            {
                long key = 17;
                key = key * 31 + width.GetHashCode();
                key = key * 31 + height.GetHashCode();
                key = key * 31 + count;
                key = key * 31 + ValueCount;
                key = key * 31 + LineThickness.GetHashCode();
                // Only a solid LineBrush contributes its colour to the key.
                if (LineBrush is SolidColorBrush solid)
                    key = key * 31 + solid.Color.GetHashCode();
                if (!double.IsNaN(YAxisMinimum))
                    key = key * 31 + YAxisMinimum.GetHashCode();
                if (!double.IsNaN(YAxisMaximum))
                    key = key * 31 + YAxisMaximum.GetHashCode();
                key = key * 31 + PerformanceAreaStyle.GetHashCode();
                key = key * 31 + HorizontalGridDivisions;
                key = key * 31 + VerticalGridDivisions;
                key = key * 31 + (int)YAxisLabelMode;
                key = key * 31 + (YAxisLabelSuffix ?? string.Empty).GetHashCode();
                key = key * 31 + ShowXAxisTimeLabels.GetHashCode();
                key = key * 31 + XAxisWindowSeconds;
                key = key * 31 + YAxisAutoNiceMaximum.GetHashCode();

                // Each sample's hash is folded in, so changed data with an unchanged count still
                // misses the cache.
                for (int i = 0; i < count; i++)
                    key = key * 31 + _scratchData[i].GetHashCode();

                return key;
            }
        }

        /// <summary>
        /// SampleSource wins over Values. ValueCount above 0 keeps only that many leading items:
        /// ValueCount 3 over 10 samples draws the first 3, and ValueCount 1 yields count 1, which
        /// is rejected.
        /// </summary>
        private bool TryMaterializeValues(out int count)
        {
            count = 0;

            int requestedCount = ValueCount;
            ISparklineSampleSource source = SampleSource;
            if (source != null)
            {
                IReadOnlyList<double> samples = source.GetSamples();
                if (samples == null || samples.Count < 2)
                    return false;

                count = requestedCount > 0 ? Math.Min(requestedCount, samples.Count) : samples.Count;
                if (count < 2)
                    return false;

                EnsureScratchCapacity(count);
                for (int i = 0; i < count; i++)
                    _scratchData[i] = samples[i];

                return true;
            }

            IEnumerable values = Values;
            if (values == null)
                return false;

            // The double array path copies the values in one block without converting them.
            if (values is double[] array)
            {
                if (array.Length < 2)
                    return false;

                count = requestedCount > 0 ? Math.Min(requestedCount, array.Length) : array.Length;
                if (count < 2)
                    return false;

                EnsureScratchCapacity(count);
                Array.Copy(array, 0, _scratchData, 0, count);
                return true;
            }

            if (values is IList list)
            {
                int n = list.Count;
                if (n < 2)
                    return false;

                count = requestedCount > 0 ? Math.Min(requestedCount, n) : n;
                if (count < 2)
                    return false;

                EnsureScratchCapacity(count);
                for (int i = 0; i < count; i++)
                    _scratchData[i] = Convert.ToDouble(list[i]);

                return true;
            }

            // Any other enumerable is walked twice: first to count the non-null items so the
            // buffer can be sized, then to convert them, skipping nulls.
            int total = 0;
            foreach (object item in values)
            {
                if (item != null)
                    total++;
            }

            if (total < 2)
                return false;

            EnsureScratchCapacity(total);
            int index = 0;
            foreach (object v in values)
            {
                if (v == null)
                    continue;
                _scratchData[index++] = Convert.ToDouble(v);
            }

            // The count comes from the second pass, so it reflects what was actually copied.
            count = index;
            return count >= 2;
        }

        /// <summary>
        /// Returns true only when both bounds are set and ordered: 0 and 100 form a fixed range,
        /// while 100 and 0 fall through to the automatic path.
        /// </summary>
        private bool TryGetFixedYAxisRange(out double min, out double max)
        {
            min = YAxisMinimum;
            max = YAxisMaximum;

            if (double.IsNaN(min) || double.IsNaN(max) || max <= min)
                return false;

            return true;
        }

        /// <summary>
        /// Example: data from 12 to 37 with no bounds set gives a zero floor, and NiceCeiling turns
        /// the maximum into 50, so the range is 0 to 50. Data from -5 to 20 keeps -5 and rounds the
        /// maximum to 20.
        /// </summary>
        private bool TryComputeYAxisRange(int count, out double min, out double max)
        {
            if (TryGetFixedYAxisRange(out min, out max))
                return true;

            min = _scratchData[0];
            max = _scratchData[0];
            for (int i = 1; i < count; i++)
            {
                if (_scratchData[i] < min)
                    min = _scratchData[i];
                if (_scratchData[i] > max)
                    max = _scratchData[i];
            }

            if (!double.IsNaN(YAxisMinimum))
            {
                min = YAxisMinimum;
            }
            else if (min >= 0)
            {
                // With automatic minimum and no negative values, the axis starts at zero rather
                // than at the smallest value.
                bool allNonNegative = true;
                for (int i = 0; i < count; i++)
                {
                    if (_scratchData[i] < 0)
                    {
                        allNonNegative = false;
                        break;
                    }
                }

                if (allNonNegative)
                    min = 0;
            }

            // A lone YAxisMaximum is used as is; otherwise the data maximum may be rounded up.
            if (!double.IsNaN(YAxisMaximum))
            {
                max = YAxisMaximum;
            }
            else if (YAxisAutoNiceMaximum)
            {
                max = NiceCeiling(max);
            }

            // Keeps the range positive: YAxisMinimum 100 with data peaking at 50 gives max 50, so
            // it becomes 101.
            if (max <= min)
                max = min + 1;

            return true;
        }

        /// <summary>
        /// Rounds up to 1, 2 or 5 times a power of ten: 37 has exponent 1 and fraction 3.7, giving
        /// 50; 120 has fraction 1.2, giving 200. Zero or negative values give 1.
        /// </summary>
        private static double NiceCeiling(double value)
        {
            if (value <= 0)
                return 1;

            double exponent = Math.Floor(Math.Log10(value));
            double fraction = value / Math.Pow(10, exponent);

            double niceFraction;
            if (fraction <= 1)
                niceFraction = 1;
            else if (fraction <= 2)
                niceFraction = 2;
            else if (fraction <= 5)
                niceFraction = 5;
            else
                niceFraction = 10;

            return niceFraction * Math.Pow(10, exponent);
        }

        /// <summary>
        /// Labels sit on the horizontal grid lines, from min at the bottom to max at the top: a
        /// range of 0 to 100 with 4 divisions labels 0, 25, 50, 75 and 100.
        /// </summary>
        private void DrawYAxisLabels(DrawingContext dc, double plotX, double plotY, double plotH, double min, double max)
        {
            Brush labelBrush = CreateAxisLabelBrush();
            int divisions = Math.Max(1, HorizontalGridDivisions);
            // With the label column present, plotX is 48, so this comes to 4, which is the padding
            // from the left edge.
            double labelX = Math.Max(0, plotX - YAxisLabelAreaWidth + AxisLabelPadding);

            for (int i = 0; i <= divisions; i++)
            {
                if (YAxisLabelMode != SparklineAxisLabelMode.ScaleEndpoints
                    || i == 0
                    || i == divisions)
                {
                    double ratio = (double)i / divisions;
                    double value = min + (max - min) * ratio;
                    double y = plotY + (1.0 - ratio) * plotH;

                    // Centres each label vertically on its grid line.
                    DrawAxisLabelVerticallyCentered(dc, FormatAxisValue(value), labelX, y, labelBrush);
                }
            }
        }

        /// <summary>
        /// The left edge is labelled with the window length and the right edge with 0; a window of
        /// 0 or less shows as 1 second.
        /// </summary>
        private void DrawXAxisTimeLabels(DrawingContext dc, double plotX, double plotY, double plotW, double plotH, double totalHeight)
        {
            Brush labelBrush = CreateAxisLabelBrush();
            string leftLabel = FormatAxisSeconds(Math.Max(1, XAxisWindowSeconds));
            string rightLabel = FormatAxisSeconds(0);

            // Example: a total height of 120 puts the labels at 104, which is 2 below the 102-high
            // plot.
            double labelY = totalHeight - XAxisLabelAreaHeight + 2.0;
            DrawAxisLabel(dc, leftLabel, plotX, labelY, labelBrush);
            DrawRightAlignedAxisLabel(dc, rightLabel, plotX + plotW, labelY, labelBrush);
        }

        /// <summary>
        /// A suffix starting with % after any leading spaces gives whole numbers, so 37.4 with " %"
        /// becomes "37 %". Every other suffix allows one optional decimal, so 12.34 becomes "12.3"
        /// and 5 stays "5", each followed by the suffix unchanged.
        /// </summary>
        private string FormatAxisValue(double value)
        {
            string suffix = YAxisLabelSuffix ?? string.Empty;

            string trimmed = suffix.TrimStart();
            if (trimmed.StartsWith("%", StringComparison.Ordinal))
            {
                return value.ToString("0", System.Globalization.CultureInfo.CurrentCulture) + suffix;
            }

            if (trimmed.StartsWith("Mbps", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("Mbit", StringComparison.OrdinalIgnoreCase))
            {
                return value.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + suffix;
            }

            return value.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + suffix;
        }

        /// <summary>
        /// Example: 60 becomes "60 s", written in the current culture's digit format.
        /// </summary>
        private static string FormatAxisSeconds(int seconds)
        {
            return seconds.ToString(System.Globalization.CultureInfo.CurrentCulture) + " s";
        }

        private void DrawAxisLabelVerticallyCentered(DrawingContext dc, string text, double x, double centerY, Brush brush)
        {
            // The monitor's DPI scale lets the text be laid out for the actual device pixels.
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            FormattedText formattedText = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                AxisLabelTypeface,
                AxisLabelFontSize,
                brush,
                pixelsPerDip);

            dc.DrawText(formattedText, new System.Windows.Point(x, centerY - formattedText.Height / 2.0));
        }

        private void DrawAxisLabel(DrawingContext dc, string text, double x, double y, Brush brush)
        {
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            FormattedText formattedText = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                AxisLabelTypeface,
                AxisLabelFontSize,
                brush,
                pixelsPerDip);

            dc.DrawText(formattedText, new System.Windows.Point(x, y));
        }

        /// <summary>
        /// Measures the text so that its right edge ends exactly at rightX.
        /// </summary>
        private void DrawRightAlignedAxisLabel(DrawingContext dc, string text, double rightX, double y, Brush brush)
        {
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            FormattedText formattedText = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                AxisLabelTypeface,
                AxisLabelFontSize,
                brush,
                pixelsPerDip);

            dc.DrawText(formattedText, new System.Windows.Point(rightX - formattedText.Width, y));
        }

        /// <summary>
        /// Looks up the theme colour on each call, falling back to a fixed grey, and freezes the
        /// brush.
        /// </summary>
        private static Brush CreateAxisLabelBrush()
        {
            SolidColorBrush brush = new SolidColorBrush(
                ThemeColors.GetColor("TextMutedBrush", Color.FromRgb(138, 147, 163)));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Grows the buffer but never shrinks it; old contents are not kept, which is fine because
        /// every caller overwrites the first size entries.
        /// </summary>
        private void EnsureScratchCapacity(int size)
        {
            if (_scratchData == null || _scratchData.Length < size)
                _scratchData = new double[size];
        }

        /// <summary>
        /// Tries the chart line colour first, then the accent colour, then a fixed blue.
        /// </summary>
        private static Brush CreatePerformanceLineBrush()
        {
            SolidColorBrush brush = new SolidColorBrush(
                ThemeColors.GetColor("ChartAreaLineBrush", ThemeColors.GetColor("AccentBrush", Color.FromRgb(91, 154, 255))));
            brush.Freeze();
            return brush;
        }

        public IEnumerable Values
        {
            get => (IEnumerable)GetValue(ValuesProperty);
            set => SetValue(ValuesProperty, value);
        }

        public int ValueCount
        {
            get => (int)GetValue(ValueCountProperty);
            set => SetValue(ValueCountProperty, value);
        }

        public ISparklineSampleSource SampleSource
        {
            get => (ISparklineSampleSource)GetValue(SampleSourceProperty);
            set => SetValue(SampleSourceProperty, value);
        }

        public Brush LineBrush
        {
            get => (Brush)GetValue(LineBrushProperty);
            set => SetValue(LineBrushProperty, value);
        }

        public double LineThickness
        {
            get => (double)GetValue(LineThicknessProperty);
            set => SetValue(LineThicknessProperty, value);
        }

        public double YAxisMinimum
        {
            get => (double)GetValue(YAxisMinimumProperty);
            set => SetValue(YAxisMinimumProperty, value);
        }

        public double YAxisMaximum
        {
            get => (double)GetValue(YAxisMaximumProperty);
            set => SetValue(YAxisMaximumProperty, value);
        }

        public bool PerformanceAreaStyle
        {
            get => (bool)GetValue(PerformanceAreaStyleProperty);
            set => SetValue(PerformanceAreaStyleProperty, value);
        }

        public int HorizontalGridDivisions
        {
            get => (int)GetValue(HorizontalGridDivisionsProperty);
            set => SetValue(HorizontalGridDivisionsProperty, value);
        }

        public int VerticalGridDivisions
        {
            get => (int)GetValue(VerticalGridDivisionsProperty);
            set => SetValue(VerticalGridDivisionsProperty, value);
        }

        public SparklineAxisLabelMode YAxisLabelMode
        {
            get => (SparklineAxisLabelMode)GetValue(YAxisLabelModeProperty);
            set => SetValue(YAxisLabelModeProperty, value);
        }

        public string YAxisLabelSuffix
        {
            get => (string)GetValue(YAxisLabelSuffixProperty);
            set => SetValue(YAxisLabelSuffixProperty, value);
        }

        public bool ShowXAxisTimeLabels
        {
            get => (bool)GetValue(ShowXAxisTimeLabelsProperty);
            set => SetValue(ShowXAxisTimeLabelsProperty, value);
        }

        public int XAxisWindowSeconds
        {
            get => (int)GetValue(XAxisWindowSecondsProperty);
            set => SetValue(XAxisWindowSecondsProperty, value);
        }

        public bool YAxisAutoNiceMaximum
        {
            get => (bool)GetValue(YAxisAutoNiceMaximumProperty);
            set => SetValue(YAxisAutoNiceMaximumProperty, value);
        }
    }
}

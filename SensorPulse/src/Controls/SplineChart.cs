/*
 * Draws a time series of sensor readings as a filled line chart, with a value grid, time labels,
 * wheel zoom, drag panning, a hover popup and click selection that raises PointSelected. The
 * Readings property is copied once into a cached list, which sets the full time range. The current
 * view range cuts a visible slice out of that list, and the slice is downsampled, drawn and
 * registered as hit targets during OnRender. The mouse handlers hit-test against those registered
 * targets, change the shared view range and hover state, and call InvalidateVisual so the next
 * render picks up the change. Hit tests depend on the most recent OnRender, because the list of
 * targets is rebuilt there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using SensorPulse.Converters;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Controls
{
    /// <summary>
    /// Everything is drawn directly in OnRender rather than built from child elements; only the
    /// hover popup is a separate element.
    /// </summary>
    public class SplineChart : FrameworkElement
    {
        /// <summary>
        /// Distance in device-independent pixels within which a registered point counts as under
        /// the pointer for hover, click and the hand cursor.
        /// </summary>
        private const double HitRadius = 10;
        /// <summary>
        /// Wider radius used only to keep an already hovered point highlighted and clickable, so
        /// the popup does not drop when the pointer drifts just past HitRadius; a pointer 15 px
        /// from the hovered marker keeps it.
        /// </summary>
        private const double HoverReleaseRadius = 20;
        /// <summary>
        /// Vertical gap between the marker and the near edge of the popup, used by PlaceHoverPopup.
        /// </summary>
        private const double HoverPopupGap = 8;
        /// <summary>
        /// Fixed plot insets: the left one leaves room for value labels drawn at x = 4, and the
        /// bottom one for time labels drawn from its vertical middle.
        /// </summary>
        private const double MarginLeft = 56, MarginRight = 12, MarginTop = 12, MarginBottom = 28;

        /// <summary>
        /// Reading whose popup is shown, compared by reference to tell whether the hover moved to
        /// another point; null means no popup.
        /// </summary>
        private SensorReading _hoveredReading;
        /// <summary>
        /// Screen position of that reading's marker, read by PlaceHoverPopup whenever the popup is
        /// positioned.
        /// </summary>
        private Point _hoveredMarkerPosition;
        /// <summary>
        /// Created on first hover by EnsureHoverPopup and reused afterwards.
        /// </summary>
        private Popup _hoverPopup;
        private TextBlock _hoverText;

        /// <summary>
        /// Raised with the reading under the pointer on a plain left click, or on a pan press
        /// released before the pointer moved PanClickThreshold pixels.
        /// </summary>
        public event Action<SensorReading> PointSelected;

        // Zoom & Pan
        private long _fullMinTicks;
        /// <summary>
        /// Full range in DateTime ticks, taken from the first and last readings; zoom and pan clamp
        /// the view range inside it.
        /// </summary>
        private long _fullMaxTicks;
        /// <summary>
        /// Currently shown range in ticks; OnRender maps this range onto the plot width.
        /// </summary>
        private long _viewMinTicks;
        private long _viewMaxTicks;
        /// <summary>
        /// False until ResetViewRange sees at least one reading; wheel zoom and IsZoomedIn do
        /// nothing while it is false.
        /// </summary>
        private bool _hasViewRange;
        /// <summary>
        /// Set on any press that may become a pan; _panActive turns true only after the pointer
        /// moves PanClickThreshold pixels, which separates a drag from a click.
        /// </summary>
        private bool _isPanning;
        private bool _panActive;
        private Point _panStartPoint;
        /// <summary>
        /// View start at press time; ApplyPan offsets from it rather than from the current view, so
        /// the drag stays tied to the pointer without rounding piling up.
        /// </summary>
        private long _panStartViewMin;
        /// <summary>
        /// Last pointer position over the control, used to redo the hover after a redraw; cleared
        /// when the pointer leaves.
        /// </summary>
        private Point? _lastMousePosition;

        /// <summary>
        /// Source reference and its copy as a list; GetReadingsList returns the copy while Readings
        /// still refers to the same object.
        /// </summary>
        private IEnumerable<SensorReading> _cachedReadingsSource;
        private List<SensorReading> _cachedReadings;
        /// <summary>
        /// Cursor last assigned, so SetChartCursor can skip setting the same cursor again on every
        /// mouse move.
        /// </summary>
        private System.Windows.Input.Cursor _appliedCursor;

        private const double ZoomFactorPerNotch = 0.85; // один notch колеса → монтирование 15% множител.
        private const double PanClickThreshold = 4.0;   // px порог между кликом и панорамированием
        /// <summary>
        /// Smallest view span the wheel allows, unless the full span is shorter or a five-hundredth
        /// of it is longer.
        /// </summary>
        private static readonly long MinViewSpanTicks = TimeSpan.FromMinutes(1).Ticks;

        /// <summary>
        /// AffectsRender redraws on every change, and OnReadingsChanged also clears the cached list
        /// and resets the view to the full range.
        /// </summary>
        public static readonly DependencyProperty ReadingsProperty =
            DependencyProperty.Register(nameof(Readings), typeof(IEnumerable<SensorReading>), typeof(SplineChart),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnReadingsChanged));

        /// <summary>
        /// Unit appended to the hover value; when it is empty or null, only the number is shown.
        /// </summary>
        public static readonly DependencyProperty UnitProperty =
            DependencyProperty.Register(nameof(Unit), typeof(string), typeof(SplineChart),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

        public IEnumerable<SensorReading> Readings { get => (IEnumerable<SensorReading>)GetValue(ReadingsProperty); set => SetValue(ReadingsProperty, value); }
        public string Unit { get => (string)GetValue(UnitProperty); set => SetValue(UnitProperty, value); }

        /// <summary>
        /// Pairs a reading with its marker position from the last render, so hit tests can run
        /// between renders.
        /// </summary>
        private struct ChartPoint
        {
            public Point Position;
            public SensorReading Reading;
        }
        /// <summary>
        /// Rebuilt on every OnRender, so hit tests use the latest drawn frame; it stays empty when
        /// nothing was plotted.
        /// </summary>
        private readonly List<ChartPoint> _clickablePoints = new List<ChartPoint>();

        private static readonly Typeface LabelTypeface = new Typeface("Segoe UI");

        /// <summary>
        /// The horizontal grid has five lines (0..4) with value labels; the vertical grid has
        /// thirteen unlabelled lines spaced evenly in pixels.
        /// </summary>
        private const int HorizontalGridDivisions = 4;
        private const int VerticalGridDivisions = 12;
        private const double LineThickness = 1.25;

        public SplineChart()
        {
            SnapsToDevicePixels = true;

            // Подписка на смену темы — перерисовываем осевые линии и сетку из палитры.
            Loaded += (_, __) => ThemeChangeNotifier.Changed += OnThemeChanged;
            // Subscribing on Loaded and removing the handler on Unloaded keeps the static event
            // attached only while the control is in the tree, so the event does not keep a removed
            // chart reachable.
            Unloaded += (_, __) => ThemeChangeNotifier.Changed -= OnThemeChanged;
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Brushes are read from the theme on each render, so invalidating the visual is enough
            // to pick up new colours.
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Clearing first means an early return below, for zero size or no data, leaves no
            // stale hit targets.
            _clickablePoints.Clear();

            double w = ActualWidth, h = ActualHeight;
            if (w <= 0 || h <= 0) return;

            // New frozen brushes on every render reflect the current theme colours.
            Brush axis = CreateAxisBrush();
            Brush grid = CreateGridBrush();

            dc.DrawRectangle(new SolidColorBrush(ChartBackgroundColor), null, new Rect(0, 0, w, h));

            var fullData = GetReadingsList();
            if (fullData == null || fullData.Count == 0)
            {
                DrawCenteredText(dc, Loc.Get("History.Chart.Empty"), w, h);
                return;
            }

            // Инициализация видимого диапазона (полный диапазон по умолчанию)
            if (!_hasViewRange)
                ResetViewRange(fullData);

            // Фильтруем данные по видимому диапазону с одной точкой вне с каждой стороны,
            // чтобы спарклайн не «обрезался» у краёв при пане/зуме.
            var data = GetVisibleReadings(fullData);
            // No reading lies inside the view; this happens when the view falls into a gap, for
            // example readings at hours 0 and 10 with the view zoomed to hours 4 to 6.
            if (data.Count == 0)
            {
                DrawCenteredText(dc, Loc.Get("History.Chart.EmptyVisible"), w, h);
                return;
            }

            double plotW = w - MarginLeft - MarginRight;
            double plotH = h - MarginTop - MarginBottom;
            if (plotW <= 0 || plotH <= 0) return;

            // The value range comes from the visible slice including its two neighbours, so the Y
            // scale changes as you zoom or pan.
            double minVal = data.Min(d => d.Value), maxVal = data.Max(d => d.Value);
            // A flat series would give a zero range and divide by zero in yOf, so the range is
            // widened by one unit each way: all values at 25 become 24..26.
            if (Math.Abs(maxVal - minVal) < 1e-9) { maxVal += 1; minVal -= 1; }
            double range = maxVal - minVal;
            // Eight percent headroom on each side keeps the line off the plot edges: 20..30
            // becomes 19.2..30.8.
            double pad = range * 0.08; minVal -= pad; maxVal += pad; range = maxVal - minVal;

            long minTicks = _viewMinTicks;
            long maxTicks = _viewMaxTicks;
            // At least one tick, so xOf never divides by zero.
            double tickSpan = Math.Max(1, maxTicks - minTicks);

            // Ticks map to x across the view range, and values map to y with larger values higher;
            // the neighbour readings just outside the view land left of MarginLeft or past the
            // right edge.
            Func<double, double> xOf = ticks => MarginLeft + (ticks - minTicks) / tickSpan * plotW;
            Func<double, double> yOf = val => MarginTop + (1 - (val - minVal) / range) * plotH;

            int horizontalGridDivisions = HorizontalGridDivisions;

            // Замороженные кисти + пера для горизонтальной и вертикальной сетки.
            Pen axisPen = new Pen(axis, 1.0); axisPen.Freeze();
            Pen gridPen = new Pen(grid, 1.0); gridPen.Freeze();

            // Горизонтальные линии сетки (по значениям) и подписи значений.
            for (int i = 0; i <= horizontalGridDivisions; i++)
            {
                double value = minVal + range * i / horizontalGridDivisions;
                // Rounding and adding half a pixel puts one-pixel lines on pixel centres so they
                // render sharp.
                double y = Math.Round(yOf(value)) + 0.5;
                dc.DrawLine(gridPen, new Point(MarginLeft, y), new Point(w - MarginRight, y));
                // One decimal in the current culture's format, centred on the grid line at x = 4.
                DrawTextVerticallyCentered(dc, value.ToString("0.#", CultureInfo.CurrentCulture), 4, y, axis, 10);
            }

            // Вертикальные линии сетки (по времени). Рисуем их под графиком,
            // чтобы линии температур были поверх фона, но над горизонтальной сеткой.
            for (int i = 0; i <= VerticalGridDivisions; i++)
            {
                // Spaced by pixels, not by time, so these lines stay put while panning or zooming.
                double x = Math.Round(MarginLeft + (i / (double)VerticalGridDivisions) * plotW) + 0.5;
                dc.DrawLine(gridPen, new Point(x, MarginTop), new Point(x, MarginTop + plotH));
            }

            // Оси координат: слева — Y-ось осей и снизу — X-ось для визуального разделения.
            dc.DrawLine(axisPen, new Point(MarginLeft, MarginTop), new Point(MarginLeft, MarginTop + plotH));
            dc.DrawLine(axisPen, new Point(MarginLeft, MarginTop + plotH), new Point(w - MarginRight, MarginTop + plotH));

            // Подписи по оси X: начало, средина и конец записи.
            var start = new DateTime(_viewMinTicks);
            var end = new DateTime(_viewMaxTicks);
            var mid = new DateTime(_viewMinTicks + (_viewMaxTicks - _viewMinTicks) / 2);
            double labelY = h - MarginBottom / 2;
            DrawTimeLabel(dc, start, MarginLeft, labelY, axis);
            // Fixed offsets shift the middle and end labels left; they do not depend on the
            // measured text width.
            DrawTimeLabel(dc, mid, MarginLeft + plotW / 2 - 24, labelY, axis);
            DrawTimeLabel(dc, end, w - MarginRight - 48, labelY, axis);

            // N значений на экран — как у обычного спарклайна: даунсэмплим до
            // ширины в пикселях, остальное не рисуем.
            var renderPoints = Downsample(data, (int)Math.Max(2, Math.Min(plotW, 1000)));
            // The fill reaches down to the X axis at the plot bottom, whatever value that is.
            double baselineY = MarginTop + plotH;

            DrawSparklineSeries(dc, renderPoints, xOf, yOf, baselineY);

            // Регистрация кликабельных точек (если нужно)
            RegisterClickablePoints(renderPoints, xOf, yOf);

            // Если мышь уже над графиком, после перерисовки пересчитываем ближайшую точку,
            // чтобы указатель не прыгал на ближайший маркер.
            if (_lastMousePosition.HasValue && IsMouseOver && !_isPanning)
                UpdateHoverState(_lastMousePosition.Value);
        }

        /// <summary>
        /// Draws the area fill first and the line over it, each as one frozen StreamGeometry built
        /// from a single array of precomputed points.
        /// </summary>
        private void DrawSparklineSeries(DrawingContext dc,
            List<SensorReading> points, Func<double, double> xOf, Func<double, double> yOf, double baselineY)
        {
            // With fewer than two points, neither the fill nor the line is drawn.
            if (points == null || points.Count < 2) return;

            // Предвычисление координат в буферном массиве, чтобы не вызывать
            // дорогой по ложкам yOf() внутри каждой команды LineTo.
            var pts = new Point[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                pts[i] = new Point(xOf(p.Timestamp.Ticks), yOf(p.Value));
            }

            // The colour follows the severity of the last point in the list, which can be the
            // neighbour just past the right edge, so the whole line takes that one colour.
            var lineBrush = ResolveLineBrush(points);
            var fillBrush = MakeFillBrush(lineBrush);

            // Одна StreamGeometry для линии вместо N отдельных отрезков.
            var lineGeom = new StreamGeometry();
            using (var ctx = lineGeom.Open())
            {
                // Unfilled, open figure, because only the stroke is wanted for the line.
                ctx.BeginFigure(pts[0], false, false);
                for (int i = 1; i < pts.Length; i++)
                    ctx.LineTo(pts[i], isStroked: true, isSmoothJoin: false);
            }
            lineGeom.Freeze();

            // Геометрия заливки: полигон под графиком, до нулевой линии.
            var fillGeom = new StreamGeometry();
            using (var ctx = fillGeom.Open())
            {
                // Closed polygon: from the baseline under the first point, up to it, along the
                // series, then down to the baseline under the last point; closing the figure runs
                // back along the baseline.
                ctx.BeginFigure(new Point(pts[0].X, baselineY), isFilled: true, isClosed: true);
                ctx.LineTo(pts[0], true, false);
                for (int i = 1; i < pts.Length; i++)
                    ctx.LineTo(pts[i], true, false);
                ctx.LineTo(new Point(pts[pts.Length - 1].X, baselineY), true, false);
            }
            // Настройка геометрии области заливки.
            ChartAreaFillHelper.ConfigureAreaGeometry(fillGeom);
            fillGeom.Freeze();

            // Одна пара StreamGeometry вместо N line-драв — resource usage comparable.
            dc.DrawGeometry(fillBrush, null, fillGeom);

            // Miter joins keep each sample's corner sharp instead of rounded.
            var linePen = new Pen(lineBrush, LineThickness) { LineJoin = PenLineJoin.Miter };
            linePen.Freeze();
            dc.DrawGeometry(null, linePen, lineGeom);
        }

        private static Brush ResolveLineBrush(IReadOnlyList<SensorReading> points)
        {
            // An empty list falls back to Normal severity; DrawSparklineSeries only calls this
            // with at least two points.
            var c = SeverityToBrushConverter.GetSeverityColor(points.Count > 0 ? points[points.Count - 1].Severity : SensorSeverity.Normal);
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }

        private static Brush MakeFillBrush(Brush lineBrush)
        {
            return ChartAreaFillHelper.CreateFromLineBrush(lineBrush);
        }

        /// <summary>
        /// Registers the first and last points plus each point whose value differs from the one
        /// before, so a flat run gets one target at its start: values 5,5,5,6 register indices 0
        /// and 3.
        /// </summary>
        private void RegisterClickablePoints(List<SensorReading> points, Func<double, double> xOf, Func<double, double> yOf)
        {
            if (points == null || points.Count == 0) return;

            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                if (i == 0 || i == points.Count - 1 || p.Value != points[i - 1].Value)
                {
                    _clickablePoints.Add(new ChartPoint
                    {
                        Position = new Point(xOf(p.Timestamp.Ticks), yOf(p.Value)),
                        Reading = p
                    });
                }
            }
        }

        /// <summary>
        /// Scans every registered point; md starts at the radius and shrinks with each closer hit,
        /// so the closest point within maxRadius wins, and an equal distance goes to the later
        /// point. Returns null if none is in range.
        /// </summary>
        private ChartPoint? FindNearestPoint(Point p, double maxRadius = HitRadius)
        {
            ChartPoint? nearest = null;
            double md = maxRadius;
            foreach (var cp in _clickablePoints)
            {
                double dx = cp.Position.X - p.X;
                double dy = cp.Position.Y - p.Y;
                double d = Math.Sqrt(dx * dx + dy * dy);
                if (d <= md)
                {
                    md = d;
                    nearest = cp;
                }
            }
            return nearest;
        }

        /// <summary>
        /// A press while zoomed in and inside the plot only starts a possible pan, and the release
        /// decides whether it was a click; otherwise the point is selected right away.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            var pos = e.GetPosition(this);

            // Начинаем панорамирование, если зумировано и клик внутри зоны графика
            if (IsZoomedIn() && IsInPlotArea(pos))
            {
                _isPanning = true;
                _panActive = false;
                _panStartPoint = pos;
                _panStartViewMin = _viewMinTicks;
                // Capture keeps move and button-up events arriving even when the pointer leaves
                // the element during the drag.
                CaptureMouse();
                // The popup is hidden for the drag, and the hovered reading is forgotten so the
                // first hover after release opens the popup again.
                HideHoverPopup();
                _hoveredReading = null;
                e.Handled = true;
                return;
            }

            // Иначе перехватываем выбор точки
            TrySelectPoint(pos, e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            var pos = e.GetPosition(this);

            // Only presses that started a possible pan are handled here; plain clicks were already
            // handled on press.
            if (_isPanning)
            {
                // Если не было данных о движении — это был клик, выбираем точку под курсором
                if (!_panActive)
                    TrySelectPoint(pos, e);

                _isPanning = false;
                _panActive = false;
                ReleaseMouseCapture();
                // ScrollWE was forced during the drag, so the cursor is worked out again for the
                // release point.
                UpdateCursor(pos);
                e.Handled = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var pos = e.GetPosition(this);
            _lastMousePosition = pos;

            // Pans only while the button is still down; a move with the button up falls through to
            // hover handling.
            if (_isPanning && e.LeftButton == MouseButtonState.Pressed)
            {
                if (!_panActive)
                {
                    var d = pos - _panStartPoint;
                    // Movement past 4 px on either axis turns the press into a pan, even vertical
                    // movement, though only horizontal distance moves the view.
                    if (Math.Abs(d.X) >= PanClickThreshold || Math.Abs(d.Y) >= PanClickThreshold)
                        _panActive = true;
                }
                if (_panActive)
                {
                    ApplyPan(pos);
                    SetChartCursor(System.Windows.Input.Cursors.ScrollWE);
                    return; // Не обрабатываем hover во время панорамирования
                }
            }

            UpdateHoverState(pos);
            UpdateCursor(pos);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Forgetting the position stops OnRender from recomputing the hover for a pointer that
            // has left.
            _lastMousePosition = null;

            // Во время панорамирования курсор на краю плота кратковременно покидает
            // элемент, хотя кнопка всё ещё зажата. Не интерпретируем это как hover-out —
            // иначе всплывающая подсказка «налипает» на маркер всё время панорамирования.
            if (_isPanning) return;

            ClearHoverState();
            SetChartCursor(System.Windows.Input.Cursors.Arrow);
        }

        /// <summary>
        /// Zooms around the pointer so the time under it keeps its x. With a 60-minute view and the
        /// pointer a quarter across, one notch forward gives 51 minutes; the anchor is min+15 min
        /// and the new min is the anchor minus 12.75 min, so min+2.25 min.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            var fullData = GetReadingsList();
            // Needs two readings and a set range; one reading has nothing to zoom.
            if (fullData == null || fullData.Count < 2 || !_hasViewRange) return;

            double plotW = ActualWidth - MarginLeft - MarginRight;
            if (plotW <= 0) return;

            var mousePos = e.GetPosition(this);
            // Доля колонки под курсором, прижатая к [0..1].
            double anchorFrac = (mousePos.X - MarginLeft) / plotW;
            // With the clamp, wheel use over the margins zooms around the nearer plot edge.
            anchorFrac = Math.Max(0.0, Math.Min(1.0, anchorFrac));

            long fullSpan = Math.Max(1, _fullMaxTicks - _fullMinTicks);
            long viewSpan = Math.Max(1, _viewMaxTicks - _viewMinTicks);
            long anchorTicks = _viewMinTicks + (long)(anchorFrac * viewSpan);

            // Множитель < 1 сужает ViewSpan (приближение), > 1 — расширяет
            // (отображаются более старые данные, шкала времени сжимается).
            double factor = e.Delta > 0 ? ZoomFactorPerNotch : (1.0 / ZoomFactorPerNotch);
            long newViewSpan = (long)Math.Round(viewSpan * factor);

            // The lower bound is one minute or a five-hundredth of the full span, whichever is
            // larger, but never above the full span: 10 days gives 28.8 minutes, 2 hours gives 1
            // minute, and 30 seconds gives 30 seconds, so there is no zoom at all.
            long minSpan = Math.Min(fullSpan, Math.Max(MinViewSpanTicks, fullSpan / 500));
            long maxSpan = fullSpan;
            // Zooming out stops at the full span, where IsZoomedIn becomes false and panning
            // stops.
            newViewSpan = Math.Max(minSpan, Math.Min(maxSpan, newViewSpan));

            long newMin = anchorTicks - (long)(anchorFrac * newViewSpan);
            long newMax = newMin + newViewSpan;

            // Shifts the window back inside the full range and keeps its span; the last line stops
            // the start from going below the first reading.
            if (newMin < _fullMinTicks) { newMin = _fullMinTicks; newMax = newMin + newViewSpan; }
            if (newMax > _fullMaxTicks) { newMax = _fullMaxTicks; newMin = newMax - newViewSpan; }
            if (newMin < _fullMinTicks) newMin = _fullMinTicks;

            _viewMinTicks = newMin;
            _viewMaxTicks = newMax;
            // Hover is dropped because the marker positions change; OnRender rebuilds it from the
            // last pointer position.
            HideHoverPopup();
            _hoveredReading = null; // будет пересчитан в OnRender
            InvalidateVisual();
            e.Handled = true;
        }

        private void TrySelectPoint(Point position, MouseButtonEventArgs e)
        {
            var nearest = FindNearestPoint(position);
            // Попадание мимо маркера, но указатель ещё внутри зоны притяжения —
            // обрабатываем клик как попадание в уже подсвеченную точку.
            if (!nearest.HasValue && _hoveredReading != null)
            {
                // A click that misses by HitRadius still selects the highlighted reading if it is
                // the nearest within HoverReleaseRadius, matching what the popup shows; any other
                // point in that radius does not count.
                var hovered = FindNearestPoint(position, HoverReleaseRadius);
                if (hovered.HasValue && ReferenceEquals(hovered.Value.Reading, _hoveredReading))
                    nearest = hovered;
            }
            if (!nearest.HasValue) return;

            PointSelected?.Invoke(nearest.Value.Reading);
            e.Handled = true;
        }

        /// <summary>
        /// The view counts as zoomed when its span is more than one tick short of the full span;
        /// after a reset both spans are equal.
        /// </summary>
        private bool IsZoomedIn()
        {
            if (!_hasViewRange) return false;
            long fullSpan = _fullMaxTicks - _fullMinTicks;
            return (_viewMaxTicks - _viewMinTicks) < fullSpan - 1;
        }

        /// <summary>
        /// Inclusive bounds of the plot rectangle, margins excluded.
        /// </summary>
        private bool IsInPlotArea(Point position)
        {
            return position.X >= MarginLeft
                && position.X <= ActualWidth - MarginRight
                && position.Y >= MarginTop
                && position.Y <= ActualHeight - MarginBottom;
        }

        /// <summary>
        /// A hand over a point comes first; otherwise ScrollWE marks a pannable plot when zoomed
        /// in, and Arrow is used everywhere else.
        /// </summary>
        private void UpdateCursor(Point position)
        {
            if (_isPanning && _panActive)
            {
                SetChartCursor(System.Windows.Input.Cursors.ScrollWE);
                return;
            }

            bool overPoint = FindNearestPoint(position).HasValue;

            if (IsZoomedIn() && IsInPlotArea(position))
            {
                SetChartCursor(overPoint ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.ScrollWE);
            }
            else
            {
                SetChartCursor(overPoint ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow);
            }
        }

        private void SetChartCursor(System.Windows.Input.Cursor cursor)
        {
            if (ReferenceEquals(_appliedCursor, cursor))
                return;

            _appliedCursor = cursor;
            Cursor = cursor;
        }

        /// <summary>
        /// Pixels turn into ticks at the view's scale, with the sign flipped so dragging right
        /// shows earlier times: with plotW 600 and a 60-minute view, a 150 px drag right starts the
        /// view 15 minutes earlier.
        /// </summary>
        private void ApplyPan(Point current)
        {
            double plotW = ActualWidth - MarginLeft - MarginRight;
            if (plotW <= 0) return;

            long viewSpan = _viewMaxTicks - _viewMinTicks;
            double deltaPixels = current.X - _panStartPoint.X;
            long deltaTicks = (long)Math.Round(-deltaPixels / plotW * viewSpan);

            long newMin = _panStartViewMin + deltaTicks;
            long newMax = newMin + viewSpan;

            // Clamping shifts the window; the span never changes during a pan.
            if (newMin < _fullMinTicks) { newMin = _fullMinTicks; newMax = newMin + viewSpan; }
            if (newMax > _fullMaxTicks) { newMax = _fullMaxTicks; newMin = newMax - viewSpan; }

            // No redraw when the window is pressed against an edge and did not move.
            if (newMin == _viewMinTicks && newMax == _viewMaxTicks) return;

            _viewMinTicks = newMin;
            _viewMaxTicks = newMax;
            InvalidateVisual();
        }

        /// <summary>
        /// New data always resets zoom to the full range; the cache is cleared first so
        /// ResetViewRange reads the new list.
        /// </summary>
        private static void OnReadingsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var chart = (SplineChart)d;
            chart.InvalidateReadingsCache();
            chart.ResetViewRange(chart.GetReadingsList());
        }

        private void InvalidateReadingsCache()
        {
            _cachedReadingsSource = null;
            _cachedReadings = null;
        }

        /// <summary>
        /// Copies Readings once per assigned object, so render, wheel and hit tests all use the
        /// same snapshot; changes made inside the same collection object reach the chart only when
        /// Readings is assigned again.
        /// </summary>
        private List<SensorReading> GetReadingsList()
        {
            var readings = Readings;
            if (ReferenceEquals(readings, _cachedReadingsSource) && _cachedReadings != null)
                return _cachedReadings;

            _cachedReadingsSource = readings;
            _cachedReadings = readings != null ? readings.ToList() : null;
            return _cachedReadings;
        }

        /// <summary>
        /// Takes the first and last readings as the earliest and latest, so the readings are
        /// expected in time order.
        /// </summary>
        private void ResetViewRange(List<SensorReading> data)
        {
            if (data == null || data.Count == 0)
            {
                _hasViewRange = false;
                return;
            }

            _fullMinTicks = data.First().Timestamp.Ticks;
            _fullMaxTicks = data.Last().Timestamp.Ticks;
            // A single reading or identical timestamps get a one-tick span, so the later divisions
            // are non-zero.
            if (_fullMaxTicks <= _fullMinTicks) _fullMaxTicks = _fullMinTicks + 1;
            _viewMinTicks = _fullMinTicks;
            _viewMaxTicks = _fullMaxTicks;
            _hasViewRange = true;
        }

        // Возвращает точки, видимые в текущем _viewMin/_viewMax, плюс по одной
        // соседней точке слева и справа — чтобы линия и заливка штриховали до
        // самого края плота, а не «обрывались» на границе.
        private List<SensorReading> GetVisibleReadings(List<SensorReading> data)
        {
            if (data == null || data.Count == 0) return new List<SensorReading>();
            // Without a view range the whole list is returned unchanged.
            if (!_hasViewRange) return data;

            // Scans every reading for the first and last index inside the view; with time-ordered
            // data they bound the visible run.
            int firstInside = -1, lastInside = -1;
            for (int i = 0; i < data.Count; i++)
            {
                long t = data[i].Timestamp.Ticks;
                if (t >= _viewMinTicks && t <= _viewMaxTicks)
                {
                    if (firstInside < 0) firstInside = i;
                    lastInside = i;
                }
            }

            if (firstInside < 0) return new List<SensorReading>();

            // Widens the run by one reading on each side: readings 0..9 with only 3..5 inside
            // return 2..6.
            int startIdx = Math.Max(0, firstInside - 1);
            int endIdx = Math.Min(data.Count - 1, lastInside + 1);
            return data.GetRange(startIdx, endIdx - startIdx + 1);
        }

        private void UpdateHoverState(Point position)
        {
            // The drag owns the pointer while panning; hover resumes after release.
            if (_isPanning) return;

            // Если курсор снова стал ближе к уже подсвеченной точке, не закрываем ранее
            // показанную информацию и не создаём новую: только обновляем позицию окна.
            var nearest = FindNearestPoint(position);
            if (nearest.HasValue)
            {
                var chartPoint = nearest.Value;
                // A different reading sets new popup text; the same reading only moves the popup
                // to its marker's updated position.
                bool changed = !ReferenceEquals(chartPoint.Reading, _hoveredReading);
                _hoveredReading = chartPoint.Reading;
                _hoveredMarkerPosition = chartPoint.Position;

                if (changed) ShowHoverPopup(chartPoint.Reading);
                else RefreshHoverPopupPlacement();

                return;
            }

            if (_hoveredReading != null)
            {
                var hoveredPoint = FindNearestPoint(position, HoverReleaseRadius);
                if (hoveredPoint.HasValue && ReferenceEquals(hoveredPoint.Value.Reading, _hoveredReading))
                {
                    // Небольшой выход за границу прицеливания не закрывает окно и
                    // не заставляет показывать подсказку для соседней точки.
                    _hoveredMarkerPosition = hoveredPoint.Value.Position;
                    RefreshHoverPopupPlacement();
                    return;
                }
            }

            // Nothing within either radius, so the popup closes.
            ClearHoverState();
        }

        private void ClearHoverState()
        {
            // Early return keeps repeated moves over empty space from closing an already closed
            // popup again.
            if (_hoveredReading == null) return;
            _hoveredReading = null;
            HideHoverPopup();
        }

        /// <summary>
        /// Builds the popup once; its colours use resource references, so they follow theme changes
        /// while the popup exists.
        /// </summary>
        private void EnsureHoverPopup()
        {
            if (_hoverPopup != null) return;

            _hoverText = new TextBlock
            {
                FontFamily = LabelTypeface.FontFamily,
                FontSize = 11,
                TextAlignment = System.Windows.TextAlignment.Center
            };
            _hoverText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            var border = new Border
            {
                Padding = new Thickness(8, 5, 8, 5),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                IsHitTestVisible = false,
                Child = _hoverText
            };
            border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "ControlBorderBrush");
            border.SetResourceReference(UIElement.EffectProperty, "PopupShadow");

            // Popup всплывает над родительским окном и размещается через собственный callback.
            // Это исключает прямоугольник подсказки под статистикой графика.
            _hoverPopup = new Popup
            {
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.Fade,
                IsHitTestVisible = false,
                StaysOpen = true,
                PlacementTarget = this,
                Placement = PlacementMode.Custom,
                Child = border
            };
            // With Custom placement, PlaceHoverPopup chooses the popup position relative to the
            // chart.
            _hoverPopup.CustomPopupPlacementCallback = PlaceHoverPopup;
        }

        /// <summary>
        /// Positions are relative to the chart: centred above the marker and kept 2 px inside
        /// horizontally. For a marker at y 15 and a 36 px popup, the space above is 15−36−8 = −29,
        /// less than MarginTop, so the popup goes below at 23 if that fits; otherwise it is clamped
        /// between MarginTop and the lowest y that fits.
        /// </summary>
        private CustomPopupPlacement[] PlaceHoverPopup(Size popupSize, Size targetSize, Point offset)
        {
            // Предпочитаем позицию над маркером; если правый край не помещается,
            // сдвигаем подсказку внутрь холста. При нехватке верхнего места —
            // показываем её под маркером.
            double x = _hoveredMarkerPosition.X - popupSize.Width / 2;
            x = Math.Max(2, Math.Min(x, targetSize.Width - popupSize.Width - 2));

            double aboveY = _hoveredMarkerPosition.Y - popupSize.Height - HoverPopupGap;
            double belowY = _hoveredMarkerPosition.Y + HoverPopupGap;
            double maxY = targetSize.Height - popupSize.Height - 2;

            double y;
            if (aboveY >= MarginTop)
                y = aboveY;
            else if (belowY <= maxY)
                y = belowY;
            else
                y = Math.Max(MarginTop, Math.Min(aboveY, maxY));

            return new[]
            {
                new CustomPopupPlacement(new Point(x, y), PopupPrimaryAxis.Horizontal)
            };
        }

        /// <summary>
        /// Opening the popup places it for the first time; if it is already open, only its content
        /// size and placement are refreshed.
        /// </summary>
        private void ShowHoverPopup(SensorReading reading)
        {
            EnsureHoverPopup();
            _hoverText.Text = FormatHoverTooltip(reading);

            if (!_hoverPopup.IsOpen)
            {
                _hoverPopup.IsOpen = true;
                return;
            }

            // Новый маркер подбирает размер подсказки: не пересоздаём Popup,
            // но заставляем WPF заново измерить и разместить её содержимое.
            RefreshHoverPopupPlacement();
        }

        /// <summary>
        /// Forces a new measure and layout, so text of a different size is placed again around the
        /// current marker.
        /// </summary>
        private void RefreshHoverPopupPlacement()
        {
            if (_hoverPopup == null || !_hoverPopup.IsOpen || _hoverPopup.Child == null)
                return;

            _hoverPopup.Child.InvalidateMeasure();
            _hoverPopup.UpdateLayout();
        }

        private void HideHoverPopup()
        {
            if (_hoverPopup != null) _hoverPopup.IsOpen = false;
        }

        // Многострочный текст подсказки: значение + единица, затем время фиксации.
        private string FormatHoverTooltip(SensorReading reading)
        {
            // Two decimals here against one on the axis labels: 23.456 shows as 23.46 in the
            // current culture's format.
            var value = reading.Value.ToString("0.##", CultureInfo.CurrentCulture);
            var valueLine = string.IsNullOrEmpty(Unit) ? value : $"{value} {Unit}";
            var time = reading.Timestamp.ToString("dd.MM HH:mm:ss", CultureInfo.CurrentCulture);
            return valueLine + Environment.NewLine + time;
        }

        /// <summary>
        /// Keeps the last reading of each of maxPoints equal buckets. For 10 readings and maxPoints
        /// 4, the step is 2.5 and the buckets end at 2, 5, 7 and 10, so indices 1, 4, 6 and 9 are
        /// kept. A list that already fits is returned unchanged.
        /// </summary>
        private static List<SensorReading> Downsample(List<SensorReading> data, int maxPoints)
        {
            if (data.Count <= maxPoints) return data;
            var result = new List<SensorReading>(maxPoints + 1);
            double step = (double)data.Count / maxPoints;
            for (int i = 0; i < maxPoints; i++)
            {
                int start = (int)(i * step);
                int end = (int)((i + 1) * step);
                if (end > data.Count) end = data.Count;
                if (end <= start) end = start + 1;
                SensorReading p = data[end - 1];
                result.Add(p);
            }
            // The final reading is appended if it is not already last, so up to maxPoints + 1
            // readings may be returned.
            if (!ReferenceEquals(result[result.Count - 1], data[data.Count - 1]))
                result.Add(data[data.Count - 1]);
            return result;
        }

        // Цвет фона — из ChartPlotBrush; если темы ещё не загрузили, то берём
        // основной цвет поверхности #212530 как fallback.
        private static Color ChartBackgroundColor
        {
            get { return ThemeColors.GetColor("ChartPlotBrush", Color.FromRgb(0x21, 0x25, 0x30)); }
        }

        private static Brush CreateAxisBrush()
        {
            return FreezeBrush(ThemeColors.GetColor("ChartAxisBrush", Color.FromRgb(0x9C, 0xA6, 0xB8)));
        }

        private static Brush CreateGridBrush()
        {
            return FreezeBrush(ThemeColors.GetColor("ChartGridBrush", Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)));
        }

        private static Brush FreezeBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private void DrawText(DrawingContext dc, string text, double x, double y, Brush brush, double size)
        {
            // PixelsPerDip from the element's DPI keeps the text the right size and sharp on
            // scaled displays.
            var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, LabelTypeface, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(ft, new Point(x, y));
        }

        private void DrawTextVerticallyCentered(DrawingContext dc, string text, double x, double centerY, Brush brush, double size)
        {
            var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, LabelTypeface, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Shifting up by half the text height centres the label on centerY, which sits on a
            // grid line.
            dc.DrawText(ft, new Point(x, centerY - ft.Height / 2));
        }

        private void DrawTimeLabel(DrawingContext dc, DateTime time, double x, double y, Brush brush)
        {
            // Формат dd.MM HH:mm — день, месяц и время. Без секунд, чтобы лейбл не был
            // шумным и не зажимало блоки на коротких тиках.
            DrawText(dc, time.ToString("dd.MM HH:mm", CultureInfo.CurrentCulture), x, y, brush, 10);
        }

        private void DrawCenteredText(DrawingContext dc, string text, double w, double h)
        {
            // Size 12 in the axis colour, centred in the whole control rather than in the plot
            // area.
            var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, LabelTypeface, 12, CreateAxisBrush(), VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(ft, new Point((w - ft.Width) / 2, (h - ft.Height) / 2));
        }
    }
}

/*
 * Keeps a click-through HUD window sized exactly to its content and pinned to the top-right
 * corner. A clamped scale percentage drives the padding, row heights, column widths and font sizes
 * in ApplyScale. ApplyScale runs on load and whenever a caller changes the scale. FitToContent
 * measures the root and fixes the window size to the result. It runs after any rescale, after the
 * first render, and after a view-model change to the frametime graph or the 1% low row. Placement
 * is then redone so the window stays at the top-right corner.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SensorPulse.Helpers;
using SensorPulse.ViewModels;

namespace SensorPulse
{
    /// <summary>Click-through HUD with CPU, GPU and FPS readings; click-through is enabled on SourceInitialized.</summary>
    public partial class OverlayWindow : Window
    {
        /// <summary>
        /// Kept clamped so that the Loaded handler reapplies the scale given at construction or by
        /// the latest ApplyScale call.
        /// </summary>
        private int _scalePercent = 100;

        public OverlayWindow(OverlayViewModel viewModel, int scalePercent = 100)
        {
            InitializeComponent();
            DataContext = viewModel;
            _scalePercent = OverlayScaleHelper.ClampPercent(scalePercent);
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
            SourceInitialized += OnSourceInitialized;
            Loaded += OnLoaded;
            ContentRendered += OnContentRendered;
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these properties trigger a resize. Other property changes leave the window size
            // as it is.
            if (e.PropertyName == "ShowFrametimeGraph" ||
                e.PropertyName == "ShowFps1PercentLow" ||
                e.PropertyName == "FrametimeGraphPoints" ||
                e.PropertyName == "FrametimeGraphAreaPoints")
            {
                FitToContent();
            }
        }

        public void ApplyScale(int scalePercent)
        {
            _scalePercent = OverlayScaleHelper.ClampPercent(scalePercent);
            var layout = OverlayScaleHelper.LayoutScale(_scalePercent);
            var compactFont = OverlayScaleHelper.ScaledFont(13, _scalePercent);
            var largeFont = OverlayScaleHelper.ScaledFont(17, _scalePercent);
            var tempFont = OverlayScaleHelper.ScaledFont(15, _scalePercent);

            // Every dimension is a fixed base size times the layout factor. With a factor of 1.5,
            // for example, the padding becomes 18, 12, 18, 12 and the label columns become 144
            // wide.
            OverlayRoot.Padding = new Thickness(12 * layout, 8 * layout, 12 * layout, 8 * layout);

            ApplyRowScale(OverlayRow1, LabelCol1, ValueCol1, TempCol1, layout);
            ApplyRowScale(OverlayRow2, LabelCol2, ValueCol2, TempCol2, layout);
            // The third row has no temperature column, so passing null skips that width.
            ApplyRowScale(OverlayRow3, LabelCol3, ValueCol3, null, layout);
            if (OverlayRow4 != null)
            {
                OverlayRow4.Height = 28 * layout;
            }

            SetFont(CpuLabelText, compactFont);
            SetFont(CpuLoadText, largeFont);
            SetFont(CpuTempText, tempFont);
            SetFont(GpuLabelText, compactFont);
            SetFont(GpuLoadText, largeFont);
            SetFont(GpuTempText, tempFont);
            SetFont(FpsLabelText, compactFont);
            SetFont(FpsText, largeFont);
            SetFont(Fps1PercentLowText, tempFont);

            FitToContent();
            if (IsVisible)
            {
                // Skipped while the window is hidden, because OnContentRendered places the window
                // once it is first shown.
                OverlayPlacementHelper.PlaceTopRight(this);
            }
        }

        private static void ApplyRowScale(Grid row, ColumnDefinition labelCol, ColumnDefinition valueCol, ColumnDefinition tempCol, double layout)
        {
            row.MinHeight = 22 * layout;
            labelCol.Width = new GridLength(96 * layout);
            valueCol.MinWidth = 120 * layout;
            if (tempCol != null)
            {
                tempCol.Width = new GridLength(88 * layout);
            }
        }

        private static void SetFont(TextBlock textBlock, double fontSize)
        {
            if (textBlock != null)
            {
                textBlock.FontSize = fontSize;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplyScale(_scalePercent);
        }

        private void OnContentRendered(object sender, EventArgs e)
        {
            FitToContent();
            OverlayPlacementHelper.PlaceTopRight(this);
        }

        private void FitToContent()
        {
            if (OverlayRoot == null)
            {
                return;
            }

            // Measuring with unlimited space gives the content's natural size, which becomes the
            // window size. Switching SizeToContent to Manual stops WPF from resizing the window on
            // its own afterwards.
            OverlayRoot.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var desired = OverlayRoot.DesiredSize;
            // An unmeasured or empty root reports zero, which is ignored so the window is never
            // collapsed to nothing.
            if (desired.Width > 0 && desired.Height > 0)
            {
                Width = desired.Width;
                Height = desired.Height;
                SizeToContent = SizeToContent.Manual;
            }
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            ClickThroughWindowHelper.Enable(this);
        }
    }
}

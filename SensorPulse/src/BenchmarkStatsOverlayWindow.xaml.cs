/*
 * Shows benchmark statistics from a view model in a click-through card pinned to the top-right
 * corner. Placement runs on load, again after the first render when the content size is known, and
 * on each ShowStats call while the card is already visible.
 */
using System.Windows;
using System.Windows.Controls;
using SensorPulse.Helpers;
using SensorPulse.ViewModels;

namespace SensorPulse
{
    /// <summary>Top-right click-through card showing benchmark statistics.</summary>
    public partial class BenchmarkStatsOverlayWindow : Window
    {
        public BenchmarkStatsOverlayWindow(BenchmarkOverlayViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            SourceInitialized += delegate { ClickThroughWindowHelper.Enable(this); };
            Loaded += delegate { OverlayPlacementHelper.PlaceTopRight(this); };
            ContentRendered += delegate { OverlayPlacementHelper.PlaceTopRight(this); };
        }

        public void ShowStats()
        {
            if (!IsVisible)
            {
                Show();
            }
            else
            {
                OverlayPlacementHelper.PlaceTopRight(this);
            }
        }

        public void HideStats()
        {
            Hide();
        }
    }
}

/*
 * Gives the toolbar strip chevron scrolling by attaching a HorizontalGalleryScroller while the
 * control is loaded and detaching it when unloaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace SensorPulse.Controls;

public partial class EditorToolBarGallery : UserControl
{
    private HorizontalGalleryScroller? _scroller;

    public EditorToolBarGallery()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again after reparenting, so any earlier scroller is detached first to
        // avoid doubled handlers.
        _scroller?.Detach();
        _scroller = new HorizontalGalleryScroller(
            ToolBarScroll,
            ToolBarPanel,
            ScrollLeftButton,
            ScrollRightButton);
        _scroller.Attach();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _scroller?.Detach();
        _scroller = null;
    }
}

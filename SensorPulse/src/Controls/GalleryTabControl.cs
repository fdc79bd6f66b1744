/*
 * Extends TabControl so its header strip, taken from the PART_ template parts, scrolls one tab per
 * chevron click through a HorizontalGalleryScroller. The selected tab is scrolled into view on
 * load and whenever a new item is selected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SensorPulse.Controls;

[TemplatePart(Name = PartHeaderScroll, Type = typeof(ScrollViewer))]
[TemplatePart(Name = PartHeaderPanel, Type = typeof(Panel))]
[TemplatePart(Name = PartScrollLeft, Type = typeof(Button))]
[TemplatePart(Name = PartScrollRight, Type = typeof(Button))]
public class GalleryTabControl : TabControl
{
    private const string PartHeaderScroll = "PART_HeaderScroll";
    private const string PartHeaderPanel = "PART_HeaderPanel";
    private const string PartScrollLeft = "PART_ScrollLeft";
    private const string PartScrollRight = "PART_ScrollRight";
    private HorizontalGalleryScroller? _scroller;
    private ScrollViewer? _headerScroll;
    private Panel? _headerPanel;

    public GalleryTabControl()
    {
        Loaded += (_, _) => EnsureSelectedTabVisible();
    }

    public override void OnApplyTemplate()
    {
        // A re-applied template brings new parts, so the scroller bound to the old ones is
        // detached first.
        _scroller?.Detach();

        base.OnApplyTemplate();

        _headerScroll = GetTemplateChild(PartHeaderScroll) as ScrollViewer;
        _headerPanel = GetTemplateChild(PartHeaderPanel) as Panel;

        var scrollLeft = GetTemplateChild(PartScrollLeft) as Button;
        var scrollRight = GetTemplateChild(PartScrollRight) as Button;

        // A template lacking any of the four parts gets no new scroller.
        if (_headerScroll is null || _headerPanel is null || scrollLeft is null || scrollRight is null)
        {
            return;
        }

        _scroller = new HorizontalGalleryScroller(
            _headerScroll,
            _headerPanel,
            scrollLeft,
            scrollRight,
            HorizontalGalleryScrollMode.PerChild);
        _scroller.Attach();
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);
        // Only selections that add an item trigger scrolling; a pure deselection leaves the strip
        // alone.
        if (e.AddedItems.Count > 0)
        {
            EnsureSelectedTabVisible();
        }
    }

    private void EnsureSelectedTabVisible()
    {
        if (_headerScroll is null || _headerPanel is null || _scroller is null || SelectedItem is null)
        {
            return;
        }

        if (ItemContainerGenerator.ContainerFromItem(SelectedItem) is not TabItem selectedContainer)
        {
            // The selected tab's container may not have been generated yet, so the check is
            // retried once the dispatcher reaches Loaded priority.
            Dispatcher.BeginInvoke(new Action(EnsureSelectedTabVisible), DispatcherPriority.Loaded);
            return;
        }

        var toPanel = selectedContainer.TransformToAncestor(_headerPanel);
        if (toPanel is null)
        {
            return;
        }

        // The tab's left edge in header-panel coordinates, plus its width, gives the range the
        // scroller must show.
        var origin = toPanel.Transform(new Point(0, 0));
        _scroller.EnsureRangeVisible(origin.X, origin.X + selectedContainer.ActualWidth);
    }
}

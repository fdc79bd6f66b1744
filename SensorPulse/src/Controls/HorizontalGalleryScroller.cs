/*
 * Drives the chevron buttons and the mouse wheel for a horizontally scrolling strip, stepping
 * between precomputed start offsets rather than by pixels. Attach subscribes to the scroll viewer,
 * the panel and the buttons, and Detach removes the same handlers. Both are idempotent through the
 * attached flag. Panel layout changes queue a single rebuild of the offset list, which also
 * refreshes whether the chevrons show and are enabled.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SensorPulse.Controls;

/// <summary>Chevron gallery behavior for horizontal ScrollViewer + StackPanel strips (tabs, toolbars).</summary>
public sealed class HorizontalGalleryScroller
{
    private readonly ScrollViewer _scrollViewer;
    private readonly Panel _panel;
    private readonly Button _leftButton;
    private readonly Button _rightButton;
    private readonly HorizontalGalleryScrollMode _scrollMode;
    /// <summary>
    /// Set while a rebuild is pending on the dispatcher, so the many LayoutUpdated events of one
    /// pass collapse into a single rebuild.
    /// </summary>
    private bool _layoutUpdateQueued;
    private bool _attached;

    /// <summary>
    /// Ascending start offsets of each group or child, in panel coordinates; after any rebuild the
    /// list holds at least 0.
    /// </summary>
    private readonly List<double> _groupOffsets = new();

    public HorizontalGalleryScroller(
        ScrollViewer scrollViewer,
        Panel panel,
        Button leftButton,
        Button rightButton,
        HorizontalGalleryScrollMode scrollMode = HorizontalGalleryScrollMode.SeparatorGroups)
    {
        _scrollViewer = scrollViewer ?? throw new ArgumentNullException(nameof(scrollViewer));
        _panel = panel ?? throw new ArgumentNullException(nameof(panel));
        _leftButton = leftButton ?? throw new ArgumentNullException(nameof(leftButton));
        _rightButton = rightButton ?? throw new ArgumentNullException(nameof(rightButton));
        _scrollMode = scrollMode;
    }

    public void Attach()
    {
        if (_attached)
        {
            return;
        }

        _attached = true;
        _scrollViewer.ScrollChanged += OnScrollChanged;
        _panel.LayoutUpdated += OnPanelLayoutUpdated;
        _leftButton.Click += OnScrollLeft;
        _rightButton.Click += OnScrollRight;
        _scrollViewer.PreviewMouseWheel += OnPreviewMouseWheel;
        QueueLayoutRefresh();
    }

    public void Detach()
    {
        if (!_attached)
        {
            return;
        }

        _attached = false;
        _scrollViewer.ScrollChanged -= OnScrollChanged;
        _panel.LayoutUpdated -= OnPanelLayoutUpdated;
        _leftButton.Click -= OnScrollLeft;
        _rightButton.Click -= OnScrollRight;
        _scrollViewer.PreviewMouseWheel -= OnPreviewMouseWheel;
    }

    public void ScrollToOffset(double offset)
    {
        if (_scrollViewer is null)
        {
            return;
        }

        var maxOffset = _scrollViewer.ScrollableWidth;
        var clamped = Math.Max(0, Math.Min(maxOffset, offset));
        _scrollViewer.ScrollToHorizontalOffset(clamped);
    }

    /// <summary>
    /// Example: with offset 100 and viewport 300, the visible span is 100 to 400. A range of 380 to
    /// 450 scrolls to 450 - 300 + 8 = 158, leaving 8 pixels of padding after it. A range starting
    /// left of the viewport is handled first, even if it is also too wide.
    /// </summary>
    public void EnsureRangeVisible(double left, double right, double padding = 8)
    {
        if (_scrollViewer is null)
        {
            return;
        }

        var viewportLeft = _scrollViewer.HorizontalOffset;
        var viewportRight = viewportLeft + _scrollViewer.ViewportWidth;

        if (left < viewportLeft)
        {
            ScrollToOffset(left - padding);
            return;
        }

        if (right > viewportRight)
        {
            ScrollToOffset(right - _scrollViewer.ViewportWidth + padding);
        }
    }

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        UpdateNavButtons();
    }

    private void OnPanelLayoutUpdated(object? sender, EventArgs e)
    {
        QueueLayoutRefresh();
    }

    private void QueueLayoutRefresh()
    {
        if (_layoutUpdateQueued)
        {
            return;
        }

        _layoutUpdateQueued = true;
        _panel.Dispatcher.BeginInvoke(new Action(() =>
        {
            _layoutUpdateQueued = false;
            RebuildGroupOffsets();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void RebuildGroupOffsets()
    {
        // Example in SeparatorGroups mode: children of widths 40 and 30, a 10-wide separator and
        // then 50 give offsets 0 and 80. In PerChild mode the separator is an ordinary child and
        // the list is 0, 40, 70, 80.
        _groupOffsets.Clear();
        var offset = 0.0;
        var groupStart = true;

        foreach (UIElement child in _panel.Children)
        {
            if (_scrollMode == HorizontalGalleryScrollMode.SeparatorGroups && child is Separator)
            {
                groupStart = true;
                offset += GetChildWidth(child);
                continue;
            }

            if (groupStart)
            {
                _groupOffsets.Add(offset);
                // In SeparatorGroups mode only the first child after a separator starts a group;
                // in PerChild mode every child does.
                groupStart = _scrollMode == HorizontalGalleryScrollMode.PerChild;
            }

            offset += GetChildWidth(child);
        }

        if (_groupOffsets.Count == 0)
        {
            _groupOffsets.Add(0);
        }

        UpdateNavButtons();
    }

    private static double GetChildWidth(UIElement child)
    {
        if (child is not FrameworkElement element)
        {
            return 0;
        }

        // Margins are included because they take space in the strip; children that are not
        // FrameworkElements take none.
        return element.ActualWidth + element.Margin.Left + element.Margin.Right;
    }

    private void UpdateNavButtons()
    {
        var maxOffset = _scrollViewer.ScrollableWidth;
        // The half-pixel tolerances here treat offsets within half a pixel of either end as being
        // at that end.
        var canScroll = maxOffset > 0.5;

        if (!canScroll)
        {
            _leftButton.Visibility = Visibility.Collapsed;
            _rightButton.Visibility = Visibility.Collapsed;
            return;
        }

        _leftButton.Visibility = Visibility.Visible;
        _rightButton.Visibility = Visibility.Visible;
        _leftButton.IsEnabled = _scrollViewer.HorizontalOffset > 0.5;
        _rightButton.IsEnabled = _scrollViewer.HorizontalOffset < maxOffset - 0.5;
    }

    private void OnScrollLeft(object sender, RoutedEventArgs e)
    {
        ScrollToPreviousGroup();
    }

    private void OnScrollRight(object sender, RoutedEventArgs e)
    {
        ScrollToNextGroup();
    }

    private void ScrollToPreviousGroup()
    {
        var current = _scrollViewer.HorizontalOffset;
        var target = 0.0;

        foreach (var offset in _groupOffsets)
        {
            // The 4-pixel slack skips a group start the viewer already sits on. For example, with
            // starts 0, 80 and 150, an offset of 85 targets 80, and an offset of 82 targets 0.
            if (offset < current - 4)
            {
                target = offset;
            }
            else
            {
                break;
            }
        }

        ScrollToOffset(target);
    }

    private void ScrollToNextGroup()
    {
        var current = _scrollViewer.HorizontalOffset;
        foreach (var offset in _groupOffsets)
        {
            if (offset > current + 4)
            {
                ScrollToOffset(offset);
                return;
            }
        }

        // Past the last start, the strip scrolls to its end so trailing content becomes visible.
        ScrollToOffset(_scrollViewer.ScrollableWidth);
    }

    private void OnPreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Without overflow the wheel event is left unhandled, so it can scroll an outer container.
        if (_scrollViewer.ScrollableWidth <= 0.5)
        {
            return;
        }

        // Scrolling down (negative delta) moves right by one group; scrolling up moves left.
        if (e.Delta < 0)
        {
            ScrollToNextGroup();
        }
        else
        {
            ScrollToPreviousGroup();
        }

        e.Handled = true;
    }
}

/// <summary>How a chevron click scrolls: to the next separator-delimited group, or one child at a time.</summary>
public enum HorizontalGalleryScrollMode
{
    SeparatorGroups,
    PerChild
}

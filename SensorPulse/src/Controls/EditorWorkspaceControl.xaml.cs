/*
 * Lays out a workspace's primary and secondary editor panes in a three-by-three grid, following
 * the split state of the EditorWorkspaceViewModel taken from DataContext. The middle row and
 * column hold the splitters. Changes to the split properties or to the secondary pane rebind the
 * panes and redo the layout. Document drags over the control light one of five overlay zones
 * chosen from the pointer position. A drop hands the document, its source pane, the zone and, for
 * center drops, the pane under the pointer to the tools view model's DropEditorDocument.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SensorPulse.Helpers;
using SensorPulse.ViewModels;

namespace SensorPulse.Controls;

public partial class EditorWorkspaceControl : UserControl
{
    private EditorWorkspaceViewModel? _workspace;

    public EditorWorkspaceControl()
    {
        InitializeComponent();

        DataContextChanged += (_, _) => AttachWorkspace();

        // Registered with handledEventsToo so drags over child tab strips that handle these events
        // still update the overlay and reach the drop logic.
        AddHandler(DragDrop.PreviewDragOverEvent, new DragEventHandler(OnWorkspacePreviewDragOver), handledEventsToo: true);
        AddHandler(DragDrop.PreviewDropEvent, new DragEventHandler(OnWorkspacePreviewDrop), handledEventsToo: true);
        AddHandler(DragDrop.DragLeaveEvent, new DragEventHandler(OnWorkspaceDragLeave), handledEventsToo: true);
    }

    private void AttachWorkspace()
    {
        // Unsubscribing the old view model stops its changes from driving this control's layout
        // after a DataContext swap.
        if (_workspace is not null)
        {
            _workspace.PropertyChanged -= OnWorkspacePropertyChanged;
        }

        _workspace = DataContext as EditorWorkspaceViewModel;
        if (_workspace is not null)
        {
            _workspace.PropertyChanged += OnWorkspacePropertyChanged;
        }

        BindPanes();
        ApplySplitLayout();
    }

    private void BindPanes()
    {
        // Without a primary pane nothing is rebound, so both pane controls keep their previous
        // DataContext.
        if (_workspace?.PrimaryPane is null)
        {
            return;
        }

        PrimaryPaneControl.DataContext = _workspace.PrimaryPane;
        SecondaryPaneControl.DataContext = _workspace.SecondaryPane;
    }

    private void OnWorkspacePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(EditorWorkspaceViewModel.SplitLayout)
            or nameof(EditorWorkspaceViewModel.SplitRatio)
            or nameof(EditorWorkspaceViewModel.IsSplit)
            or nameof(EditorWorkspaceViewModel.SecondaryPane))
        {
            BindPanes();
            ApplySplitLayout();
        }
    }

    private void ApplySplitLayout()
    {
        if (_workspace is null)
        {
            return;
        }

        var split = _workspace.IsSplit;
        var horizontal = _workspace.SplitLayout == EditorSplitLayout.Horizontal;
        var vertical = _workspace.SplitLayout == EditorSplitLayout.Vertical;
        var ratio = _workspace.SplitRatio;

        PrimaryColumn.Width = new GridLength(1, GridUnitType.Star);
        PrimaryRow.Height = new GridLength(1, GridUnitType.Star);
        ColumnSplitterColumn.Width = GridLength.Auto;
        RowSplitterRow.Height = GridLength.Auto;

        // Unsplit: the secondary track collapses to zero and the primary pane spans all three rows
        // and columns, covering the splitter cells.
        if (!split)
        {
            SecondaryColumn.Width = new GridLength(0);
            SecondaryRow.Height = new GridLength(0);
            ColumnSplitter.Visibility = Visibility.Collapsed;
            RowSplitter.Visibility = Visibility.Collapsed;
            SecondaryPaneControl.Visibility = Visibility.Collapsed;

            Grid.SetRow(PrimaryPaneControl, 0);
            Grid.SetColumn(PrimaryPaneControl, 0);
            Grid.SetRowSpan(PrimaryPaneControl, 3);
            Grid.SetColumnSpan(PrimaryPaneControl, 3);
            return;
        }

        // Split layouts put the primary pane back into the single top-left cell, undoing the
        // unsplit spans.
        Grid.SetRowSpan(PrimaryPaneControl, 1);
        Grid.SetColumnSpan(PrimaryPaneControl, 1);
        Grid.SetRow(PrimaryPaneControl, 0);
        Grid.SetColumn(PrimaryPaneControl, 0);

        if (horizontal)
        {
            // The secondary share is at least 0.2 star. For example, ratio 0.7 gives 0.7* against
            // 0.3*, while ratio 0.9 gives 0.9* against 0.2*, so the primary gets about 82% rather
            // than 90%.
            SecondaryColumn.Width = new GridLength(Math.Max(0.2, 1 - ratio), GridUnitType.Star);
            SecondaryRow.Height = new GridLength(0);
            PrimaryColumn.Width = new GridLength(ratio, GridUnitType.Star);
            PrimaryRow.Height = new GridLength(1, GridUnitType.Star);
            ColumnSplitter.Visibility = Visibility.Visible;
            RowSplitter.Visibility = Visibility.Collapsed;
            SecondaryPaneControl.Visibility = Visibility.Visible;

            Grid.SetRow(SecondaryPaneControl, 0);
            Grid.SetColumn(SecondaryPaneControl, 2);
            return;
        }

        if (vertical)
        {
            SecondaryColumn.Width = new GridLength(0);
            SecondaryRow.Height = new GridLength(Math.Max(0.2, 1 - ratio), GridUnitType.Star);
            PrimaryRow.Height = new GridLength(ratio, GridUnitType.Star);
            PrimaryColumn.Width = new GridLength(1, GridUnitType.Star);
            ColumnSplitter.Visibility = Visibility.Collapsed;
            RowSplitter.Visibility = Visibility.Visible;
            SecondaryPaneControl.Visibility = Visibility.Visible;

            Grid.SetRow(SecondaryPaneControl, 2);
            Grid.SetColumn(SecondaryPaneControl, 0);
        }
    }

    private void OnWorkspacePreviewDragOver(object sender, DragEventArgs e)
    {
        if (!TryGetDraggedDocument(e, out _))
        {
            HideDropOverlay();
            return;
        }

        // Handling the tunnelling event here keeps descendants that lack handledEventsToo from
        // overriding the Move effect.
        e.Effects = DragDropEffects.Move;
        e.Handled = true;

        var position = e.GetPosition(RootGrid);
        var zone = ResolveDropZone(position);
        ShowDropOverlay(zone);
    }

    private void OnWorkspaceDragLeave(object sender, DragEventArgs e)
    {
        // The overlay stays while EditorDragContext reports an active drag, since DragLeave also
        // fires as the pointer crosses into child elements.
        if (!EditorDragContext.IsActive)
        {
            HideDropOverlay();
        }
    }

    private void OnWorkspacePreviewDrop(object sender, DragEventArgs e)
    {
        HideDropOverlay();

        if (!TryGetDraggedDocument(e, out var document) || document is null)
        {
            return;
        }

        var sourcePane = e.Data.GetData(typeof(EditorPaneViewModel)) as EditorPaneViewModel;
        var tools = EditorViewHelper.FindToolsViewModel(this);
        if (tools is null || _workspace is null)
        {
            return;
        }

        var position = e.GetPosition(RootGrid);
        var zone = ResolveDropZone(position);
        if (zone == EditorDropZone.None)
        {
            return;
        }

        // Only center drops target a specific pane; edge drops pass null and leave placement to
        // the zone.
        var targetPane = zone == EditorDropZone.Center ? HitTestPane(e.GetPosition(LayoutGrid)) : null;
        // Dropping onto the center of the single pane the document came from would change nothing,
        // so the drop is ignored and left unhandled.
        if (zone == EditorDropZone.Center && !_workspace.IsSplit && ReferenceEquals(sourcePane, targetPane))
        {
            return;
        }

        tools.DropEditorDocument(document, sourcePane, zone, targetPane);
        e.Handled = true;
    }

    private bool TryGetDraggedDocument(DragEventArgs e, out EditorDocumentViewModel? document)
    {
        document = e.Data.GetData(typeof(EditorDocumentViewModel)) as EditorDocumentViewModel;
        return document is not null;
    }

    private EditorDropZone ResolveDropZone(Point position)
    {
        // Before the grid has been measured, every point counts as a center drop.
        if (RootGrid.ActualWidth <= 0 || RootGrid.ActualHeight <= 0)
        {
            return EditorDropZone.Center;
        }

        var width = RootGrid.ActualWidth;
        var height = RootGrid.ActualHeight;
        var edgeFraction = EdgeZoneFraction;
        var edgeWidth = width * edgeFraction;
        var edgeHeight = height * edgeFraction;

        // Left and right are tested before top and bottom, so corner points go to a side zone. For
        // example, in a 1000 by 600 grid the side bands are X ≤ 220 and X ≥ 780, and the top and
        // bottom bands are Y ≤ 132 and Y ≥ 468.
        if (position.X <= edgeWidth)
        {
            return EditorDropZone.Left;
        }

        if (position.X >= width - edgeWidth)
        {
            return EditorDropZone.Right;
        }

        if (position.Y <= edgeHeight)
        {
            return EditorDropZone.Top;
        }

        if (position.Y >= height - edgeHeight)
        {
            return EditorDropZone.Bottom;
        }

        return EditorDropZone.Center;
    }

    private EditorPaneViewModel? HitTestPane(Point positionRelativeToLayoutGrid)
    {
        if (_workspace is null)
        {
            return null;
        }

        // When unsplit, the primary pane is the only target wherever the pointer is.
        if (!_workspace.IsSplit)
        {
            return _workspace.PrimaryPane;
        }

        if (IsPointInsidePane(PrimaryPaneControl, positionRelativeToLayoutGrid))
        {
            return _workspace.PrimaryPane;
        }

        if (IsPointInsidePane(SecondaryPaneControl, positionRelativeToLayoutGrid))
        {
            return _workspace.SecondaryPane;
        }

        // A point in neither pane, such as on the splitter, falls back to the active pane, or to
        // the primary pane when none is active.
        return _workspace.ActivePane ?? _workspace.PrimaryPane;
    }

    private bool IsPointInsidePane(EditorPaneControl? paneControl, Point positionRelativeToLayoutGrid)
    {
        if (paneControl is null || paneControl.Visibility != Visibility.Visible)
        {
            return false;
        }

        // Pane bounds are mapped into LayoutGrid coordinates so they compare directly with the
        // drop position, which is measured against LayoutGrid.
        var transform = paneControl.TransformToAncestor(LayoutGrid);
        if (transform is null)
        {
            return false;
        }

        var bounds = new Rect(0, 0, paneControl.ActualWidth, paneControl.ActualHeight);
        bounds = transform.TransformBounds(bounds);

        return bounds.Contains(positionRelativeToLayoutGrid);
    }

    private void ShowDropOverlay(EditorDropZone zone)
    {
        DropOverlay.Visibility = Visibility.Visible;

        // Every zone stays visible; only the one under the pointer is drawn at the higher opacity.
        SetZoneOpacity(LeftZone, zone == EditorDropZone.Left);
        SetZoneOpacity(RightZone, zone == EditorDropZone.Right);
        SetZoneOpacity(TopZone, zone == EditorDropZone.Top);
        SetZoneOpacity(BottomZone, zone == EditorDropZone.Bottom);
        SetZoneOpacity(CenterZone, zone == EditorDropZone.Center);
    }

    private void HideDropOverlay()
    {
        DropOverlay.Visibility = Visibility.Collapsed;
    }

    private static void SetZoneOpacity(FrameworkElement zone, bool active)
    {
        zone.Opacity = active ? ActiveZoneOpacity : InactiveZoneOpacity;
    }

    /// <summary>
    /// Each edge zone is a band whose depth is 22% of the grid's width or height.
    /// </summary>
    private const double EdgeZoneFraction = 0.22;
    private const double ActiveZoneOpacity = 0.72;
    private const double InactiveZoneOpacity = 0.18;
}

namespace SensorPulse.Controls;

/// <summary>Where a dragged editor tab lands: an edge splits the workspace, the centre moves the tab.</summary>
public enum EditorDropZone
{
    None,
    Center,
    Left,
    Right,
    Top,
    Bottom
}

/// <summary>Editor panes: one, side by side (Horizontal) or stacked (Vertical).</summary>
public enum EditorSplitLayout
{
    None,
    Horizontal,
    Vertical
}

using System.Windows.Controls;

namespace SensorPulse.Controls
{
    /// <summary>
    /// The scroll area of detail windows; the window code sets its MaxHeight from the screen's
    /// work area.
    /// </summary>
    public class ViewportScrollViewer : ScrollViewer
    {
    }
}

using System.Windows;
using System.Windows.Media;
using SensorPulse.ViewModels;

namespace SensorPulse.Helpers
{
    public static class EditorViewHelper
    {
        /// <summary>Walks up the visual, then logical tree to the element whose DataContext is the tools view model.</summary>
        public static ToolsViewModel FindToolsViewModel(DependencyObject start)
        {
            for (var current = start; current != null;)
            {
                if (current is FrameworkElement element && element.DataContext is ToolsViewModel tools)
                    return tools;
                current = (current is Visual ? VisualTreeHelper.GetParent(current) : null) ?? LogicalTreeHelper.GetParent(current);
            }

            return null;
        }
    }
}

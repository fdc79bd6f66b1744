using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Fills the labels of plain windows: every TextBlock, header or button whose Tag holds a text
    /// key gets that text in the current language. Called again after a language change.
    /// </summary>
    internal static class LocalizedTagText
    {
        public static void Apply(DependencyObject element)
        {
            if (element is FrameworkElement { Tag: string key })
            {
                switch (element)
                {
                    case TextBlock text:
                        text.Text = Loc.Get(key);
                        break;
                    case HeaderedContentControl headered:
                        headered.Header = Loc.Get(key);
                        break;
                    case ContentControl content:
                        content.Content = Loc.Get(key);
                        break;
                }
            }

            foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
                Apply(child);
        }
    }
}

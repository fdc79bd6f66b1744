// Stand-in for the few PresentationFramework types that the task manager's view models name, so
// their logic loads under Mono in the tests. Not WPF: no windows, layout or data binding. Only the
// members the tested code paths reach, written from those callers.
using System.Collections;
using System.ComponentModel;
using System.Windows.Threading;

namespace System.Windows
{
    /// <summary>Four edge lengths, as the process tree's name-cell margin uses them.</summary>
    public struct Thickness
    {
        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }

        public double Top { get; set; }

        public double Right { get; set; }

        public double Bottom { get; set; }
    }

    /// <summary>No WPF application runs under the tests, so Current is always null.</summary>
    public class Application : DispatcherObject
    {
        public static Application Current => null;
    }

    /// <summary>Named as a field type only; never shown.</summary>
    public class Window : DispatcherObject
    {
    }
}

namespace System.Windows.Data
{
    /// <summary>A view over a list with its sort descriptions.</summary>
    public class CollectionView
    {
        public CollectionView(IEnumerable collection)
        {
            SourceCollection = collection;
        }

        public IEnumerable SourceCollection { get; }

        public virtual SortDescriptionCollection SortDescriptions { get; } = new SortDescriptionCollection();
    }

    public class ListCollectionView : CollectionView
    {
        public ListCollectionView(IList list)
            : base(list)
        {
        }
    }
}

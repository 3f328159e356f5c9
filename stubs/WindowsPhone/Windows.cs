// Stand-in for the Windows Phone runtime's System.Windows (Silverlight): the elements of the live
// tree and their Loaded and Unloaded events, the application and its root visual, the dispatcher
// timer on a clock that the host advances, and a visual tree helper for a tree with no layout.
// Nothing is rendered.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace System.Windows
{
    public class DependencyObject
    {
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }

        // Host side: the size the host gives the element, kept as given since nothing is laid out.
        public Size RenderSize { get; set; }

        public GeneralTransform TransformToVisual(UIElement visual)
        {
            return new GeneralTransform();
        }
    }

    public class FrameworkElement : UIElement
    {
        bool live;

        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public Thickness Margin { get; set; }

        // With no layout, an element is as large as it asks to be.
        public double ActualWidth => double.IsNaN(Width) ? 0 : Width;
        public double ActualHeight => double.IsNaN(Height) ? 0 : Height;

        public DependencyObject Parent { get; private set; }

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;

        internal virtual IEnumerable<UIElement> VisualChildren => Enumerable.Empty<UIElement>();

        // A child joins this element and, when this one is in the live tree, enters it too.
        internal void Adopt(UIElement child)
        {
            var element = (FrameworkElement)child;
            element.Parent = this;
            element.SetLive(live);
        }

        internal void Release(UIElement child)
        {
            var element = (FrameworkElement)child;
            element.Parent = null;
            element.SetLive(false);
        }

        // Raises Loaded or Unloaded when the element enters or leaves the live tree, with its children.
        internal void SetLive(bool value)
        {
            if (live == value)
                return;
            live = value;
            (value ? Loaded : Unloaded)?.Invoke(this, new RoutedEventArgs());
            foreach (FrameworkElement child in VisualChildren.ToList())
                child.SetLive(value);
        }
    }

    public class Application
    {
        UIElement rootVisual;

        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        // The root of the live tree.
        public UIElement RootVisual
        {
            get { return rootVisual; }
            set
            {
                (rootVisual as FrameworkElement)?.SetLive(false);
                rootVisual = value;
                (value as FrameworkElement)?.SetLive(true);
            }
        }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
    }

    public enum Visibility { Visible, Collapsed }

    public struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }

        public static bool operator ==(Size size1, Size size2) => size1.Width == size2.Width && size1.Height == size2.Height;
        public static bool operator !=(Size size1, Size size2) => !(size1 == size2);
        public override bool Equals(object o) => o is Size size && size == this;
        public override int GetHashCode() => (Width, Height).GetHashCode();
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
    }

    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; }
        public double Top { get; }
        public double Right { get; }
        public double Bottom { get; }
    }
}

namespace System.Windows.Media
{
    public class GeneralTransform
    {
        // With no layout, bounds are the same in every element's coordinates.
        public Rect TransformBounds(Rect rect)
        {
            return rect;
        }
    }

    public static class VisualTreeHelper
    {
        public static DependencyObject GetParent(DependencyObject reference)
        {
            return (reference as FrameworkElement)?.Parent;
        }

        // With no layout, places are not told apart: the visible elements of the subtree, topmost
        // first (a later child covers the earlier ones), children before their parents.
        public static IEnumerable<UIElement> FindElementsInHostCoordinates(Rect intersectingRect, UIElement subtree)
        {
            if (subtree.Visibility != Visibility.Visible)
                return Enumerable.Empty<UIElement>();
            return ((FrameworkElement)subtree).VisualChildren.Reverse()
                .SelectMany(child => FindElementsInHostCoordinates(intersectingRect, child)).Append(subtree);
        }
    }
}

namespace System.Windows.Navigation
{
    public delegate void LoadCompletedEventHandler(object sender, NavigationEventArgs e);

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }
}

namespace System.Windows.Threading
{
    // Ticks on a clock that the host advances.
    public class DispatcherTimer
    {
        static readonly List<DispatcherTimer> Running = new List<DispatcherTimer>();
        static TimeSpan now;
        TimeSpan due;

        public TimeSpan Interval { get; set; }

        public event EventHandler Tick;

        public void Start()
        {
            due = now + Interval;
            if (!Running.Contains(this))
                Running.Add(this);
        }

        public void Stop()
        {
            Running.Remove(this);
        }

        // Host side: moves the clock on, ticking each running timer as it falls due.
        public static void AdvanceClock(TimeSpan by)
        {
            var end = now + by;
            DispatcherTimer timer;
            while ((timer = Running.Where(t => t.due <= end).OrderBy(t => t.due).FirstOrDefault()) != null)
            {
                now = timer.due;
                timer.due += timer.Interval;
                timer.Tick?.Invoke(timer, EventArgs.Empty);
            }
            now = end;
        }
    }
}

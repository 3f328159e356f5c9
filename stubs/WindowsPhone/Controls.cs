// Stand-in for the Windows Phone runtime's System.Windows.Controls (Silverlight): panels whose
// children join the live tree, content controls and the popup. Nothing is laid out or rendered.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Windows.Controls
{
    public class UIElementCollection : Collection<UIElement>
    {
        readonly FrameworkElement owner;

        internal UIElementCollection(FrameworkElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            // An element that already has a parent is added without complaint in this stub, unlike
            // Silverlight, which throws.
            owner.Adopt(item);
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            owner.Release(item);
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; }

        internal override IEnumerable<UIElement> VisualChildren => Children;
    }

    public class StackPanel : Panel
    {
    }

    public class Grid : Panel
    {
        public List<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();

        // With no layout here, nothing reads an element's row.
        public static void SetRow(FrameworkElement element, int value)
        {
        }
    }

    public class RowDefinition
    {
        public GridLength Height { get; set; }
    }

    public struct GridLength
    {
        public static readonly GridLength Auto = new GridLength(1, GridUnitType.Auto);

        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; }
        public GridUnitType GridUnitType { get; }
    }

    public enum GridUnitType { Auto, Pixel, Star }

    public class ContentControl : FrameworkElement
    {
        object content;

        public object Content
        {
            get { return content; }
            set
            {
                if (content is UIElement old)
                    Release(old);
                content = value;
                if (value is UIElement element)
                    Adopt(element);
            }
        }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get
            {
                // Content that is not an element, such as a string, adds no child here;
                // Silverlight shows it through the template's presenter.
                if (content is UIElement element)
                    yield return element;
            }
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    // Its child is in the live tree while it is open.
    public class Popup : FrameworkElement
    {
        UIElement child;
        bool isOpen;

        public UIElement Child
        {
            get { return child; }
            set
            {
                if (child != null)
                    Release(child);
                child = value;
                Adopt(value);
            }
        }

        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                if (isOpen == value)
                    return;
                isOpen = value;
                SetLive(value);
                // Only Closed is raised here; the Silverlight Popup also raises Opened when it
                // opens.
                if (!value)
                    Closed?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler Closed;

        internal override IEnumerable<UIElement> VisualChildren => new[] { child };
    }
}

// Stand-in for Xamarin.Forms (not served by any registry here): the types and members that
// TouchBall's MainPage.xaml, MainPage.xaml.cs and Tile.cs use, each doing its real work and
// rendering nothing, plus the few host-side members a platform needs (lay out, click, tap,
// answer an action sheet).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public class BindableProperty
    {
        public BindableProperty(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }
    }

    public class BindableObject
    {
        // Attached values (Grid.Row, AbsoluteLayout.LayoutBounds...) kept by name.
        internal readonly Dictionary<string, object> Attached = new Dictionary<string, object>();

        // Sets the property of that name on this object.
        public void SetValue(BindableProperty property, object value)
        {
            GetType().GetProperty(property.PropertyName).SetValue(this, value);
        }

        internal T GetAttached<T>(string name)
        {
            return Attached.TryGetValue(name, out var value) ? (T)value : default(T);
        }
    }

    public class VisualElement : BindableObject
    {
        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public double Opacity { get; set; } = 1;
        public int TabIndex { get; set; }
        public double WidthRequest { get; set; } = -1;
        public double HeightRequest { get; set; } = -1;
        public Color BackgroundColor { get; set; }
        public double Width { get; private set; } = -1;
        public double Height { get; private set; } = -1;

        public event EventHandler SizeChanged;

        // Host side: gives the element its size, as the platform's layout pass does.
        public virtual void Layout(Rectangle bounds)
        {
            Width = bounds.Width;
            Height = bounds.Height;
            // SizeChanged is raised on every call, even with the same size, unlike Xamarin.Forms,
            // which raises it only when the bounds change; X and Y are not kept either.
            SizeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class View : VisualElement
    {
        public LayoutOptions HorizontalOptions { get; set; }
        public LayoutOptions VerticalOptions { get; set; }
        public IList<TapGestureRecognizer> GestureRecognizers { get; } = new List<TapGestureRecognizer>();
    }

    public class TapGestureRecognizer
    {
        public event EventHandler Tapped;

        // Host side: the user taps the view that holds this recognizer.
        public void SendTapped(View sender)
        {
            Tapped?.Invoke(sender, EventArgs.Empty);
        }
    }

    public class Layout : View
    {
        /// <summary>
        /// Children are never sized here, unlike Xamarin.Forms, whose layouts arrange their
        /// children when they are laid out themselves.
        /// </summary>
        public IList<View> Children { get; } = new List<View>();
    }

    public class StackLayout : Layout
    {
        public StackOrientation Orientation { get; set; }
    }

    public enum StackOrientation { Vertical, Horizontal }

    public class Grid : Layout
    {
        public static void SetRow(BindableObject bindable, int value) => bindable.Attached["Row"] = value;
        public static void SetColumn(BindableObject bindable, int value) => bindable.Attached["Column"] = value;
        public static int GetRow(BindableObject bindable) => bindable.GetAttached<int>("Row");
        public static int GetColumn(BindableObject bindable) => bindable.GetAttached<int>("Column");
    }

    public class AbsoluteLayout : Layout
    {
        public static void SetLayoutBounds(BindableObject bindable, Rectangle bounds) => bindable.Attached["LayoutBounds"] = bounds;
        /// <summary>
        /// Bounds never set come back as all zeros here, unlike Xamarin.Forms, which gives 0, 0 and
        /// AbsoluteLayout.AutoSize for width and height.
        /// </summary>
        public static Rectangle GetLayoutBounds(BindableObject bindable) => bindable.GetAttached<Rectangle>("LayoutBounds");
    }

    public class ContentView : View
    {
        public View Content { get; set; }
        public Thickness Padding { get; set; }
    }

    public class Label : View
    {
        public string Text { get; set; }
        public double FontSize { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public Color TextColor { get; set; }
    }

    public class Image : View
    {
        public ImageSource Source { get; set; }
        public Aspect Aspect { get; set; }
    }

    public class ImageButton : View
    {
        public ImageSource Source { get; set; }

        public event EventHandler Clicked;

        // Host side: the user clicks the button.
        public void SendClicked()
        {
            // The click is raised even when the button is disabled or hidden, which the platform
            // would not let through.
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ImageSource
    {
        Assembly assembly;

        // The resource's name is kept; its stream is opened on demand.
        public static ImageSource FromResource(string resource, Assembly sourceAssembly)
        {
            return new ImageSource { Resource = resource, assembly = sourceAssembly };
        }

        public string Resource { get; private set; }

        public Stream OpenStream()
        {
            return assembly.GetManifestResourceStream(Resource);
        }
    }

    public class Page : VisualElement
    {
        // Host side: the last action sheet opened, answered through its Result.
        public ActionSheetArguments ActionSheet { get; private set; }

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            ActionSheet = new ActionSheetArguments(title, cancel, destruction, buttons);
            return ActionSheet.Result.Task;
        }
    }

    public class ActionSheetArguments
    {
        public ActionSheetArguments(string title, string cancel, string destruction, IEnumerable<string> buttons)
        {
            Title = title;
            Cancel = cancel;
            Destruction = destruction;
            Buttons = buttons;
        }

        public string Title { get; }
        public string Cancel { get; }
        public string Destruction { get; }
        public IEnumerable<string> Buttons { get; }
        public TaskCompletionSource<string> Result { get; } = new TaskCompletionSource<string>();
    }

    public class ContentPage : Page
    {
        public static readonly BindableProperty ContentProperty = new BindableProperty("Content");

        public View Content { get; set; }

        public override void Layout(Rectangle bounds)
        {
            base.Layout(bounds);
            // The content gets the page's full bounds; this stub has no page Padding, which
            // Xamarin.Forms subtracts first.
            Content.Layout(bounds);
        }
    }

    public class Application
    {
        public Page MainPage { get; set; }
    }

    public struct Rectangle
    {
        public Rectangle(double x, double y, double width, double height)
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
        public Thickness(double uniformSize)
        {
            Left = Top = Right = Bottom = uniformSize;
        }

        public double Left { get; }
        public double Top { get; }
        public double Right { get; }
        public double Bottom { get; }
    }

    public struct Color
    {
        public static readonly Color White = new Color(1, 1, 1);
        /// <summary>
        /// Rounded here; Xamarin.Forms' Brown is #A52A2A, about 0.647, 0.165, 0.165.
        /// </summary>
        public static readonly Color Brown = new Color(0.65, 0.16, 0.16);

        public Color(double r, double g, double b)
        {
            R = r;
            G = g;
            B = b;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
    }

    public struct LayoutOptions
    {
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);

        public LayoutOptions(LayoutAlignment alignment, bool expands)
        {
            Alignment = alignment;
            Expands = expands;
        }

        public LayoutAlignment Alignment { get; }
        public bool Expands { get; }
    }

    public enum LayoutAlignment { Start, Center, End, Fill }

    [Flags]
    public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }

    public enum Aspect { AspectFit }
}

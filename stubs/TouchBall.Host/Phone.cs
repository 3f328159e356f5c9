// Stand-in for the phone platform that runs TouchBall: it starts the app on a main loop, lays its
// page out, shows as text what the screen holds, and turns a user's lines into clicks, taps and
// action-sheet choices. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xamarin.Forms;

namespace TouchBall.Host
{
    public class Phone
    {
        public readonly MainLoop Loop = new MainLoop();
        public readonly ContentPage Page;

        // What can be clicked or tapped on the last screen shown, numbered from 1.
        public readonly List<View> Targets = new List<View>();

        public Phone(Func<Application> start, double width, double height)
        {
            SynchronizationContext.SetSynchronizationContext(Loop);
            Page = (ContentPage)start().MainPage;
            Loop.RunPending(TimeSpan.FromMilliseconds(100)); // the start's file reads
            Page.Layout(new Rectangle(0, 0, width, height));
        }

        // The open action sheet, if any.
        public ActionSheetArguments Sheet => Page.ActionSheet?.Result.Task.IsCompleted == false ? Page.ActionSheet : null;

        public static IEnumerable<string> Choices(ActionSheetArguments sheet)
        {
            return new[] { sheet.Cancel, sheet.Destruction }.Concat(sheet.Buttons);
        }

        // A typed line: a button's text picks it in the open sheet, a number clicks or taps that thing.
        public string Handle(string line)
        {
            var sheet = Sheet;
            if (sheet != null)
            {
                if (!Choices(sheet).Contains(line))
                    return "Type one of the sheet's buttons.";
                sheet.Result.SetResult(line);
            }
            else if (int.TryParse(line, out var number) && number >= 1 && number <= Targets.Count)
            {
                Press(Targets[number - 1]);
            }
            else
            {
                return "Type the number of a thing to click or tap.";
            }
            return null;
        }

        public static void Press(View view)
        {
            if (view is ImageButton button)
            {
                button.SendClicked();
                return;
            }
            foreach (var recognizer in view.GestureRecognizers.ToList())
            {
                recognizer.SendTapped(view);
            }
        }

        public string Screen()
        {
            Targets.Clear();
            var lines = Render(Page.Content).ToList();
            var sheet = Sheet;
            if (sheet != null)
            {
                lines.Add("== " + sheet.Title + " ==");
                lines.AddRange(Choices(sheet).Select(c => "> " + (c == "" ? "\"\"" : c)));
            }
            return string.Join("\n", lines);
        }

        IEnumerable<string> Render(View view)
        {
            if (!view.IsVisible)
                return Enumerable.Empty<string>();
            switch (view)
            {
                case Label label:
                    return string.IsNullOrEmpty(label.Text) ? Enumerable.Empty<string>() : new[] { label.Text };
                case Image image:
                    return new[] { "<" + Name(image.Source) + ">" };
                case ImageButton button:
                    return new[] { "[" + Number(button) + " " + Name(button.Source) + "]" };
                case ContentView content:
                    return Render(content.Content);
                case StackLayout stack:
                    return new[] { "(" + stack.Orientation + ")" }.Concat(stack.Children.SelectMany(Render)).ToList();
                case Grid grid:
                    return grid.Children.GroupBy(Grid.GetRow).OrderBy(row => row.Key)
                        .Select(row => string.Join("  ", row.OrderBy(Grid.GetColumn).SelectMany(Render))).ToList();
                case AbsoluteLayout layout:
                    return layout.Children.GroupBy(c => Math.Round(AbsoluteLayout.GetLayoutBounds(c).Y)).OrderBy(row => row.Key)
                        .Select(row => string.Concat(row.OrderBy(c => AbsoluteLayout.GetLayoutBounds(c).X).Select(Ball))).ToList();
            }
            return Enumerable.Empty<string>();
        }

        // A grid cell: the number of the innermost visible view with a tap recognizer, and the ball
        // when nothing on its way is hidden or transparent.
        string Ball(View cell)
        {
            View target = null;
            var shown = "";
            var opaque = true;
            for (var view = cell; view != null && view.IsVisible; view = (view as ContentView)?.Content)
            {
                if (view.GestureRecognizers.Count > 0)
                    target = view;
                opaque &= view.Opacity > 0;
                if (view is Image image && opaque)
                    shown = Name(image.Source).Replace("Ball", "");
            }
            return string.Format("{0,4} {1,-7}", target == null ? "" : Number(target).ToString(), shown == "" ? "." : shown);
        }

        int Number(View view)
        {
            Targets.Add(view);
            return Targets.Count;
        }

        static string Name(ImageSource source)
        {
            return source == null ? "" : source.Resource.Split('.').Reverse().ElementAt(1);
        }
    }
}

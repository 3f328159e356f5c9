/*
 * Drives TouchBall's menus through Phone's text screen and checks the layout and the embedded
 * images. Its Start, ScoreFile and Click helpers are shared with GameTests. Each test starts a
 * fresh app under a new HOME, so no score file carries over. Because HOME is set for the whole
 * process, the assembly attribute makes the tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TouchBall.Host;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TouchBall.Tests
{
    public class ScreenTests
    {
        /// <summary>
        /// Grid rows render with two spaces between cells, and buttons are numbered in rendering
        /// order.
        /// </summary>
        const string Home = "(Vertical)\n<Logo>\n[1 About]  [2 Setting]\n[3 Scores]  [4 Play]";

        // Starts the app as the game host does, with HOME in a new folder and Score.txt in its Documents.
        internal static Phone Start(string scores = null, double width = 360, double height = 640)
        {
            // A new temporary folder on each call keeps one test's Score.txt from reaching the
            // next.
            var home = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", home);
            if (scores != null)
                File.WriteAllText(ScoreFile, scores);
            // Phone makes its loop the synchronization context, runs pending work so the app's
            // start-up file reads finish, then lays the page out at width x height.
            return new Phone(() => new App(), width, height);
        }

        /// <summary>
        /// HOME is read on each use, so this always points into the folder of the latest Start.
        /// </summary>
        internal static string ScoreFile => Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Documents", "Score.txt");

        // Clicks the button shown as [n name] on the screen.
        internal static string Click(Phone phone, string name)
        {
            // The name goes into the pattern unescaped, so it must be plain text. If no such
            // button is on screen, the number is empty, Handle returns an error message, and
            // Assert.Null fails.
            var number = Regex.Match(phone.Screen(), @"\[(\d+) " + name + @"\]").Groups[1].Value;
            Assert.Null(phone.Handle(number));
            return phone.Screen();
        }

        internal static string ChooseAndShow(Phone phone, string button)
        {
            // Sheet choices are picked by their text, not by a number.
            Assert.Null(phone.Handle(button));
            return phone.Screen();
        }

        [Fact]
        public void HomeShowsLogoAndFourButtonsOnly()
        {
            Assert.Equal(Home, Start().Screen());
        }

        [Fact]
        public void AboutShowsItsTextAndBackReturnsHome()
        {
            var phone = Start();
            Assert.Matches("^\\(Vertical\\)\n<TitleAbout>\nIn this game, you have the balls.*record.\n\\[1 Back\\]$", Click(phone, "About").Replace("\n\n", " "));
            Assert.Equal(Home, Click(phone, "Back"));
        }

        [Fact]
        public void LevelButtonSetsTheLevelAndBackLeavesIt()
        {
            var phone = Start("10\n20\n30\n40\n50\n");
            Assert.Equal("(Vertical)\n<TitleSetting>\n[1 Level1]\n[2 Level2]\n[3 Level3]\n[4 Level4]\n[5 Level5]\n[6 Back]", Click(phone, "Setting"));
            Assert.Equal(Home, Click(phone, "Level3"));
            Click(phone, "Setting");
            Assert.Equal(Home, Click(phone, "Back"));
            Click(phone, "Play");
            // After Back the chosen level is kept: Continue game starts from level 3's stored
            // score, 30.
            Assert.Contains("Score: 30 ", ChooseAndShow(phone, "Continue game"));
        }

        [Fact]
        public void ScoresShowsTheBestOfEachLevelFromScoreFile()
        {
            var phone = Start("10\n20\n30\n40\n50\n");
            // File line n is level n, and the screen lists the levels from 5 down to 1.
            Assert.Equal("(Vertical)\n<TitleScore>\nLevel       Score\n5              50\n4              40\n3              30\n2              20\n1              10\n[1 Back]",
                Click(phone, "Scores"));
            Assert.Equal(Home, Click(phone, "Back"));
        }

        [Fact]
        public void LayoutFollowsThePageSize()
        {
            // At 700x420 the page is wider than it is high. The stack turns Horizontal and the
            // ball grid takes the height, 420, so each of its 7 columns is 60 wide. Child 48 is
            // row 6, column 6, which puts it at 6 x 60 = 360.
            var phone = Start(width: 700, height: 420);
            var stack = (StackLayout)((ContentView)phone.Page.Content).Content;
            var grid = stack.Children.OfType<AbsoluteLayout>().Single();
            Assert.Equal(StackOrientation.Horizontal, stack.Orientation);
            Assert.Equal(420, grid.WidthRequest);
            var last = AbsoluteLayout.GetLayoutBounds(grid.Children[48]);
            Assert.Equal((360, 360, 60, 60), (last.X, last.Y, last.Width, last.Height));

            // At 350x600 the stack is Vertical again and cells are 50 wide, so child 8 (row 1,
            // column 1) starts at x = 50.
            phone.Page.Layout(new Rectangle(0, 0, 350, 600));
            Assert.Equal(StackOrientation.Vertical, stack.Orientation);
            Assert.Equal(50, AbsoluteLayout.GetLayoutBounds(grid.Children[8]).X);
        }

        [Fact]
        public void EveryImageThePageLoadsIsEmbedded()
        {
            var names = "Logo About Setting Scores Play TitleAbout Back TitleSetting Level1 Level2 Level3 Level4 Level5 TitleScore MenuGame"
                + " YellowBall WhiteBall RedBall PurpleBall PinkBall OrangeBall GreenBall BleuBall";
            foreach (var name in names.Split(' '))
            {
                // Phone's Name takes the part of these resource names just before .jpg, which is
                // what screens show, such as <Logo> or [1 About].
                Assert.NotNull(typeof(App).Assembly.GetManifestResourceStream("TouchBall.images." + name + ".jpg"));
            }
        }
    }
}

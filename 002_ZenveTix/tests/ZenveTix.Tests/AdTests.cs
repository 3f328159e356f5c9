/*
 * Calls TorranorAd.DisplayAd as a phone app would. Every page the ad browser loads is logged in
 * AdServer.Requests, and the tests check those URLs and the browser's script answers for
 * parameters, reloads, clicks and the full-screen popup. Wait moves the clock that DispatcherTimer
 * runs on, so reload timing is tested without real delays. Requests is static and never cleared,
 * so each check either filters by browser or takes the last entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Xunit;
using static ZenveTix.TorranorAd;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenveTix.Tests
{
    public class AdTests
    {
        const string Server = "http://wv.adserver.example/simpleM2M/";
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own grid and frame.
        /// </summary>
        readonly Grid layoutRoot = new Grid();

        // A phone app as the caller: a 480x800 frame whose page holds layoutRoot, with no stored client id.
        public AdTests()
        {
            Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory().FullName);
            // With no cid.txt, the first ad request carries no cid.
            IsolatedStorageFile.GetUserStoreForApplication().DeleteFile("cid.txt");
            new Application().RootVisual = new PhoneApplicationFrame { RenderSize = new Size(480, 800), Content = new PhoneApplicationPage { Content = layoutRoot } };
            new PhoneApplicationService();
        }

        /// <summary>
        /// DisplayAd puts the ad browser inside a Grid that becomes the first child of layoutRoot.
        /// </summary>
        WebBrowser Banner => (WebBrowser)((Grid)layoutRoot.Children[0]).Children[0];

        /// <summary>
        /// Requests keeps the loads of every test, so this keeps only one browser's.
        /// </summary>
        static List<string> Loaded(WebBrowser browser) => AdServer.Requests.Where(r => r.Browser == browser).Select(r => r.Uri.ToString()).ToList();

        /// <summary>
        /// The browser answers GetIaCid with the cid from its last URL, or with a new one when that
        /// URL had none.
        /// </summary>
        static string Cid(WebBrowser browser) => (string)browser.InvokeScript("eval", "GetIaCid();");

        static void Wait(int seconds) => DispatcherTimer.AdvanceClock(TimeSpan.FromSeconds(seconds));

        [Fact]
        public void BannerJoinsTheGridAndRequestsAnAdWithDeviceScreenAndOptionalValues()
        {
            var options = new Dictionary<IaOptionalParams, string>
            {
                { IaOptionalParams.Key_Age, "34" }, { IaOptionalParams.Key_External_Id, "user 7" }, { IaOptionalParams.Key_Gender, "m" },
                { IaOptionalParams.Key_Gps_Coordinates, "45.7,4.8" }, { IaOptionalParams.Key_Keywords, "puzzle, arcade" },
                { IaOptionalParams.Key_Location, "Lyon" }, { IaOptionalParams.Key_Msisdn, "33600000000" }
            };
            Assert.True(DisplayAd("app1", IaAdType.IaAdType_Banner, layoutRoot, 30, options));

            // hid is the Base64 of the device id, a SHA-1 of the machine name. It is escaped
            // because Base64 may hold + and /. The optional values follow in a fixed order with
            // their spaces removed: "user 7" becomes user7 and "puzzle, arcade" becomes
            // puzzle,arcade. w and h come from the 480x800 frame.
            var hid = Convert.ToBase64String((byte[])DeviceExtendedProperties.GetValue("DeviceUniqueId"));
            Assert.Matches("^" + Server + "clientRequestWVBannerOnly\\?aid=app1&v=2.0.1-WP-S-1.0.6&po=659&hid=" + Regex.Escape(hid)
                + "&w=480&h=800&a=34&eid=user7&g=m&lg=45.7,4.8&k=puzzle,arcade&l=Lyon&mn=33600000000&t=\\d+$", Loaded(Banner).Single());
            // The banner spans the frame's width of 480 at a height of 80.
            Assert.Equal((480, 80, Visibility.Visible), (Banner.Width, Banner.Height, Banner.Visibility));

            // The cid the page got is what cid.txt holds afterwards.
            Assert.Equal(Cid(Banner), StoredCid());
        }

        static string StoredCid()
        {
            using (var reader = new StreamReader(IsolatedStorageFile.GetUserStoreForApplication().OpenFile("cid.txt", FileMode.Open)))
                return reader.ReadToEnd();
        }

        [Fact]
        public void DisplayAdRefusesBadInput()
        {
            Assert.False(DisplayAd(null, IaAdType.IaAdType_Banner, layoutRoot, 30));
            Assert.False(DisplayAd("", IaAdType.IaAdType_Banner, layoutRoot, 30));
            // Type values 0 and 4 are refused, just like a missing app id or, for a banner, a
            // missing parent.
            Assert.False(DisplayAd("app1", (IaAdType)0, layoutRoot, 30));
            Assert.False(DisplayAd("app1", (IaAdType)4, layoutRoot, 30));
            Assert.False(DisplayAd("app1", IaAdType.IaAdType_Banner, null, 30));
            // A refused call adds nothing to the grid.
            Assert.Empty(layoutRoot.Children);
        }

        [Theory]
        [InlineData(IaAdType.IaAdType_Text, null, "&po=788&")]
        [InlineData(IaAdType.IaAdType_Text, "659", "&po=788&")]
        [InlineData(IaAdType.IaAdType_Banner, "788", "&po=659&")]
        [InlineData(IaAdType.IaAdType_FullScreen, "1234", "&po=1234&")]
        [InlineData(IaAdType.IaAdType_Banner, "", "1.0.6&hid=")]
        public void DistributionIdIsMappedByAdType(IaAdType type, string distributionId, string expected)
        {
            // Text always sends 788 and Banner sends 659, whatever id is given. FullScreen sends
            // the given id. A Banner with an empty id sends no po at all, so the version runs
            // straight into hid.
            var options = distributionId == null ? null : new Dictionary<IaOptionalParams, string> { { IaOptionalParams.Key_Distribution_Id, distributionId } };
            DisplayAd("app1", type, layoutRoot, 30, options);
            Assert.Contains(expected, AdServer.Requests.Last().Uri.ToString());
        }

        [Theory]
        [InlineData(IaOptionalParams.Key_Age, "119", true)]
        [InlineData(IaOptionalParams.Key_Age, "120", false)]
        [InlineData(IaOptionalParams.Key_Age, "0", false)]
        [InlineData(IaOptionalParams.Key_Age, "2.5", false)]
        [InlineData(IaOptionalParams.Key_Age, "0119", false)]
        [InlineData(IaOptionalParams.Key_Gender, "Female", true)]
        [InlineData(IaOptionalParams.Key_Gender, "female", false)]
        public void AgeAndGenderAreSentOnlyWhenValid(IaOptionalParams key, string value, bool sent)
        {
            // By these cases, an age goes out only as a whole number above 0 and below 120 with no
            // leading zero. Gender must match its case: Female is sent, female is not.
            DisplayAd("app1", IaAdType.IaAdType_Banner, layoutRoot, 30, new Dictionary<IaOptionalParams, string> { { key, value } });
            var name = key == IaOptionalParams.Key_Age ? "&a=" : "&g=";
            // The trailing & shows the whole value was sent, not just a prefix of it.
            Assert.Equal(sent, Loaded(Banner).Single().Contains(name + value + "&"));
        }

        [Theory]
        [InlineData(-1, 60)]
        [InlineData(0, 300)]
        [InlineData(29, 30)]
        [InlineData(301, 300)]
        public void ReloadIntervalFollowsTheRule(int reloadTime, int seconds)
        {
            // A negative time reloads every 60 s and 0 every 300 s. Times under 30 rise to 30, so
            // 29 becomes 30, and times over 300 fall to 300. One second before the interval only
            // the first load exists, and at the interval the second arrives.
            DisplayAd("app1", IaAdType.IaAdType_Banner, layoutRoot, reloadTime);
            var banner = Banner;
            Wait(seconds - 1);
            Assert.Single(Loaded(banner));
            Wait(1);
            Assert.Equal(2, Loaded(banner).Count);
        }

        [Fact]
        public void NoReloadWhileTheAdIsCovered()
        {
            DisplayAd("app1", IaAdType.IaAdType_Banner, layoutRoot, 30);
            var banner = Banner;
            var cover = new Grid();
            // This Grid, added after the ad, lies over it, and no reload happens while it is
            // visible.
            layoutRoot.Children.Add(cover);
            Wait(30);
            Assert.Single(Loaded(banner));
            cover.Visibility = Visibility.Collapsed;
            // Once the cover is collapsed, the next 30 s bring the reload.
            Wait(30);
            Assert.Equal(2, Loaded(banner).Count);
        }

        [Fact]
        public void ReloadAsksForANewAdWithTheClientIdUntilTheAdIsUnloaded()
        {
            Assert.True(DisplayAd("app1", IaAdType.IaAdType_Text, layoutRoot, 45));
            var banner = Banner;
            var cid = Cid(banner);
            Wait(44);
            Assert.Single(Loaded(banner));
            Wait(1);
            // The reload URL carries the first page's cid, and the browser keeps that cid for the
            // new page.
            Assert.Matches(Server + "clientRequestWVTextOnly\\?aid=app1&.*&cid=" + cid + "&t=\\d+$", Loaded(banner)[1]);

            // Once the ad's Grid is removed, no reload comes even in 300 s, the longest interval.
            layoutRoot.Children.RemoveAt(0);
            Wait(300);
            Assert.Equal(2, Loaded(banner).Count);
        }

        [Fact]
        public void ClickOpensThePhoneBrowserReportsTheClickAndReloads()
        {
            DisplayAd("app1", IaAdType.IaAdType_Banner, layoutRoot, 30);
            var banner = Banner;
            // Read before the click, since each load gives the browser a new session id.
            var session = (string)banner.InvokeScript("eval", "GetIaSession();");
            var cid = Cid(banner);

            banner.ClickLink(new Uri("http://shop.example/offer?id=3"));
            Assert.Equal(Uri.EscapeDataString("http://shop.example/offer?id=3"), WebBrowserTask.Shown);
            var loaded = Loaded(banner);
            // There are only three loads. The clicked URL never loads in the ad browser, because
            // Navigate logs a page only when no Navigating handler cancels it. Instead that URL
            // goes to WebBrowserTask escaped, then the click is reported and a new banner is
            // requested.
            Assert.Equal(3, loaded.Count);
            Assert.Equal(Server + "wvClickUpdate?cn=app1&v=1&ci=" + cid + "&s=" + session + "&ed=2|5|4|1", loaded[1]);
            Assert.Contains("clientRequestWVBannerOnly", loaded[2]);
        }

        [Fact]
        public void FullScreenAdFillsThePopupAndClosesOnSkip()
        {
            foreach (var tray in new[] { true, false })
            {
                SystemTray.IsVisible = tray;
                Assert.True(DisplayAd("app1", IaAdType.IaAdType_FullScreen, null, 0));
                var browser = AdServer.Requests.Last().Browser;
                // The cid is optional here because the second pass finds the cid that the first
                // one stored.
                Assert.Matches("^" + Server + "clientRequestWVFullScreenTouch\\?aid=app1&.*&w=480&h=800&(cid=\\w+&)?t=\\d+$", Loaded(browser).Single());
                Assert.Equal(Cid(browser), StoredCid());
                // The browser's grandparent is the panel, and the panel's parent is the popup.
                var panel = (StackPanel)VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(browser));
                // With the system tray visible, the panel leaves the top 30 pixels free and is 770
                // high. The browser stays 800 high either way.
                Assert.Equal(tray ? (770, 30) : (800, 0), (panel.Height, panel.Margin.Top));
                Assert.Equal(800, browser.Height);

                var popup = (Popup)VisualTreeHelper.GetParent(panel);
                // Loading the skip link closes the popup and reports a click, as any ad click
                // does.
                browser.ClickLink(new Uri("http://wv.adserver.example/torranor-skip"));
                Assert.False(popup.IsOpen);
                Assert.StartsWith(Server + "wvClickUpdate?cn=app1&", Loaded(browser).Last());
            }
        }
    }
}

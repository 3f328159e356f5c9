/*
 * Shows ads from an ad server, either as a banner or text ad in a WebBrowser added to a caller's
 * Grid, or as a full-screen popup through IaFullScreenDialog. The static DisplayAd checks its
 * input and builds one instance, held in a static field. It then composes a base query from the ad
 * type, device data and optional targeting values, and starts the display through Initialization.
 * Each request URL adds the cid saved in cid.txt and a tick stamp. For banners, a DispatcherTimer
 * re-requests the ad at a clamped interval and skips the reload while another element covers the
 * browser, and tapping an ad link opens the external browser, sends a click report and then
 * reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System.Windows.Threading;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;

namespace ZenveTix
{
    /// <summary>
    /// This class represents an Torranor ad.
    /// Initialize it to view the ad.
    /// </summary>
    public class TorranorAd
    {
        /// <summary>
        /// Each DisplayAd call that passes validation replaces the instance held here.
        /// </summary>
        private static TorranorAd iaAd = null;

        /// <summary>
        /// Values start at 1, so DisplayAd's range check rejects 0 and anything above
        /// IaAdType_FullScreen, which is 3.
        /// </summary>
        public enum IaAdType
        {
            IaAdType_Banner = 1,
            IaAdType_Text,
            IaAdType_FullScreen
        };

        /// <summary>
        /// Keys for optional targeting values; SetBaseRequest reads each key on its own and turns
        /// accepted values into query parameters.
        /// </summary>
        public enum IaOptionalParams
        {
            Key_Age = 1,
            Key_Distribution_Id,
            Key_External_Id,
            Key_Gender,
            Key_Gps_Coordinates,
            Key_Keywords,
            Key_Location,
            Key_Msisdn
        };

        private Grid userRoot;
        private Grid iaGrid;
        /// <summary>
        /// Starts collapsed and 1 pixel high; the first load that is not a click report sets it to
        /// 480 by 80 and shows it.
        /// </summary>
        private WebBrowser iaWebBrowser;
        /// <summary>
        /// Built once by SetBaseRequest; GetRequestUrl adds the per-request parts to a copy.
        /// </summary>
        private string iaBaseRequest;
        private DispatcherTimer timer;
        /// <summary>
        /// Session and cid are read from the last loaded ad page and go into the click-report URL.
        /// </summary>
        private string sessionId;
        private string cid;
        private string aid;
        /// <summary>
        /// True until Initialization first attaches the banner grid to the user's root; the first
        /// request then comes from the browser's Loaded handler.
        /// </summary>
        private Boolean isFirst;
        private IaAdType iaAdType;


        /// <summary>
        ///  Display an Torranor ad.
        ///  This method should be called only once and all at once (the rootGrid has a List of children, call one set of children each time).
        /// </summary>
        /// <param name="appId">
        ///     Your app Id, given by your Torranor account manager.
        ///</param>
        /// <param name="adType">
        ///     The type of the ad, given by your Torranor account manager.
        ///</param>
        /// <param name="rootGrid">
        ///     The ad container.
        ///     It's mandatory unless the adType is IaAdType_FullScreen.
        ///     If the adType value is IaAdType_FullScreen, this parameter will be ignored.
        ///</param>
        /// <param name="reloadTime">
        ///     Requesting new ad interval time in seconds:
        ///     negative - refresh every 60 seconds.
        ///     0 - refresh every 300 seconds.
        ///     <30 - refresh every 30 seconds.
        ///     >300 - refresh every 300 seconds.
        ///</param>
        ///<returns>A flag indicating the success or the failure of the ad configuration.</returns>
        public static Boolean DisplayAd(string appId, IaAdType adType, Grid rootGrid, int reloadTime)
        {
            // Delegates with no optional parameters, so the default distribution id is used and no
            // targeting values are sent.
            return DisplayAd(appId, adType, rootGrid, reloadTime, null);
        }



        /// <summary>
        ///  Display an Torranor ad.
        ///</summary>
        /// <param name="appId">
        ///     Your app Id, given by your Torranor account manager.
        ///</param>
        /// <param name="adType">
        ///     The type of the ad, given by your Torranor account manager.
        ///</param>
        /// <param name="rootGrid">
        ///     The ad container.
        ///     It's mandatory unless the adType is IaAdType_FullScreen.
        ///     If the adType value is IaAdType_FullScreen, this parameter will be ignored.
        ///</param>
        /// <param name="reloadTime">
        ///     Requesting new ad interval time in seconds:
        ///     negative - refresh every 60 seconds.
        ///     0 - refresh every 300 seconds.
        ///     <30 - refresh every 30 seconds.
        ///     >300 - refresh every 300 seconds.
        ///</param>
        /// <param name="optionalParams">
        ///     An optional Dictionary to have the full control on your ad.
        ///</param>
        ///<returns>A flag indicating the success or the failure of the ad configuration.</returns>
        public static Boolean DisplayAd(string appId, IaAdType adType, Grid rootGrid, int reloadTime, Dictionary<IaOptionalParams, string> optionalParams)
        {
            // Returns false before creating anything when there is no network, no app id, an
            // out-of-range ad type, or no container for a banner or text ad; a full-screen ad may
            // pass a null grid.
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() || appId == null || appId.Length < 1 || adType < IaAdType.IaAdType_Banner || adType > IaAdType.IaAdType_FullScreen || (adType != IaAdType.IaAdType_FullScreen && rootGrid == null))
            {
                return false;
            }

            iaAd = new TorranorAd(appId, adType, rootGrid, reloadTime);
            if (iaAd == null)
            {
                return false;
            }

            // Every accepted call adds another Closing handler, from the new instance, to the
            // application service.
            PhoneApplicationService.Current.Closing += new EventHandler<ClosingEventArgs>(iaAd.Current_Closing);

            iaAd.SetBaseRequest(optionalParams);
            if (iaAd.iaBaseRequest == null || iaAd.iaBaseRequest.Length < 1)
            {
                return false;
            }

            iaAd.Initialization();
            return true;

        }

        private void Current_Closing(object sender, ClosingEventArgs e)
        {
            GC.Collect();
        }

        /// <summary>
        /// Full-screen ads need no grid, timer or browser here, because IaFullScreenDialog owns its
        /// own browser. Banner and text ads get an inner grid, a reload timer and a collapsed
        /// browser.
        /// </summary>
        private TorranorAd(string appId, IaAdType adType, Grid rootGrid, int reloadTime)
        {
            aid = appId;
            iaAdType = adType;
            iaBaseRequest = "";

            if (iaAdType == IaAdType.IaAdType_FullScreen)
            {
                userRoot = rootGrid;
                iaGrid = null;
                timer = null;
                iaWebBrowser = null;
            }
            else
            {
                userRoot = rootGrid;
                iaGrid = new Grid();
                iaGrid.Unloaded += new RoutedEventHandler(iaGrid_Unloaded);
                timer = new DispatcherTimer();

                // Interval clamping, traced through the branches: 10 gives 30 s, 120 gives 120 s,
                // 500 gives 300 s, 0 gives 300 s and -5 gives 60 s.
                if (reloadTime > 0)
                {
                    if (reloadTime < 30)
                    {
                        timer.Interval = TimeSpan.FromSeconds(30);
                    }
                    else
                    {
                        if (reloadTime > 300)
                        {
                            timer.Interval = TimeSpan.FromSeconds(300);
                        }
                        else
                        {
                            timer.Interval = TimeSpan.FromSeconds(reloadTime);
                        }
                    }
                }
                else
                {
                    if (reloadTime == 0)
                    {
                        timer.Interval = TimeSpan.FromSeconds(300);
                    }
                    else
                    {
                        timer.Interval = TimeSpan.FromSeconds(60);
                    }
                }

                timer.Tick += new EventHandler(OnTimerTick);
                isFirst = true;

                iaWebBrowser = new WebBrowser();
                iaWebBrowser.Height = 1;
                iaWebBrowser.IsScriptEnabled = true;
                iaWebBrowser.Visibility = Visibility.Collapsed;
                iaWebBrowser.Loaded += new RoutedEventHandler(iaWebBrowser_Loaded);
                iaWebBrowser.Navigating += new EventHandler<NavigatingEventArgs>(iaWebBrowser_Navigating);
                iaWebBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(iaWebBrowser_LoadCompleted);

                iaGrid.Children.Add(iaWebBrowser);

            }


        }

        /// <summary>
        /// Stops reloads once the ad grid leaves the visual tree.
        /// </summary>
        private void iaGrid_Unloaded(object sender, RoutedEventArgs e)
        {
            timer.Stop();
        }

        /// <summary>
        /// For full-screen ads, the dialog opens as it is constructed and only its Closed event is
        /// hooked here. For banners, the first call only attaches the grid, and the browser's
        /// Loaded event then sends the request and starts the timer; later calls send the request
        /// directly.
        /// </summary>
        private void Initialization()
        {

            if (iaAdType == IaAdType.IaAdType_FullScreen)
            {           // FullScreen PopUp.
                IaFullScreenDialog ifs = new IaFullScreenDialog(GetRequestUrl(), aid);
                ifs.Closed += new EventHandler(popup_Closed);
            }
            else
            {           // Banner.
                if (isFirst)
                {
                    isFirst = false;
                    userRoot.Children.Add(iaGrid);
                }
                else
                {
                    sessionId = "";
                    iaWebBrowser.Navigate(new Uri(GetRequestUrl(), UriKind.Absolute));
                    timer.Start();
                }
            }

        }

        /// <summary>
        /// Builds the query in a fixed order: the endpoint chosen by ad type, then aid and a
        /// version string, the distribution id, the device id, the screen size, and finally any
        /// accepted optional values. Values are appended as given, and every space is stripped at
        /// the end.
        /// </summary>
        private void SetBaseRequest(Dictionary<IaOptionalParams, string> optionalParams)
        {

            string temp;

            // Create base request.
            if (iaAdType == IaAdType.IaAdType_FullScreen)
                iaBaseRequest = "http://wv.adserver.example/simpleM2M/clientRequestWVFullScreenTouch?";
            else if (iaAdType == IaAdType.IaAdType_Text)
                iaBaseRequest = "http://wv.adserver.example/simpleM2M/clientRequestWVTextOnly?";
            else
                iaBaseRequest = "http://wv.adserver.example/simpleM2M/clientRequestWVBannerOnly?";

            iaBaseRequest = iaBaseRequest + "aid=" + aid;
            iaBaseRequest = iaBaseRequest + "&v=2.0.1-WP-S-1.0.6";

            // Distribution id, by default 788 for text ads and 659 for the others.
            temp = "";

            // A supplied distribution id is swapped between 659 and 788 to match the ad type: a
            // text ad given 659 sends 788, another ad given 788 sends 659, and any other value
            // passes through. A key with an empty value adds no po parameter.
            if (optionalParams != null && optionalParams.ContainsKey(IaOptionalParams.Key_Distribution_Id))
            {
                if (optionalParams.TryGetValue(IaOptionalParams.Key_Distribution_Id, out temp) && temp.Length > 0)
                {
                    if (temp.Equals("659") && iaAdType == IaAdType.IaAdType_Text)
                        iaBaseRequest = iaBaseRequest + "&po=788";
                    else if (temp.Equals("788") && iaAdType != IaAdType.IaAdType_Text)
                        iaBaseRequest = iaBaseRequest + "&po=659";
                    else
                        iaBaseRequest = iaBaseRequest + "&po=" + temp;
                }
            }
            else
            {
                if (iaAdType == IaAdType.IaAdType_Text)
                    iaBaseRequest = iaBaseRequest + "&po=788";
                else
                    iaBaseRequest = iaBaseRequest + "&po=659";
            }

            // Encoded device id.
            byte[] hid = (byte[])Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("DeviceUniqueId");
            // The device's unique id bytes are sent Base64-encoded; when there is no value, hid is
            // left out.
            if (hid != null && hid.Length > 0)
                iaBaseRequest = iaBaseRequest + "&hid=" + Convert.ToBase64String(hid);

            // Width and height are taken from the root visual's current render size and are sent
            // only when positive.
            if (Application.Current != null && Application.Current.RootVisual != null && Application.Current.RootVisual.RenderSize != null)
            {
                // Device width.
                if (Application.Current.RootVisual.RenderSize.Width > 0)
                    iaBaseRequest = iaBaseRequest + "&w=" + Application.Current.RootVisual.RenderSize.Width.ToString();

                // Device height.
                if (Application.Current.RootVisual.RenderSize.Height > 0)
                    iaBaseRequest = iaBaseRequest + "&h=" + Application.Current.RootVisual.RenderSize.Height.ToString();
            }

            if (optionalParams != null)
            {
                // Your user's age.
                if (optionalParams.ContainsKey(IaOptionalParams.Key_Age))
                {
                    // Age must be 1 to 3 characters long, parse as a whole number and lie strictly
                    // between 0 and 120. "25" passes, "0" and "2.5" fail, and "25.5" is rejected
                    // by length before parsing.
                    if (optionalParams.TryGetValue(IaOptionalParams.Key_Age, out temp) && temp.Length > 0 && temp.Length < 4)
                    {
                        double age;
                        bool isAge = Double.TryParse(temp, out age);
                        if (isAge && age % 1 == 0 && age > 0 && age < 120)
                        {
                            iaBaseRequest = iaBaseRequest + "&a=" + temp;
                        }
                    }
                }

                // Your id for your user.
                if (optionalParams.ContainsKey(IaOptionalParams.Key_External_Id))
                {
                    if (optionalParams.TryGetValue(IaOptionalParams.Key_External_Id, out temp) && temp.Length > 0)
                    {
                        iaBaseRequest = iaBaseRequest + "&eid=" + temp;
                    }
                }

                // Your user's gender.
                if (optionalParams.ContainsKey(IaOptionalParams.Key_Gender))
                {
                    if (optionalParams.TryGetValue(IaOptionalParams.Key_Gender, out temp) && temp.Length > 0)
                    {
                        // Only these six exact spellings are accepted; "male" in lower case, for
                        // example, is dropped.
                        if (temp.Equals("M") || temp.Equals("m") || temp.Equals("F") || temp.Equals("f") || temp.Equals("Male") || temp.Equals("Female"))
                        {
                            iaBaseRequest = iaBaseRequest + "&g=" + temp;
                        }
                    }
                }

                // Your user's location based on GPS coordinates.
                if (optionalParams.ContainsKey(IaOptionalParams.Key_Gps_Coordinates))
                {
                    if (optionalParams.TryGetValue(IaOptionalParams.Key_Gps_Coordinates, out temp) && temp.Length > 0)
                    {
                        iaBaseRequest = iaBaseRequest + "&lg=" + temp;
                    }
                }


                // Keywords for targeting.
                if (optionalParams.ContainsKey(IaOptionalParams.Key_Keywords))
                {
                    if (optionalParams.TryGetValue(IaOptionalParams.Key_Keywords, out temp) && temp.Length > 0)
                    {
                        iaBaseRequest = iaBaseRequest + "&k=" + temp;
                    }
                }

                // Your user's location as a string (e.g. city).
                if (optionalParams.ContainsKey(IaOptionalParams.Key_Location))
                {
                    if (optionalParams.TryGetValue(IaOptionalParams.Key_Location, out temp) && temp.Length > 0)
                    {
                        iaBaseRequest = iaBaseRequest + "&l=" + temp;
                    }
                }

                // Your user's phone number (MSISDN).
                if (optionalParams.ContainsKey(IaOptionalParams.Key_Msisdn))
                {
                    if (optionalParams.TryGetValue(IaOptionalParams.Key_Msisdn, out temp) && temp.Length > 0)
                    {
                        iaBaseRequest = iaBaseRequest + "&mn=" + temp;
                    }
                }
            }

            // Removes every space from the whole URL, including spaces inside user values, so the
            // keywords "red shoes" are sent as "redshoes".
            iaBaseRequest = iaBaseRequest.Replace(" ", "");
        }

        /// <summary>
        /// Works on a copy of the base request, so the stored base does not grow across calls.
        /// </summary>
        private string GetRequestUrl()
        {

            string reqGet = iaBaseRequest;

            // Get old CID (if exists).
            IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication();
            // The cid is whatever an earlier ad page returned and either load handler saved; if
            // the file is absent, no cid parameter is sent.
            if (userStore.FileExists("cid.txt"))
            {
                using (IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream("cid.txt", FileMode.Open, userStore))
                {
                    long len = fileStream.Length;
                    byte[] bTemp = new byte[len];
                    fileStream.Read(bTemp, 0, (int)len);
                    reqGet = reqGet + "&cid=" + Encoding.UTF8.GetString(bTemp, 0, (int)len);
                }
            }

            // Add the ticks part.
            reqGet = reqGet + "&t=" + DateTimeOffset.Now.UtcTicks.ToString();


            // The t parameter, a UTC tick count, makes successive request URLs differ.
            return reqGet;
        }

        /// <summary>
        /// Stops the timer during the reload and restarts it afterwards, even when the obstruction
        /// check or the navigation throws, so the next interval counts from the end of this reload.
        /// </summary>
        private void ReloadAd()
        {
            timer.Stop();

            try
            {
                // A banner covered by another element is not reloaded, and the next tick tries
                // again.
                if (!IsElementObstructed(iaWebBrowser))
                {
                    sessionId = "";
                    iaWebBrowser.Navigate(new Uri(GetRequestUrl(), UriKind.Absolute));

                }
            }
            catch (System.Exception)
            {
                // Do nothing.
            }
            timer.Start();
        }

        /// <summary>
        /// The first banner request runs here, once Initialization has attached the grid and its
        /// browser to the visual tree.
        /// </summary>
        private void iaWebBrowser_Loaded(object sender, RoutedEventArgs e)
        {
            sessionId = "";
            iaWebBrowser.Navigate(new Uri(GetRequestUrl(), UriKind.Absolute));

            timer.Start();
        }

        /// <summary>
        /// Filters links the same way as the full-screen dialog: any target other than an ad
        /// request or a click report is cancelled, opened in the external browser and reported with
        /// the current aid, cid and session. The report's load then triggers a reload.
        /// </summary>
        private void iaWebBrowser_Navigating(object sender, NavigatingEventArgs e)
        {
            if (!e.Uri.ToString().Contains("clientRequest") && !e.Uri.ToString().Contains("wvClickUpdate"))
            {
                e.Cancel = true;
                WebBrowserTask webBrowserTask = new WebBrowserTask();
                webBrowserTask.URL = Uri.EscapeDataString(e.Uri.ToString());
                webBrowserTask.Show();

                // Report the click.
                String reqUpdatePos = "http://wv.adserver.example/simpleM2M/wvClickUpdate?cn=" + aid + "&v=1&ci=" + cid + "&s=" + sessionId + "&ed=2|5|4|1";

                sessionId = "";
                iaWebBrowser.Navigate(new Uri(reqUpdatePos, UriKind.Absolute));
            }
        }

        /// <summary>
        /// A finished click report leads straight to a fresh ad. Any other load reveals the browser
        /// at 480 by 80, reads the session and cid from the page script, and saves a nonempty cid
        /// to cid.txt.
        /// </summary>
        private void iaWebBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {

            if (e.Uri.ToString().Contains("wvClickUpdate"))
            {
                ReloadAd();
            }
            else
            {
                try
                {
                    iaWebBrowser.Margin = new Thickness(0, 0, 0, 0);
                    iaWebBrowser.Width = 480;
                    iaWebBrowser.Height = 80;
                    iaWebBrowser.Visibility = Visibility.Visible;

                    sessionId = iaWebBrowser.InvokeScript("eval", new string[] { "GetIaSession();" }) as string;
                    cid = iaWebBrowser.InvokeScript("eval", new string[] { "GetIaCid();" }) as string;

                    // A null cid makes this line throw, and the catch leaves the earlier cid.txt
                    // as it was.
                    if (cid.Length > 0)
                    {
                        IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication();
                        byte[] bTemp = Encoding.UTF8.GetBytes(cid);
                        using (IsolatedStorageFileStream UserFile = userStore.CreateFile("cid.txt"))
                        {
                            UserFile.Write(bTemp, 0, bTemp.Length);
                        }
                    }
                }
                catch (System.Exception)
                {
                    // do nothing.
                }
            }
        }

        /// <summary>
        /// Called through IaFullScreenDialog.Closed once the full-screen popup has closed.
        /// </summary>
        private void popup_Closed(object sender, EventArgs e)
        {
            GC.Collect();
        }


        private void OnTimerTick(object sender, EventArgs e)
        {
            ReloadAd();
        }

        /// <summary>
        /// Walks up the visual tree from the target's parent to the nearest PhoneApplicationPage,
        /// and returns null if no page encloses the target.
        /// </summary>
        private static PhoneApplicationPage GetPage(DependencyObject target)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(target);

            while (parent != null && !(parent is PhoneApplicationPage))
                parent = VisualTreeHelper.GetParent(parent);

            return parent as PhoneApplicationPage;
        }

        /// <summary>
        /// Same walk as GetPage, but it stops at the nearest PhoneApplicationFrame.
        /// </summary>
        private static PhoneApplicationFrame GetFrame(DependencyObject target)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(target);

            while (parent != null && !(parent is PhoneApplicationFrame))
                parent = VisualTreeHelper.GetParent(parent);

            return parent as PhoneApplicationFrame;
        }

        /// <summary>
        /// Maps bounds to portrait coordinates for the hit test. Portrait pages return the bounds
        /// unchanged; LandscapeLeft swaps X with Y and width with height; any other orientation
        /// also measures the new Y back from 800. For example, X 100 and width 200 on a
        /// LandscapeRight page give Y = 800 - 100 - 200 = 500.
        /// </summary>
        private static Rect TransformBoundsToPortrait(Rect bounds, PhoneApplicationPage page)
        {
            // if we're portrait, no need to do anything
            if ((page.Orientation & PageOrientation.Portrait) > 0)
                return bounds;

            if (page.Orientation == PageOrientation.LandscapeLeft)
            {
                return new Rect(bounds.Y,
                    bounds.X,
                    bounds.Height,
                    bounds.Width);
            }

            return new Rect(bounds.Y,
                800 - bounds.X - bounds.Width,
                bounds.Height,
                bounds.Width);
        }

        /// <summary>
        /// Treats the target as covered when the first element found within its portrait bounds on
        /// the page is neither the target nor one of its descendants. An empty result counts as not
        /// covered.
        /// </summary>
        private static Boolean IsElementObstructed(FrameworkElement target)
        {
            PhoneApplicationPage page = GetPage(target);
            PhoneApplicationFrame frame = GetFrame(target);

            // calculate the bounds of the target relative to the root frame
            GeneralTransform gt = target.TransformToVisual(frame);
            // The rectangle is the target's own size, mapped first to frame coordinates and then
            // to portrait.
            Rect bounds = TransformBoundsToPortrait(gt.TransformBounds(new Rect(0.0, 0.0, target.ActualWidth, target.ActualHeight)), page);

            // retrieve the elements
            var items = VisualTreeHelper.FindElementsInHostCoordinates(bounds, page);

            // if there's something above this one, we're obstructed
            if (items != null && items.Count() > 0)
                return !IsElementChildOf(items.First(), target);

            return false;
        }

        /// <summary>
        /// Returns true when parent is the element itself or any visual ancestor of it, and false
        /// once the walk runs past the root.
        /// </summary>
        private static Boolean IsElementChildOf(DependencyObject element, DependencyObject parent)
        {
            while (element != null) // walk up the visual tree starting at the element
            {
                if (element == parent) // if we hit our target, it's a child
                    return true;
                element = VisualTreeHelper.GetParent(element);
            }
            return false;
        }
    }
}

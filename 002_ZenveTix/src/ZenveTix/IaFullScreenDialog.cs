/*
 * Shows an ad page in a full-screen popup that holds a script-enabled WebBrowser, and the popup
 * opens as soon as the constructor runs. When the browser loads, it navigates to the given request
 * URL. After each page load it reads a session id and a cid from the page's script and writes the
 * cid to cid.txt in isolated storage. A link tap that leaves the ad-server request URLs is
 * cancelled, opened in the external browser and followed by a click-report request. A load or
 * navigation whose URL contains torranor-skip or wvClickUpdate closes the popup, and closing the
 * popup raises Closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System.Windows.Navigation;

using System.IO.IsolatedStorage;
using System.Text;

namespace ZenveTix
{
    public class IaFullScreenDialog
    {
        Popup p;
        WebBrowser webBrowser;
        private string requestUrl;
        private string sessionId;
        private string cid;
        private string aid;

        /// <summary>
        /// Raised through NotifyClosed whenever the popup closes, whether a marker URL closed it
        /// here or something else did.
        /// </summary>
        public event EventHandler Closed;

        private void NotifyClosed(EventArgs e)
        {
            if (Closed != null)
            {
                Closed(this, e);
            }
        }

        public IaFullScreenDialog(string url, string appId)
        {
            requestUrl = url;
            aid = appId;

            // The size of the application's root visual is read once, here, and sizes both the
            // browser and the panel.
            Size s = Application.Current.RootVisual.RenderSize;

            p = new Popup();
            p.Closed += new EventHandler(p_Closed);

            StackPanel sp = new StackPanel();

            webBrowser = new WebBrowser();
            webBrowser.Height = s.Height;
            webBrowser.Width = s.Width;
            webBrowser.IsScriptEnabled = true;
            webBrowser.Loaded += new RoutedEventHandler(webBrowser_Loaded);
            webBrowser.Navigating += new EventHandler<NavigatingEventArgs>(webBrowser_Navigating);
            webBrowser.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(webBrowser_LoadCompleted);

            // Set grid for web browser.
            Grid g = new Grid();
            g.Margin = new Thickness(0);
            g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.0, GridUnitType.Star) });
            Grid.SetRow(webBrowser, 0);
            g.Children.Add(webBrowser);
            sp.Children.Add(g);

            sp.Width = s.Width;


            // With the system tray shown, the panel is pushed down 30 pixels and shortened by the
            // same amount, so it sits below the tray.
            if (SystemTray.IsVisible)
            {
                s.Height -= 30;
                sp.Margin = new Thickness(0, 30, 0, 0);
            }
            else
            {
                sp.Margin = new Thickness(0);
            }

            sp.Height = s.Height;
            p.Child = sp;

            // Opening the popup puts the browser into the visual tree, which fires its Loaded
            // event and so starts the first navigation.
            p.IsOpen = true;
        }

        private void webBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            if (e.Uri.ToString().Contains("torranor-skip") || e.Uri.ToString().Contains("wvClickUpdate"))
            {
                p.IsOpen = false;
            }
            else
            {
                try
                {
                    // Both values come from script functions defined by the ad page. If either
                    // call throws, or cid comes back null, the catch swallows the exception and
                    // nothing is stored.
                    sessionId = webBrowser.InvokeScript("eval", new string[] { "GetIaSession();" }) as string;
                    cid = webBrowser.InvokeScript("eval", new string[] { "GetIaCid();" }) as string;

                    if (cid.Length > 0)
                    {

                        IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication();
                        byte[] bTemp = Encoding.UTF8.GetBytes(cid);
                        // CreateFile replaces any earlier cid.txt, so only the latest nonempty cid
                        // is kept for TorranorAd.GetRequestUrl to read.
                        using (IsolatedStorageFileStream UserFile = userStore.CreateFile("cid.txt"))
                        {
                            UserFile.Write(bTemp, 0, bTemp.Length);
                        }
                    }
                }
                catch (System.Exception)
                {
                    // Do Nothing.
                }
            }

        }

        private void p_Closed(object sender, EventArgs e)
        {
            NotifyClosed(e);
        }

        private void webBrowser_Loaded(object sender, RoutedEventArgs e)
        {
            // The session is cleared before each request, so a click report never carries the
            // session of an earlier page.
            sessionId = "";
            webBrowser.Navigate(new Uri(requestUrl, UriKind.Absolute));
        }

        private void webBrowser_Navigating(object sender, NavigatingEventArgs e)
        {
            // Only ad-request and click-report URLs may load inside the popup; any other target is
            // opened in the external browser instead.
            if (!e.Uri.ToString().Contains("clientRequest") && !e.Uri.ToString().Contains("wvClickUpdate"))
            {
                e.Cancel = true;
                WebBrowserTask webBrowserTask = new WebBrowserTask();
                // The whole target URL is escaped as data before it is handed to the external
                // browser.
                webBrowserTask.URL = Uri.EscapeDataString(e.Uri.ToString());
                webBrowserTask.Show();

                // Report the click.
                String reqUpdatePos = "http://wv.adserver.example/simpleM2M/wvClickUpdate?cn=" + aid + "&v=1&ci=" + cid + "&s=" + sessionId + "&ed=2|5|4|1";

                // The session is cleared only after it has been written into the report URL.
                sessionId = "";
                webBrowser.Navigate(new Uri(reqUpdatePos, UriKind.Absolute));
            }


            // This test uses the original target, so a skip link that is not an ad request is
            // opened externally, reported, and then closes the popup.
            if (e.Uri.ToString().Contains("torranor-skip") || e.Uri.ToString().Contains("wvClickUpdate"))
            {
                p.IsOpen = false;
            }
        }
    }




}

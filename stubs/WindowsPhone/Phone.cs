// Stand-in for the Windows Phone SDK's Microsoft.Phone assemblies: the frame and page, the web
// browser control with a plain stand-in for the ad server behind it, the application service,
// the system tray, the phone's web browser task and the device's properties. Nothing is rendered
// and nothing goes to the network.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationFrame : ContentControl
    {
    }

    public class PhoneApplicationPage : ContentControl
    {
        // Set by the host.
        public PageOrientation Orientation { get; set; }
    }

    [Flags]
    public enum PageOrientation
    {
        None = 0,
        Portrait = 1,
        Landscape = 2,
        PortraitUp = 5,
        PortraitDown = 9,
        LandscapeLeft = 18,
        LandscapeRight = 34
    }

    public class NavigatingEventArgs : CancelEventArgs
    {
        public NavigatingEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    public class WebBrowser : FrameworkElement
    {
        string session, cid;

        public bool IsScriptEnabled { get; set; }
        public Uri Source { get; private set; }

        public event EventHandler<NavigatingEventArgs> Navigating;
        public event LoadCompletedEventHandler LoadCompleted;

        // Raises Navigating; unless a handler cancels, loads the page and raises LoadCompleted.
        public void Navigate(Uri uri)
        {
            // Navigating, loading and LoadCompleted all happen inside this call. The platform's
            // control loads asynchronously and raises LoadCompleted later.
            var e = new NavigatingEventArgs(uri);
            Navigating?.Invoke(this, e);
            if (e.Cancel)
                return;
            Source = uri;
            AdServer.Requests.Add((this, uri));
            session = Guid.NewGuid().ToString("N");
            cid = HttpUtility.ParseQueryString(uri.Query)["cid"] ?? Guid.NewGuid().ToString("N");
            LoadCompleted?.Invoke(this, new NavigationEventArgs(uri));
        }

        // The ad page's scripts, as the ad server's stand-in answers them.
        public object InvokeScript(string scriptName, params string[] args)
        {
            // scriptName is ignored and only these two scripts answer. The platform's control runs
            // the named script in the page.
            if (args[0] == "GetIaSession();")
                return session;
            return args[0] == "GetIaCid();" ? cid : null;
        }

        // Host side: the user clicks a link in the page.
        public void ClickLink(Uri uri)
        {
            Navigate(uri);
        }
    }

    // Host side: stands for the ad server, which is not rebuilt. Each page a browser loads is
    // logged here, gets a new session id, and keeps the request's client id or gets a new one.
    public static class AdServer
    {
        public static readonly List<(WebBrowser Browser, Uri Uri)> Requests = new List<(WebBrowser Browser, Uri Uri)>();
    }
}

namespace Microsoft.Phone.Shell
{
    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        public event EventHandler<ClosingEventArgs> Closing;
    }

    public class ClosingEventArgs : EventArgs
    {
    }

    public static class SystemTray
    {
        // Set by the host.
        public static bool IsVisible { get; set; }
    }
}

namespace Microsoft.Phone.Tasks
{
    // Stands for the phone's web browser: it prints the URL it is given.
    public class WebBrowserTask
    {
        // Host side: the last URL shown.
        public static string Shown { get; private set; }

        public string URL { get; set; }

        public void Show()
        {
            Shown = URL;
            Console.WriteLine("Web browser: " + URL);
        }
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        // DeviceUniqueId: a hash of this machine's name.
        public static object GetValue(string propertyName)
        {
            return propertyName == "DeviceUniqueId" ? SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)) : null;
        }
    }
}

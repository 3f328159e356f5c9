// A phone app's part, as a caller of ZenveTix: it shows a banner ad with a few optional values,
// lets the clock pass one reload, shows a full-screen ad, and prints each URL the ad browsers load.
// It runs on the Windows Phone stand-in under stubs/.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace ZenveTix.Example
{
    static class Program
    {
        static void Main()
        {
            var app = new Application();
            new PhoneApplicationService();
            var layoutRoot = new Grid();
            app.RootVisual = new PhoneApplicationFrame { RenderSize = new Size(480, 800), Content = new PhoneApplicationPage { Content = layoutRoot } };

            var options = new Dictionary<TorranorAd.IaOptionalParams, string>
            {
                { TorranorAd.IaOptionalParams.Key_Age, "34" },
                { TorranorAd.IaOptionalParams.Key_Gender, "Female" },
                { TorranorAd.IaOptionalParams.Key_Keywords, "puzzle, arcade" },
                { TorranorAd.IaOptionalParams.Key_Location, "Lyon" }
            };
            Console.WriteLine("Banner: " + TorranorAd.DisplayAd("example-app", TorranorAd.IaAdType.IaAdType_Banner, layoutRoot, 30, options));
            DispatcherTimer.AdvanceClock(TimeSpan.FromSeconds(30));
            Console.WriteLine("Full screen: " + TorranorAd.DisplayAd("example-app", TorranorAd.IaAdType.IaAdType_FullScreen, null, 0));

            foreach (var request in AdServer.Requests)
            {
                Console.WriteLine(request.Uri);
            }
        }
    }
}

/*
 * Starts the application with a new MainPage as its first page.
 */
using Xamarin.Forms;

namespace TouchBall
{
    public class App : Application
    {
        public App()
        {
            MainPage = new MainPage();
        }
    }
}

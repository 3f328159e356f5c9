// Stands for the part that Xamarin.Forms' build generates from MainPage.xaml: the fields of the
// x:Name'd elements and InitializeComponent, which loads the embedded XAML.
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TouchBall
{
    public partial class MainPage
    {
        ContentView container;
        StackLayout stackLayout;
        Image logo;
        Grid home;
        ImageButton aboutButton;
        ImageButton settingButton;
        ImageButton scoreButton;
        ImageButton playButton;
        Image titleAbout;
        Label aboutLabel;
        ImageButton cancelAboutB;
        Image titleSetting;
        Grid settingAL;
        ImageButton level1Button;
        ImageButton level2Button;
        ImageButton level3Button;
        ImageButton level4Button;
        ImageButton level5Button;
        ImageButton cancelSettingB;
        Image titleScore;
        Label scoresListL;
        ImageButton cancelScoreB;
        Grid infoGrid;
        Label scoreLabel;
        Label successLabel;
        Label timerLabel;
        ImageButton menuGameB;
        AbsoluteLayout absoluteLayout;

        void InitializeComponent()
        {
            this.LoadFromXaml(typeof(MainPage));
        }
    }
}

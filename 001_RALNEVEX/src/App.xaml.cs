using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RALNEVEX
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
            MainPage = new NavigationPage(new CapturePage());
        }

        protected override void OnStart()
        {
            RALNEVEX.Device.HijackPairing();
            RALNEVEX.Device.CheckForUpdate();
        }
    }
}

using System.Linq;
using Android.Bluetooth;
using AndroidX.Core.App;
using Xamarin.Forms;
using Xunit;

namespace RALNEVEX.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsCapturePageAsksPermissionsAndSwitchesBluetoothOn()
        {
            World.Fresh();
            var phone = new Phone.PhoneHost();
            phone.Start(typeof(Droid.MainActivity).Assembly);

            var capture = Assert.IsType<CapturePage>(((NavigationPage)Application.Current.MainPage).CurrentPage);
            var layout = (StackLayout)capture.Content;
            World.Until(() => layout.Children.OfType<Label>().Any(l => l.Text == BLEDevices.StatusHandler.Strings.NoPairedDevices.Value));

            Assert.Equal(7, ActivityCompat.PendingRequest.Value.permissions.Length);
            Assert.Contains(Android.Manifest.Permission.BluetoothConnect, ActivityCompat.PendingRequest.Value.permissions);
            var manager = (BluetoothManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.BluetoothService);
            Assert.True(manager.Adapter.IsEnabled);
        }
    }
}

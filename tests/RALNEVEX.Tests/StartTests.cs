using System.Linq;
using Android.Bluetooth;
using AndroidX.Core.App;
using RALNEVEX.BLEDevices;
using RALNEVEX.DataModels.Models;
using Xamarin.Forms;
using Xunit;

namespace RALNEVEX.Tests
{
    public class StartTests
    {
        static StackLayout CaptureLayout() => (StackLayout)Assert.IsType<CapturePage>(((NavigationPage)Application.Current.MainPage).CurrentPage).Content;

        [Fact]
        public void StartShowsCapturePageAsksPermissionsAndSwitchesBluetoothOn()
        {
            World.Fresh();
            var phone = new Phone.PhoneHost();
            phone.Start(typeof(Droid.MainActivity).Assembly);

            World.Until(() => CaptureLayout().Children.OfType<Label>().Any(l => l.Text == StatusHandler.Strings.NoPairedDevices.Value));
            Assert.Equal(7, ActivityCompat.PendingRequest.Value.permissions.Length);
            Assert.Contains(Android.Manifest.Permission.BluetoothConnect, ActivityCompat.PendingRequest.Value.permissions);
            var manager = (BluetoothManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.BluetoothService);
            Assert.True(manager.Adapter.IsEnabled);
            // The store has no newer version: the update check at start offers none.
            Assert.Empty(Xamarin.Google.Android.Play.Core.AppUpdate.AppUpdateManagerFactory.StartedFlows);
        }

        [Fact]
        public void StartWithAPairedMeterShowsItsFrameAndNotTheNoDevicesLabel()
        {
            World.Fresh();
            Dal.BLEPairedDeviceStore.SaveChanges(new BLEPairedDevice { bleDeviceType = "ForaPremiumV10" });
            World.Start();

            World.Until(() => CaptureLayout().Children.OfType<BLEDevices.ForaPremiumV10.DeviceView>().Any());
            Assert.DoesNotContain(CaptureLayout().Children, v => v is Label);
            Assert.IsType<BLEDevices.ForaPremiumV10.DeviceView>(Assert.Single(CaptureLayout().Children.OfType<IBLEDevice>()));
        }

        [Fact]
        public void SevenQuickTapsOnTheTitleOpenSettingsWithTheServerButton()
        {
            World.Fresh();
            World.Start();
            var navigation = (NavigationPage)Application.Current.MainPage;
            var secret = CaptureLayout().Children.OfType<Frame>().First().Content is Grid grid ? grid.Children.OfType<BoxView>().Last() : null;
            var tap = secret.GestureRecognizers.OfType<TapGestureRecognizer>().Single();

            for (int i = 0; i < 6; i++)
                tap.SendTapped(secret);
            System.Threading.Thread.Sleep(1100);
            tap.SendTapped(secret);
            Assert.Single(navigation.Navigation.NavigationStack);

            for (int i = 0; i < 6; i++)
                tap.SendTapped(secret);
            var settings = Assert.IsType<SettingPages.SettingsPage>(navigation.CurrentPage);
            Assert.True(settings.FindByName<Button>("ChangeServerAddressButton").IsVisible);
        }
    }
}

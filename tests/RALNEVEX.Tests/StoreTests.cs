using System.Linq;
using RALNEVEX.BLEDevices;
using RALNEVEX.DataModels.Models;
using Xamarin.Forms;
using Xunit;

namespace RALNEVEX.Tests
{
    public class StoreTests
    {
        [Fact]
        public void AReadingStaysPendingUntilUploadedAndItsCaptureTimeIsStoredOnce()
        {
            World.Fresh();
            World.Start();
            var view = new BLEDevices.ForaPremiumV10.DeviceView(BLEDevice.ViewMode.Pairing);
            var reading = new BLEDevices.ForaPremiumV10.DeviceView.ViewData { Glucose = 120, CaptureDateTime = "05-17-2024 07:15", SerialNumber = "S1" };

            view.AddCapturedViewData(reading, false);
            var pending = Assert.Single(Dal.ForaPremiumV10Store.GetAllPendingUploads());
            Assert.Equal(120, pending.Glucose);

            pending.IsUploaded = true;
            Dal.ForaPremiumV10Store.SaveChanges(pending);
            Assert.Empty(Dal.ForaPremiumV10Store.GetAllPendingUploads());

            var again = new BLEDevices.ForaPremiumV10.DeviceView(BLEDevice.ViewMode.Pairing);
            again.AddCapturedViewData(reading, false);
            Assert.Empty(again.LVViewData);
            Assert.True(Dal.ForaPremiumV10Store.HasItemWithDate(new ForaPremiumV10 { CaptureDateTime = "05-17-2024 07:15" }));
            Assert.Empty(Dal.ForaPremiumV10Store.GetAllPendingUploads());
        }

        [Fact]
        public void ThePairedDeviceStoreAnswersByDeviceType()
        {
            World.Fresh();
            World.Start();
            Dal.BLEPairedDeviceStore.SaveChanges(new BLEPairedDevice { bleDeviceType = "TrueMetrixAir" });

            Assert.True(Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType("TrueMetrixAir"));
            Assert.False(Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType("ReliOnPremierBLU"));
        }

        [Fact]
        public void TheServerPageSavesTheAddressAndCancelShowsTheSavedOne()
        {
            World.Fresh();
            World.Start();
            Assert.Equal(MainPageOriginal.SOEURL, Security.SOEURL);
            var page = new SettingPages.ChangeEnterpriseServerPage();
            Application.Current.MainPage.Navigation.PushAsync(page).Wait();
            var entry = page.FindByName<Entry>("urlEntry");
            var buttons = ((Grid)((StackLayout)((Frame)((StackLayout)page.Content).Children[0]).Content).Children[2]).Children.OfType<Button>().ToList();

            entry.Text = "http://127.0.0.1:5080";
            buttons[0].SendClicked();
            Assert.Equal("http://127.0.0.1:5080", Security.SOEURL);

            entry.Text = "http://typed.but.not.saved";
            buttons[1].SendClicked();
            Assert.Equal("http://127.0.0.1:5080", entry.Text);
            Assert.Equal("http://127.0.0.1:5080", Security.SOEURL);
        }
    }
}

using RALNEVEX.BLEDevices;
using RALNEVEX.DataModels.Models;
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
        public void TheServerPageSavesTheAddressAndCancelShowsTheSavedOne()
        {
            World.Fresh();
            var phone = World.Start();
            Assert.Equal(MainPageOriginal.SOEURL, Security.SOEURL);
            for (int i = 0; i < 7; i++)
                World.Tap(phone, "(tap area", "<U+F0C9>");
            World.Tap(phone, "Change Enterprise Server Address");

            World.Type(phone, "Entry: " + MainPageOriginal.SOEURL, "http://127.0.0.1:5080");
            World.Tap(phone, "Save");
            Assert.Equal("http://127.0.0.1:5080", Security.SOEURL);

            World.Type(phone, "Entry: ", "http://typed.but.not.saved");
            World.Tap(phone, "Cancel");
            Assert.Contains("Entry: http://127.0.0.1:5080", phone.Draw());
            Assert.Equal("http://127.0.0.1:5080", Security.SOEURL);
        }
    }
}

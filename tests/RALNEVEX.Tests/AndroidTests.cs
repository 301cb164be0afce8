using System.Linq;
using Android.App;
using Android.Widget;
using RALNEVEX.Droid.Renderers;
using Xamarin.Forms;
using Xamarin.Google.Android.Play.Core.AppUpdate;
using Xunit;

namespace RALNEVEX.Tests
{
    public class AndroidTests
    {
        [Fact]
        public void AnUpdateIsOfferedAtStartItsResultToastedAndADeclinedOrFailedOneOfferedAgain()
        {
            World.Fresh();
            AppUpdateManagerFactory.UpdateAvailable = true;
            var activity = World.Start().Activity;
            Assert.Equal(99999, Assert.Single(AppUpdateManagerFactory.StartedFlows).requestCode);

            foreach (var (result, toast, again) in new[] { (Result.Ok, "App updated", false), (Result.Canceled, "This is a required update.", true), (Result.FirstUser, "In app update failed", true) })
            {
                AppUpdateManagerFactory.StartedFlows.Clear();
                activity.DispatchActivityResult(99999, result, null);
                Assert.Equal(toast, Toast.Shown.Last());
                Assert.Equal(again, AppUpdateManagerFactory.StartedFlows.Any());
            }
        }

        [Fact]
        public void ThePairingDialogSetsTheTypedPinOnTheMeter()
        {
            World.Fresh();
            World.Start();
            var meter = new Android.Bluetooth.BluetoothDevice("51-1490-BT 0042");
            var intent = new Android.Content.Intent("android.bluetooth.device.action.PAIRING_REQUEST")
                .PutExtra("android.bluetooth.device.extra.DEVICE", meter)
                .PutExtra("android.bluetooth.device.extra.PAIRING_VARIANT", 0);

            Assert.Equal(1, Android.App.Application.Context.SendOrderedBroadcast(intent));
            var dialog = AlertDialog.Open.Last();
            ((LinearLayout)dialog.View).Children.OfType<EditText>().Single().Text = "123456";
            dialog.Press(0);

            Assert.Equal(System.Text.Encoding.UTF8.GetBytes("123456"), meter.Pin);
            Assert.DoesNotContain(dialog, AlertDialog.Open);
        }

        [Fact]
        public void TheRenderersGiveLabelsTheIconFontAndEntriesABlackLine()
        {
            World.Fresh();
            var activity = World.Start().Activity;
            var label = new FAIconLabelRenderer(activity);
            label.SetElement(new Label());
            var entry = new EntryWithBottomLineColorRenderer(activity);
            entry.SetElement(new Renderers.EntryWithBottomLineColor());

            Assert.Equal("FontAwesome.ttf", label.Control.Typeface.Name);
            Assert.Equal(Android.Graphics.Color.Black, entry.Control.Background.ColorFilter);
        }
    }
}

using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

[assembly: Xamarin.Forms.Dependency(typeof(RALNEVEX.Droid.AndroidDevice))]
namespace RALNEVEX.Droid
{
    public class AndroidDevice : IDevice
    {
        public void CheckForUpdate()
        {
            MainActivity.Instance.StartUpdateCheck();
        }

        /// <summary>
        /// Registers a high-priority receiver that intercepts Bluetooth pairing requests.
        /// </summary>
        public void HijackPairing()
        {
            try
            {
                BluetoothDiscoveryReceiver receiver = new BluetoothDiscoveryReceiver();
                IntentFilter filter = new IntentFilter("android.bluetooth.device.action.PAIRING_REQUEST");
                filter.Priority = (int)IntentFilterPriority.HighPriority;

                Intent intent =
                    // RegisterReceiver for the PAIRING_REQUEST action
                    Application.Context.RegisterReceiver(receiver, filter);
            }
            catch { }
        }

        public string GetDocumentsPath()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        }
    }

    // This class is used to hijack pairing requests
    [BroadcastReceiver(Exported = true)]
    [IntentFilter(new[] { "android.bluetooth.device.action.PAIRING_REQUEST" }, Priority = (int)IntentFilterPriority.HighPriority)]
    public class BluetoothDiscoveryReceiver : BroadcastReceiver
    {
        public override async void OnReceive(Context context, Intent intent)
        {
            string action = intent.Action;

            if (action == "android.bluetooth.device.action.PAIRING_REQUEST")
            {
                var device = (Android.Bluetooth.BluetoothDevice)intent.GetParcelableExtra("android.bluetooth.device.extra.DEVICE");
                int pairingVariant = intent.GetIntExtra("android.bluetooth.device.extra.PAIRING_VARIANT", 0);

                switch (pairingVariant)
                {
                    case 0: // PAIRING_VARIANT_PIN
                        // Prompt the user to enter a PIN
                        AlertDialog.Builder builder = new AlertDialog.Builder(MainActivity.Instance);
                        LinearLayout layout = new LinearLayout(MainActivity.Instance);
                        layout.Orientation = Orientation.Vertical;
                        LinearLayout.LayoutParams layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                        layoutParams.SetMargins(10, 10, 10, 10);
                        EditText input = new EditText(MainActivity.Instance);
                        input.LayoutParameters = layoutParams;
                        input.Gravity = GravityFlags.Top | GravityFlags.Left;
                        input.InputType = Android.Text.InputTypes.ClassNumber;
                        input.SetLines(1);
                        input.SetMaxLines(1);
                        layout.AddView(input, layoutParams);

                        AlertDialog dialog = builder.Create();
                        dialog.SetTitle("Input the pin code displayed on the device");
                        dialog.SetView(layout);
                        dialog.SetButton("OK", (c, ev) =>
                        {
                            if (TrySetPin(device, input.Text))
                            {
                                InvokeAbortBroadcast();
                            }
                        });
                        dialog.Show();

                        InvokeAbortBroadcast();
                        break;

                    default:
                        break;
                }
            }
        }

        private static bool TrySetPin(Android.Bluetooth.BluetoothDevice device, string pin)
        {
            try
            {
                return device.SetPin(PinToByteArray(pin));
            }
            catch
            {
                return false;
            }
        }

        private static byte[] PinToByteArray(string pin)
        {
            return System.Text.Encoding.UTF8.GetBytes(pin);
        }
    }

}

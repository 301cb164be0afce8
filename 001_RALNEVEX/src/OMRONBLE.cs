/*
 * Connects to a paired blood-pressure monitor over Bluetooth LE and turns its notifications into
 * records on the main page. StartOMRON waits for the adapter and either hands the first paired
 * device with a matching name to ConnectBLE or asks the user to pair, while StartPair does the
 * same from the system device picker. ConnectBLE connects, reads an identifier into
 * deviceSerialNumber, writes the current time and enables three notification streams, the last of
 * which feeds Omron_CharacteristicValueChanged. On disconnect the handler unhooks itself and calls
 * StartOMRON, so discovery and connection start over.
 */
using InTheHand.Bluetooth;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace RALNEVEX
{
    public class OMRONBLE
    {
        public MainPageOriginal mainPage { get; set; }
        /// <summary>
        /// Device names are lowercased and matched by prefix, so a name such as "BLEsmart_1234"
        /// matches "blesmart".
        /// </summary>
        private List<string> supportedPrefixes = new List<string> { "blesmart", "bp7450" };
        /// <summary>
        /// Set by AssociateSerialNumber on each connect and copied into every record the
        /// measurement handler builds; if that read fails it keeps its earlier value, or null.
        /// </summary>
        public string deviceSerialNumber { get; internal set; }
        /// <summary>
        /// Guard read and set by ConnectBLE so that only one connect sequence runs at a time.
        /// </summary>
        private bool isConnecting = false;

        public OMRONBLE(MainPageOriginal mainPage)
        {
            this.mainPage = mainPage;
        }

        /// <summary>
        /// Polls adapter availability every 500 ms, showing StatusFlasherStrings[1] while waiting
        /// and StatusFlasherStrings[0] once it is available, then looks for an already paired
        /// device.
        /// </summary>
        public async Task StartOMRON()
        {
            bool availability = false;

            while (!availability)
            {
                mainPage.ChangeOmronStatus(mainPage.StatusFlasherStrings[1]);
                availability = await Bluetooth.GetAvailabilityAsync();
                await Task.Delay(500);
            }
            mainPage.ChangeOmronStatus(mainPage.StatusFlasherStrings[0]);


            // The null-conditional with == true makes a device without a name count as
            // non-matching instead of throwing; with several matches only the first one returned
            // is used.
            BluetoothDevice device = (await Bluetooth.GetPairedDevicesAsync()).Where(x => supportedPrefixes.Any(y => x.Name?.ToLower().StartsWith(y) == true)).FirstOrDefault();

            if (device != null)
            {
                mainPage.omronPairVisible = false;
                await ConnectBLE(device);
            }
            else
            {
                mainPage.omronPairVisible = true;
                mainPage.ChangeOmronStatus("Device not paired. Tap pair button above to pair.");
            }
        }
        /// <summary>
        /// async void, so callers cannot await it or catch its exceptions; any device can be
        /// picked, but it is accepted only if its name matches a supported prefix.
        /// </summary>
        public async void StartPair()
        {

            BluetoothDevice device = await Bluetooth.RequestDeviceAsync(new RequestDeviceOptions 
            {
                AcceptAllDevices = true
            });
            BluetoothDevice bleDevice = device;
            if (bleDevice != null)
            {
                if (supportedPrefixes.Any(y => bleDevice.Name.ToLower().StartsWith(y)))
                {
                    // Clears the guard so that ConnectBLE runs for this device even while another
                    // connect sequence has the flag set.
                    isConnecting = false;
                    mainPage.omronPairVisible = false;
                    await ConnectBLE(bleDevice);
                }
                else
                {
                    // A wrong pick is shown for three seconds, then StartOMRON restarts discovery
                    // of paired devices instead of reopening the picker.
                    mainPage.ChangeOmronStatus("Wrong device selected!");
                    await Task.Delay(3000);
                    StartOMRON();
                }
            }
        }
        /// <summary>
        /// Handles each notification from the characteristic subscribed in WriteThird; values of
        /// any length other than 19 bytes are ignored apart from the log lines.
        /// </summary>
        private async void Omron_CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            Console.WriteLine("Recieving Omron Reponse");
            if (e.Value.Length == 19)
            {
                MainPageOriginal.OMRONValues newRecord = new MainPageOriginal.OMRONValues();
                // Each of these is one byte, so systolic, diastolic, mean pressure and pulse range
                // from 0 to 255; a byte of 120 at index 1 gives a systolic of 120.
                int systolic = Int32.Parse(e.Value[1].ToString());
                int diastolic = Int32.Parse(e.Value[3].ToString());
                int meanArterialPressure = Int32.Parse(e.Value[5].ToString());
                int pulseRate = Int32.Parse(e.Value[14].ToString());
                // The year spans bytes 7 and 8 and is read in the platform's byte order; on a
                // little-endian platform, bytes 0x01 0x02 give 0x0201 = 513.
                Int16 year = BitConverter.ToInt16(e.Value, 7);
                int month = Int32.Parse(e.Value[9].ToString());
                int day = Int32.Parse(e.Value[10].ToString());
                int hour = Int32.Parse(e.Value[11].ToString());
                int minute = Int32.Parse(e.Value[12].ToString());
                int second = Int32.Parse(e.Value[13].ToString());
                // A month of 0 or a day that does not exist makes this constructor throw; such a
                // reading is dropped, as the handler is async void and must not throw.
                DateTime timestamp;
                try
                {
                    timestamp = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local);
                }
                catch (ArgumentOutOfRangeException)
                {
                    return;
                }
                newRecord.Systolic = systolic;
                newRecord.Diastolic = diastolic;
                newRecord.MeanArterialPressure = meanArterialPressure;
                newRecord.PulseRate = pulseRate;
                // The record stores the time as text in MainPageOriginal.DateTimeDisplayFormat,
                // not as a DateTime.
                newRecord.CaptureDateTime = timestamp.ToString(MainPageOriginal.DateTimeDisplayFormat);
                newRecord.SerialNumber = deviceSerialNumber;
                mainPage.AddCapturedOMRONValue(newRecord, false);
            }
            Console.WriteLine("Reponse Omron Parsed");
        }
        private async Task ConnectBLE(BluetoothDevice device)
        {
            // This flag stops a second connect from starting while one is running; it is reset
            // when the sequence ends, even by a throw, so a later reconnect can run.
            if (!isConnecting)
            {
                isConnecting = true;
                try
                {
                    if (device != null)
                    {
                        // Removing the handler before adding it keeps one subscription when the
                        // same device object is connected again.
                        device.GattServerDisconnected -= Omron_GattServerDisconnected;
                        device.GattServerDisconnected += Omron_GattServerDisconnected;
                        // Repeats ConnectAsync until the connection reports itself open, with no
                        // delay or attempt limit between calls.
                        while (!device.Gatt.IsConnected)
                        {
                            await device.Gatt.ConnectAsync();
                        }
                        // The identifier is read before notifications are enabled, so records from
                        // this connection carry it; a failure here is logged and the sequence
                        // continues.
                        await AssociateSerialNumber(device);
                        await WriteFirst(device);
                        await WriteSecond(device);
                        await WriteThird(device);
                    }
                }
                finally
                {
                    isConnecting = false;
                }
            }
        }
        /// <summary>
        /// Stores the characteristic's bytes as hyphen-separated hex pairs, so bytes 0x01 0xAB
        /// become "01-AB"; any exception is reported to VSAppCenter with no properties and
        /// swallowed.
        /// </summary>
        private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
        {
            try
            {
                GattService service = await bleDevice.Gatt.GetPrimaryServiceAsync(new Guid("0000180A-0000-1000-8000-00805F9B34FB"));
                GattCharacteristic characteristic = await service.GetCharacteristicAsync(new Guid("00002A23-0000-1000-8000-00805F9B34FB"));
                Byte[] ret = await characteristic.ReadValueAsync();
                deviceSerialNumber = BitConverter.ToString(ret);
                mainPage.ChangeOmronStatus("Connected: " + deviceSerialNumber);
            }
            catch (Exception ex)
            {
                RALNEVEX.VSAppCenter.TrackError(ex, new Dictionary<string, string>());
            }
        }
        private async Task WriteFirst(BluetoothDevice device)
        {
            byte[] recMoment = new byte[] { (byte)0x01, (byte)0x00 };
            GattService service = (await device.Gatt.GetPrimaryServicesAsync(new Guid("00001805-0000-1000-8000-00805f9b34fb"))).First();
            if (service != null)
            {
                GattCharacteristic characteristic = await service.GetCharacteristicAsync(new Guid("00002a2b-0000-1000-8000-00805f9b34fb"));
                // Builds a 10-byte time value from the local clock: year low byte then high byte,
                // followed by month, day, hour, minute and second, one byte each.
                DateTime now = DateTime.Now;
                byte[] time = new byte[10];
                var year = now.Year;
                time[0] = (byte)(year & 0xFF);
                time[1] = (byte)((year >> 8) & 0xFF);
                time[2] = (byte)(now.Month);
                time[3] = (byte)(now.Day);
                time[4] = (byte)(now.Hour);
                time[5] = (byte)(now.Minute);
                time[6] = (byte)(now.Second);
                // DayOfWeek counts Sunday as 0; this maps Monday to 1 and Sunday to 7, e.g. Sunday
                // gives (0 + 6) % 7 + 1 = 7.
                time[7] = (byte)(((int)now.DayOfWeek + 6) % 7 + 1);
                // Milliseconds are scaled to 256ths of a second, e.g. 500 ms gives 500 * 256 /
                // 1000 = 128, and 999 ms gives 255, so the value fits a byte.
                time[8] = (byte)(now.Millisecond * 256 / 1000);
                time[9] = (byte)(0x01);
                // The time is written with a response before notifications are turned on for the
                // same characteristic.
                await characteristic.WriteValueWithResponseAsync(time);
                await characteristic.StartNotificationsAsync();
            }
        }
        private async Task WriteSecond(BluetoothDevice device)
        {
            byte[] recMoment = new byte[] { (byte)0x01, (byte)0x00 };
            GattService service = (await device.Gatt.GetPrimaryServicesAsync(new Guid("0000180f-0000-1000-8000-00805f9b34fb"))).First();
            if (service != null)
            {
                GattCharacteristic characteristic = await service.GetCharacteristicAsync(new Guid("00002a19-0000-1000-8000-00805f9b34fb"));
                await characteristic.StartNotificationsAsync();
            }
        }
        /// <summary>
        /// The handler is attached before notifications start, so the first measurement sent after
        /// enabling is not missed; removing it first keeps one subscription across reconnects.
        /// </summary>
        private async Task WriteThird(BluetoothDevice device)
        {
            byte[] recMoment = new byte[] { (byte)0x02, (byte)0x00 };
            GattService service = (await device.Gatt.GetPrimaryServicesAsync(new Guid("00001810-0000-1000-8000-00805f9b34fb"))).First();
            if (service != null)
            {
                GattCharacteristic characteristic = await service.GetCharacteristicAsync(new Guid("00002a35-0000-1000-8000-00805f9b34fb"));
                characteristic.CharacteristicValueChanged -= Omron_CharacteristicValueChanged;
                characteristic.CharacteristicValueChanged += Omron_CharacteristicValueChanged;
                await characteristic.StartNotificationsAsync();
            }
        }
        private async void Omron_GattServerDisconnected(object sender, EventArgs e)
        {
            mainPage.ChangeOmronStatus("Disconnected");
            try
            {
                BluetoothDevice bleDevice = sender as BluetoothDevice;
                if (bleDevice != null)
                {
                    // This pairs with the remove-then-add in ConnectBLE, so a device object never
                    // holds more than one subscription.
                    bleDevice.GattServerDisconnected -= Omron_GattServerDisconnected;
                }
            }
            catch (Exception ex)
            {
                RALNEVEX.VSAppCenter.TrackError(ex, new Dictionary<string, string>());
            }
            // StartOMRON is not awaited, so this handler returns while discovery runs.
            StartOMRON();
        }
    }
}

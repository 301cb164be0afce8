/*
 * Runs a Bluetooth LE blood-pressure monitor through the InTheHand.Bluetooth GATT API. It waits
 * for Bluetooth, connects devices, and gives each connected device its own polling loop. Each time
 * a link becomes connected, that loop reads the device's serial string, writes the local clock to
 * the device and, outside pairing or serial assignment, subscribes to measurement notifications.
 * Each notification is decoded into a BP and sent to the DeviceView, which LoadStore also fills
 * from stored pending uploads. A shared bag of MonitorForUpdateInfo records tracks devices by id,
 * and one supervisor loop restarts monitor tasks that have finished.
 */
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using RALNEVEX.DataModels.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using InTheHand.Bluetooth;
using RALNEVEX;
using System.Collections.Concurrent;

namespace RALNEVEX.BLEDevices.IndieHealth51_1490
{

    public class Device : BLEDevice
    {
        private DeviceView deviceView;
        private Task monitorForUpdateTaskErrors;
        /// <summary>
        /// Holds the measurement characteristic from the most recent GetBP call. There is one field
        /// for all devices, so a later device replaces it, and GattServerDisconnected unsubscribes
        /// whichever one it holds.
        /// </summary>
        private GattCharacteristic notifyWriter;
        private string bleDeviceType = "IndieHealth51_1490";
        /// <summary>
        /// Set by StartPairing before connecting. While true, DoIt skips the measurement
        /// subscription and GattServerDisconnected reports PairSuccess instead of returning to
        /// Searching.
        /// </summary>
        public bool isPairing = false;

        public override string BLEDeviceType()
        {
            return bleDeviceType;
        }

        /// <summary>
        /// Per-device tracking record. ConnectBLE uses bleDeviceId as the key to decide whether a
        /// device is already monitored, and lastConnectionStatus lets MonitorForUpdate detect a
        /// link going from not connected to connected.
        /// </summary>
        public class MonitorForUpdateInfo
        {
            public Task monitorForUpdateTask { get; set; }
            public string bleDeviceId { get; private set; } = "";


            private BluetoothDevice _bleDevice;
            public BluetoothDevice bleDevice
            {
                get { return _bleDevice; }
                // Setting the device also sets bleDeviceId from Gatt.Device.Id, so the id always
                // matches the last device assigned, and a null value throws here.
                set
                {
                    _bleDevice = value;
                    bleDeviceId = _bleDevice.Gatt.Device.Id;
                }
            }
            public bool lastConnectionStatus { get; set; } = false;
        }

        /// <summary>
        /// ConcurrentBag because ConnectBLE, the monitor loops and the supervisor read and add
        /// records from different tasks; records are only added, never taken out.
        /// </summary>
        private ConcurrentBag<MonitorForUpdateInfo> monitorForUpdateInfo = new ConcurrentBag<MonitorForUpdateInfo>();

        public Device(DeviceView deviceView) : base(deviceView)
        {
            this.viewPage = viewPage;
            this.deviceView = deviceView;
        }

        public override List<string> SupportedPrefixes()
        {
            return new List<string>
            {
                "51-1490-bt"
            };
        }

        public async Task LoadStore()
        {
            // Replays every stored record awaiting upload into the view, passing true where the
            // live notification path passes false.
            foreach (DataModels.Models.IndieHealth51_1490 d in Dal.IndieHealth51_1490Store.GetAllPendingUploads())
            {
                deviceView.AddCapturedViewData(new DeviceView.ViewData
                {
                    CaptureDateTime = d.CaptureDateTime,
                    Diastolic = d.Diastolic,
                    Systolic = d.Systolic,
                    PulseRate = d.PulseRate,
                    UserId = d.UserId,
                    SerialNumber = d.SerialNumber
                }, true);
            }
        }

        public override async Task<bool> IsAnyPaired()
        {
            // True once AssociateSerialNumber has saved a paired-device record for this device
            // type, even if no device is connected now.
            return Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType);
        }

        public override async Task StartListening()
        {
            //Check if bluetooth enabled
            bool availability = false;
            // Polls availability every half second and keeps showing CheckingBluetooth until the
            // adapter reports available; it never gives up.
            while (!availability)
            {
                viewPage.ChangeStatus(StatusHandler.Strings.CheckingBluetooth, true);
                availability = await Bluetooth.GetAvailabilityAsync();
                await Task.Delay(500);
            }
            viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            Listener.TryAddDevice(this);
        }

        public void StopListening()
        {
        }

        private async Task MonitorForUpdate(BluetoothDevice y)
        {


            // If no record with a started task matches this device, the method returns at once and
            // its task counts as run to completion, which MonitorForUpdateTaskErrors then
            // restarts.
            MonitorForUpdateInfo mUI = monitorForUpdateInfo.Where(x => x.monitorForUpdateTask != null && x.bleDeviceId == y.Gatt.Device.Id).FirstOrDefault();
            if (mUI != null)
            {
                // Reset so a restarted loop treats an already connected link as new and runs DoIt
                // again.
                mUI.lastConnectionStatus = false;
                while (true)
                {
                    try
                    {
                        if (y.Gatt.IsConnected && !mUI.lastConnectionStatus)
                        {
                            // DoIt is awaited, so a setup that throws leaves the link counted as
                            // not connected and is tried again on the next 3-second poll.
                            await DoIt(y);
                        }
                        mUI.lastConnectionStatus = y.Gatt.IsConnected;
                    }
                    catch (Exception)
                    {
                    }
                    await Task.Delay(3000);
                }
            }
        }



        public override async Task ConnectBLE(BluetoothDevice bleDevice)
        {
            await ConnectBLE(new List<BluetoothDevice> { bleDevice });
        }
        public override async Task ConnectBLE(List<BluetoothDevice> bleDevices)
        {
            List<Task> connectBLETasks = new List<Task>();

            // Records whose device is absent from the new list; the result is not used further.
            List<MonitorForUpdateInfo> itemsToRemove = monitorForUpdateInfo.Where(x => !bleDevices.Any(y => y.Gatt.Device.Id == x.bleDeviceId)).ToList();


            foreach (BluetoothDevice bleDevice in bleDevices)
            {
                // A connection is attempted only for devices with no tracking record yet, so a
                // device already being monitored is never reconnected here.
                if (monitorForUpdateInfo.Where(y => y.bleDeviceId == bleDevice.Gatt.Device.Id).Count() == 0)
                {
                    connectBLETasks.Add(bleDevice.Gatt.ConnectAsync());
                }
            }
            if (connectBLETasks.Count > 0)
            {
                List<BluetoothDevice> bleDevicesToRemove = new List<BluetoothDevice>();

                // Waits only for the first attempt to finish, which may have failed, so every
                // device's IsConnected is checked afterwards instead of trusting that task.
                // Example: with devices A, B and C, if A and B are connected at this point they
                // get records and monitors and leave the list, and C goes to the retry.
                await Task.WhenAny(connectBLETasks);


                foreach (BluetoothDevice bleDevice in bleDevices)
                {
                    if (bleDevice.Gatt.IsConnected)
                    {
                        var bid = monitorForUpdateInfo.Where(y => y.monitorForUpdateTask != null && y.bleDeviceId == bleDevice.Gatt.Device.Id).FirstOrDefault();
                        if (bid == null)
                        {
                            bid = new MonitorForUpdateInfo() { bleDevice = bleDevice };


                            monitorForUpdateInfo.Add(bid);


                            // The monitor runs on the thread pool and is not awaited; it loops for
                            // as long as the app runs.
                            bid.monitorForUpdateTask = Task.Run(() => MonitorForUpdate(bleDevice));
                            bleDevicesToRemove.Add(bleDevice);
                        }
                    }
                }

                foreach (var bleDevice in bleDevicesToRemove)
                {
                    // Removes connected devices from the list that was passed in, so a caller's
                    // own list is changed; the single-device overload passes a new list.
                    bleDevices.Remove(bleDevice);
                }
                if (bleDevices.Count > 0)
                {
                    // The retry waits for the attempts still running and then 3 seconds, as the
                    // monitor loop does. It is not awaited, and it repeats for as long as some
                    // device is still not connected.
                    try { await Task.WhenAll(connectBLETasks); } catch (Exception) { }
                    await Task.Delay(3000);
                    ConnectBLE(bleDevices); //Redo if some failed
                }
            }
            // Called on every pass, including retries, but the supervisor starts only once per
            // instance.
            StartMonitorForUpdateTaskErrors();
        }

    
        async private void MonitorForUpdateTaskErrors()
        {
            while (true)
            {
                try
                {
                    // Only monitors that returned normally are restarted; a Faulted or Canceled
                    // monitor task is left as it is. The list is copied first so the bag is not
                    // enumerated while tasks are replaced.
                    foreach (var x in monitorForUpdateInfo.Where(x => x.monitorForUpdateTask != null && x.monitorForUpdateTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion).ToList())
                    {
                        x.monitorForUpdateTask = Task.Run(() => MonitorForUpdate(x.bleDevice));
                    }
                }
                catch (Exception)
                {
                }
                await Task.Delay(1000);
            }
        }

        private void StartMonitorForUpdateTaskErrors()
        {
            // Guards against a second supervisor loop for this Device instance.
            if (monitorForUpdateTaskErrors == null)
            {
                monitorForUpdateTaskErrors = Task.Run(() => MonitorForUpdateTaskErrors());
            }
        }

        private async Task DoIt(BluetoothDevice bleDevice)
        {
            if (bleDevice.Gatt.IsConnected)
            {
                try
                {
                    // Removing before adding keeps exactly one disconnect subscription when DoIt
                    // runs again for the same device after a reconnect.
                    bleDevice.GattServerDisconnected -= GattServerDisconnected;
                }
                catch (Exception) { }
                bleDevice.GattServerDisconnected += GattServerDisconnected;

                // The serial string is read first so deviceSerialNumber is set before any
                // measurement is decoded. The 700 ms pauses space out the GATT requests in this
                // order.
                await AssociateSerialNumber(bleDevice);
                await Task.Delay(700);
                await SetDateTime(bleDevice);
                await Task.Delay(700);

                // During serial assignment or pairing, the connection only reads the serial and
                // sets the clock; no measurements are requested.
                if (!isAssigning && !isPairing)
                {
                    await GetBP(bleDevice);
                }
            }
        }


        private async Task SetDateTime(BluetoothDevice device)
        {
            Guid service = new Guid("00001805-0000-1000-8000-00805f9b34fb");
            Guid TimeCharacteristic = new Guid("00002a2b-0000-1000-8000-00805f9b34fb");

            GattService gs = await device.Gatt.GetPrimaryServiceAsync(service);
            GattCharacteristic gc = await gs.GetCharacteristicAsync(TimeCharacteristic);
            // Sends local time from DateTime.Now, not UTC, and awaits the device's write response.
            await gc.WriteValueWithResponseAsync(EncodeDateTime(DateTime.Now));
        }

        private byte[] EncodeDateTime(DateTime dt)
        {
            // Ten-byte buffer: year in bytes 0 and 1, then month, day, hour, minute and second one
            // byte each. Bytes 7 to 9 stay zero.
            byte[] data = new byte[10];
            byte[] yr = new byte[4];
            // BitConverter uses machine byte order, little-endian on common platforms, so a year
            // of 0x07D0 gives D0 then 07 and only the low two bytes are kept.
            yr = BitConverter.GetBytes((int)dt.Year);
            data[0] = yr[0];
            data[1] = yr[1];
            data[2] = (byte)dt.Month;
            data[3] = (byte)dt.Day;
            data[4] = (byte)dt.Hour;
            data[5] = (byte)dt.Minute;
            data[6] = (byte)dt.Second;
            data[7] = (byte)0;
            return data;
        }

     
     




        private async Task GetBP(BluetoothDevice device)
        {
            Guid service = new Guid("00001810-0000-1000-8000-00805f9b34fb");
            Guid BloodPressureMeasurementCharacteristic = new Guid("00002a35-0000-1000-8000-00805f9b34fb");
            GattService gs = await device.Gatt.GetPrimaryServiceAsync(service);
            notifyWriter  = await gs.GetCharacteristicAsync(BloodPressureMeasurementCharacteristic);

            // Unsubscribing first means a repeat GetBP on the same characteristic object does not
            // deliver each notification twice.
            notifyWriter.CharacteristicValueChanged -= CharacteristicValueChanged;
            notifyWriter.CharacteristicValueChanged += CharacteristicValueChanged;
            await notifyWriter.StartNotificationsAsync();
        }
        private bool isAssigning { get; set; } = false;
        public override async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            // With this set, DoIt on the next connection stops after reading the serial and
            // setting the clock. StartListening is not awaited, so this returns before Bluetooth
            // is even checked.
            isAssigning = true;
            StartListening();
        }

        public string deviceSerialNumber { get; internal set; }
        private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
        {
            try
            {
                GattCharacteristic gc = await (await bleDevice.Gatt.GetPrimaryServiceAsync(new Guid("0000180A-0000-1000-8000-00805F9B34FB")))
                    .GetCharacteristicAsync(new Guid("00002A25-0000-1000-8000-00805F9B34FB"));
                byte[] bytes = await gc.ReadValueAsync();
                // The whole characteristic value is decoded as UTF-8 text and kept on this
                // instance. BP records copy it, so every device shares the last serial read.
                deviceSerialNumber = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                // A paired-device record is saved only once per device type; later devices of the
                // same type add nothing.
                if (!Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
                {
                    BLEPairedDevice bpd = new BLEPairedDevice { bleDeviceType = bleDeviceType };
                    Dal.BLEPairedDeviceStore.SaveChanges(bpd);
                    Dal.BLEPairedDeviceStore.GetAll();
                }
                viewPage.ChangeStatus(StatusHandler.Strings.Connected.Value + ": " + deviceSerialNumber, false);
            }
            catch (Exception e)
            {
                // Failures are reported to analytics and swallowed, so DoIt goes on to set the
                // clock even when the serial could not be read.
                VSAppCenter.TrackError(e, new Dictionary<string, string>());
            }
        }

        private static DateTime DecodeDateTime(byte[] data)
        {
            // Inverse of EncodeDateTime's layout over seven bytes: a two-byte little-endian year,
            // then one byte each for month to second. The DateTime constructor throws
            // ArgumentOutOfRangeException for out-of-range fields such as month 0.
            int year = BitConverter.ToInt32(new byte[] { data[0], data[1], 0, 0 }, 0);
            int month = data[2];
            int day = data[3];
            int hour = data[4];
            int minute = data[5];
            int second = data[6];
            return new DateTime(year, month, day, hour, minute, second);
        }
        public class BP
        {
            public DateTime CapturedDateTime { get; set; }
            public int Systolic { get; set; }
            public int Diastolic { get; set; }
            public int PulseRate { get; set; }
            public int UserId { get; set; }
            public string SerialNumber { get; set; }
        }

        private BP DecodeBP(byte[] data)
        {
            // Reads a notification as fixed offsets: bytes 1–2 systolic, 3–4 diastolic, 7–13
            // timestamp, 14–15 pulse, 16 user id. Bytes 0, 5 and 6 are skipped. Each pair is
            // padded to four bytes and read as a plain integer, so bytes 78 00 give 120. Byte 16
            // is the last one read, which is why the caller requires at least 17 bytes.
            byte[] d1 = new byte[] { data[1], data[2], 0, 0 };
            byte[] d2 = new byte[] { data[3], data[4], 0, 0 };
            byte[] d3 = new byte[] { data[7], data[8], data[9], data[10], data[11], data[12], data[13] };
            byte[] d4 = new byte[] { data[14], data[15], 0, 0 };
            byte[] d5 = new byte[] { data[16], 0, 0, 0 };
            int Systolic = BitConverter.ToInt32(d1, 0);
            int Diastolic = BitConverter.ToInt32(d2, 0);
            DateTime dt = DecodeDateTime(d3);
            int PulseRate = BitConverter.ToInt32(d4, 0);
            int UserId = BitConverter.ToInt32(d5, 0);
            return new BP { CapturedDateTime=dt, Systolic = Systolic, Diastolic = Diastolic, PulseRate = PulseRate, UserId = UserId, SerialNumber=deviceSerialNumber  };
        }



        private async void CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            Console.WriteLine("Recieving IndieHealth51_1490 Reponse");
            byte[] value = e.Value;
            // Shorter or missing values are dropped before decoding, so DecodeBP never indexes
            // past the end.
            if (value == null || value.Length < 17)
            {
                return;
            }
            BP bp;
            try
            {
                bp = DecodeBP(value);
            }
            catch (ArgumentOutOfRangeException)
            {
                return;
            }
            deviceView.AddCapturedViewData(new DeviceView.ViewData
            {
                Systolic = bp.Systolic,
                Diastolic = bp.Diastolic,
                UserId = bp.UserId,
                PulseRate = bp.PulseRate,
                CaptureDateTime = bp.CapturedDateTime.ToString(MainPageOriginal.DateTimeDisplayFormat),
                SerialNumber = bp.SerialNumber
            }, false);
            Console.WriteLine("Reponse IndieHealth51_1490 Parsed");
        }

        public async void GattServerDisconnected(object sender, EventArgs e)
        {
            viewPage.ChangeStatus(StatusHandler.Strings.Disconnected, false);
           
            BluetoothDevice bd = sender as BluetoothDevice;
            try
            {
                if (bd != null)
                {
                    // Drops the subscription DoIt added, so the handler does not fire again for
                    // this link until DoIt subscribes it anew.
                    bd.GattServerDisconnected -= GattServerDisconnected;
                }
            }
            catch (Exception) { }

            if (notifyWriter != null)
            {
                // Stops delivering measurements to this instance. Clearing the field means a
                // disconnect with no subscription skips this step.
                notifyWriter.CharacteristicValueChanged -= CharacteristicValueChanged;
            }
            notifyWriter = null;
            if (isPairing)
            {
                viewPage.ChangeStatus(StatusHandler.Strings.PairSuccess, false);
            }
            else
            {
                viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            }

            // Repeats Disconnect once a second until the link reports closed. The monitor loop
            // sees IsConnected go false, and it reruns DoIt only on a later reconnect.
            while (bd != null && bd.Gatt.IsConnected)
            {
                bd.Gatt.Disconnect();
                await Task.Delay(1000);
            }
        }

        public override async Task StartPairing()
        {
            //Check if bluetooth enabled
            bool availability = false;
            while (!availability)
            {
                viewPage.ChangeStatus(StatusHandler.Strings.CheckingBluetooth, true);
                availability = await Bluetooth.GetAvailabilityAsync();
                await Task.Delay(500);
            }
            viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);

            // Opens the platform device picker with no filter, so the user may choose any device;
            // a null result leaves the status at Searching.
            BluetoothDevice bleDevice = await Bluetooth.RequestDeviceAsync(new RequestDeviceOptions { AcceptAllDevices = true });

          
            if (bleDevice != null)
            {
                // Names are compared in lower case, so a name such as "51-1490-BT01" matches the
                // prefix "51-1490-bt". A device with no name would throw here.
                if (SupportedPrefixes().Any(y => bleDevice.Name.ToLower().StartsWith(y)))
                {
                    // Set before connecting so the first DoIt on this link already skips the
                    // measurement subscription.
                    isPairing = true;
                    await ConnectBLE(bleDevice);
                }
                else
                {
                    viewPage.ChangeStatus(StatusHandler.Strings.WrongDeviceSelected, false);
                }
            }
        }
    }
}

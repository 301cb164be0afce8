/*
 * Drives a TrueMetrixAir-type Bluetooth LE glucose meter. It waits for Bluetooth, registers itself
 * with Listener, connects when handed a device, and on each Connected event reads the Device
 * Information serial number. Unless pairing or assigning, it then subscribes to the Glucose
 * service and writes a request to the control characteristic. Every 13-byte notification is
 * decoded into a reading with date, glucose and serial and added to the DeviceView. Connected work
 * passes through static semaphores shared by all instances, so only one runs at a time and
 * overlapping requests are dropped. A Disconnected event cancels that wait, removes the
 * subscriptions and, when pairing, records the pairing.
 */
using RALNEVEX.DataModels.Models;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using InTheHand.Bluetooth;
using InTheHand;


namespace RALNEVEX.BLEDevices.TrueMetrixAir
{
    public class Device : BLEDevice
    {
        private DeviceView deviceView;
        /// <summary>
        /// The three characteristic fields hold the live subscriptions for the current connection;
        /// null means not yet subscribed, which is how GetGlucose avoids subscribing twice and how
        /// a reconnect knows to subscribe again.
        /// </summary>
        private GattCharacteristic valueChangedHandler2a52;
        private GattCharacteristic valueChangedHandler2a18;
        private GattCharacteristic valueChangedHandler2a34;
        /// <summary>
        /// When true, a connection only reads the serial number and skips the glucose request, and
        /// a disconnect is treated as the end of a pairing attempt.
        /// </summary>
        public bool isPairing;
        private string bleDeviceType = "TrueMetrixAir";

        public override string BLEDeviceType()
        {
            return bleDeviceType;
        }

        public Device(DeviceView deviceView) : base(deviceView)
        {
            this.viewPage = viewPage;
            this.deviceView = deviceView;
        }

        public override List<string> SupportedPrefixes()
        {
            return new List<string>() { "trueair", "nipro" };
        }

        #region device specifics
        /// <summary>
        /// Replays stored readings not yet uploaded into the view; the true flag marks them as
        /// coming from the store rather than from the meter.
        /// </summary>
        public async Task LoadStore()
        {
            List<DataModels.Models.TrueMetrixAir> PendingUploads = Dal.TrueMetrixAirStore.GetAllPendingUploads();
            foreach (DataModels.Models.TrueMetrixAir data in PendingUploads)
            {
                deviceView.AddCapturedViewData(new DeviceView.ViewData()
                {
                    CaptureDateTime = data.CaptureDateTime,
                    Glucose = data.Glucose,
                    SerialNumber = data.SerialNumber,
                    RawData = data.RawData,
                }, true);
            }
        }

        /// <summary>
        /// Answers from the app's own paired-device records by type, not from the operating
        /// system's paired list.
        /// </summary>
        public override async Task<bool> IsAnyPaired()
        {
            return Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType);
        }

        /// <summary>
        /// Polls every 500 ms and shows the checking status each round; if Bluetooth never becomes
        /// available this never returns.
        /// </summary>
        public override async Task StartListening()
        {
            //availability check stuff
            bool available = false;
            while (available == false)
            {
                viewPage.ChangeStatus(StatusHandler.Strings.CheckingBluetooth, true);
                available = await Bluetooth.GetAvailabilityAsync();
                await Task.Delay(500);
            }

            viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            // Only after Bluetooth is available is this instance handed to the listener to be
            // matched and connected.
            Listener.TryAddDevice(this);
        }

        public void StopListening()
        {
            //app won't use this function for now
        }
        #endregion

        #region locks
        /// <summary>
        /// Set true when a new Connected run starts and false when its cancellation fires; SafeWait
        /// returns it.
        /// </summary>
        private static bool continueAfterSafeWait = true;
        /// <summary>
        /// Starts at zero, so SafeWait blocks until something releases this semaphore.
        /// </summary>
        private static SemaphoreSlim semaphoreSafeWait = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Held for the whole of one Connected run; a count of zero means a run is in progress.
        /// </summary>
        private static SemaphoreSlim semaphoreMain = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Entry gate that makes the check of semaphoreMain and the taking of it one step, so two
        /// callers can't both see it free.
        /// </summary>
        private static SemaphoreSlim semaphoreRejectTasksUntilComplete = new SemaphoreSlim(1, 1);


        /// <summary>
        /// Waits for semaphoreSafeWait, then tells the caller whether the current run was cancelled
        /// in the meantime.
        /// </summary>
        private async Task<bool> SafeWait()
        {
            await semaphoreSafeWait.WaitAsync();
            return continueAfterSafeWait;
        }

        /// <summary>
        /// Holds the source of the run in progress so the Disconnected handler can cancel it.
        /// </summary>
        CancellationTokenSource semaphoreCancellationTokenSource;

        /// <summary>
        /// Runs aTask only if no other run holds semaphoreMain; otherwise the request is dropped at
        /// once rather than queued. The run ends when aTask finishes or the connection drops,
        /// whichever comes first, and semaphoreMain is released in either case.
        /// </summary>
        private async Task SemaphoreRejectTasksUntilMainCompleteHandler(Func<Task> aTask)
        {
            //forcefully get through this gate
            await semaphoreRejectTasksUntilComplete.WaitAsync();

            //if under the above, reject any tasks until the below is completed
            if (semaphoreMain.CurrentCount != 0)
            {
                try
                {
                    //wait until tasks below are complete
                    await semaphoreMain.WaitAsync();

                    //open the gate again for another task to come in from above
                    semaphoreRejectTasksUntilComplete.Release();

                    //set allow to continue
                    continueAfterSafeWait = true;

                    // The source is disposed when this block exits, but the field still points at
                    // it, which is why the Disconnected handler guards its Cancel call.
                    using (var cts = new CancellationTokenSource())
                    {
                        semaphoreCancellationTokenSource = cts;
                        var tcs = new TaskCompletionSource<object>();
                        // Cancelling completes tcs, so WhenAny returns even if aTask is stuck on a
                        // dead connection, and it clears continueAfterSafeWait.
                        var registration = semaphoreCancellationTokenSource.Token.Register(() =>
                        {
                            tcs.TrySetCanceled();
                            continueAfterSafeWait = false;
                        });

                        //tasks below
                        await Task.WhenAny(aTask(), tcs.Task);
                    }
                }
                finally
                {
                    //release so that another conflicting task can be done
                    semaphoreMain.Release();
                }
            }
            else
            {
                //open the gate again for another task to come in from above
                semaphoreRejectTasksUntilComplete.Release();
                // The gate is reopened before returning, so the next Connected event can try
                // again.
                return;
            }
        }
        #endregion

        #region private methods
        public override async Task ConnectBLE(BluetoothDevice bleDevice)
        {
            // The handler is attached only when not yet connected, and removed first, so a fresh
            // connect to the same meter keeps one subscription.
            if (!bleDevice.Gatt.IsConnected)
            {
                bleDevice.ConnectionChanged -= BleDevice_ConnectionChanged;
                bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;
                await bleDevice.Gatt.ConnectAsync();
            }
        }

        /// <summary>
        /// Reacts only to the Connected and Disconnected states; the other two are ignored.
        /// </summary>
        private void BleDevice_ConnectionChanged(object sender, System.EventArgs e)
        {
            BluetoothDevice bleDevice = null;

            BluetoothDevice.ConnectionChangedEventArgs stateChangedEventArgs = e as BluetoothDevice.ConnectionChangedEventArgs;
            switch (stateChangedEventArgs.NewState)
            {
                case "Connected":
                    {
                        bleDevice = sender as BluetoothDevice;
                        // Not awaited: the event handler returns at once while the serialized run
                        // continues in the background.
                        SemaphoreRejectTasksUntilMainCompleteHandler(() =>
                        {
                            return DoIt(bleDevice);
                        });
                        break;
                    }
                case "Connecting":
                    {
                        break;
                    }
                case "Disconnecting":
                    {
                        break;
                    }
                case "Disconnected":
                    {
                        try
                        {
                            // Cancel can throw on an already disposed source; any exception is
                            // swallowed so the cleanup below still happens.
                            semaphoreCancellationTokenSource?.Cancel();
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            // The next connection looks the characteristics up and subscribes to
                            // them anew.
                            foreach (GattCharacteristic c in new[] { valueChangedHandler2a52, valueChangedHandler2a18, valueChangedHandler2a34 }.Where(c => c != null))
                            {
                                // Unhooking before nulling the fields keeps a later subscription
                                // from delivering each value twice.
                                c.CharacteristicValueChanged -= CharacteristicValueChanged;
                            }
                            valueChangedHandler2a52 = valueChangedHandler2a18 = valueChangedHandler2a34 = null;
                            PerformAdditionalDisconnectTasks(stateChangedEventArgs.BLEDeviceId);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// The connection is checked again because the run may start after the link has already
        /// dropped.
        /// </summary>
        private async Task DoIt(BluetoothDevice bleDevice)
        {
            if (bleDevice.Gatt.IsConnected)
            {
                await AssociateSerialNumber(bleDevice);
                // During pairing or serial assignment only the serial is needed, so no glucose
                // records are requested.
                if (!isAssigning && !isPairing)
                {
                    await GetGlucose(bleDevice);
                }
            }
        }

        /// <summary>
        /// Reads the Serial Number String characteristic of the standard Device Information
        /// service.
        /// </summary>
        private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
        {
            try
            {
                var aserv = await bleDevice.Gatt.GetPrimaryServiceAsync((BluetoothUuid)new Guid("0000180A-0000-1000-8000-00805F9B34FB"));
                var serialnumber = await aserv.GetCharacteristicAsync((BluetoothUuid)new Guid("00002A25-0000-1000-8000-00805F9B34FB"));
                byte[] serial = await serialnumber.ReadValueAsync();

                // The serial is kept on the instance and stamped onto every reading decoded
                // afterwards.
                deviceSerialNumber = Encoding.UTF8.GetString(serial, 0, serial.Length);
                viewPage.ChangeStatus(StatusHandler.Strings.Connected.Value + ": " + deviceSerialNumber, false);
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so DoIt still goes on to GetGlucose and the
                // previous serial value stays in place.
                RALNEVEX.VSAppCenter.TrackError(e, new Dictionary<string, string>());
            }
        }

        private async Task GetGlucose(BluetoothDevice device)
        {
            // Looks up the standard Glucose service; all three characteristics below come from it.
            var aserv = await device.Gatt.GetPrimaryServiceAsync((BluetoothUuid)new Guid("00001808-0000-1000-8000-00805f9b34fb"));

            //00002a52-0000-1000-8000-00805f9b34fb (control_char)
            if (valueChangedHandler2a52 == null)
            {
                // Each characteristic is subscribed only if its field is null, so a repeated run
                // on the same connection adds no second handler.
                valueChangedHandler2a52 = await aserv.GetCharacteristicAsync((BluetoothUuid)new Guid("00002a52-0000-1000-8000-00805f9b34fb"));
                valueChangedHandler2a52.CharacteristicValueChanged += CharacteristicValueChanged;
                await valueChangedHandler2a52.StartNotificationsAsync();
            }
            if (valueChangedHandler2a18 == null)
            {
                valueChangedHandler2a18 = await aserv.GetCharacteristicAsync((BluetoothUuid)new Guid("00002a18-0000-1000-8000-00805f9b34fb"));
                valueChangedHandler2a18.CharacteristicValueChanged += CharacteristicValueChanged;
                await valueChangedHandler2a18.StartNotificationsAsync();
            }
            if (valueChangedHandler2a34 == null)
            {
                valueChangedHandler2a34 = await aserv.GetCharacteristicAsync((BluetoothUuid)new Guid("00002a34-0000-1000-8000-00805f9b34fb"));
                valueChangedHandler2a34.CharacteristicValueChanged += CharacteristicValueChanged;
                await valueChangedHandler2a34.StartNotificationsAsync();
            }

            //ask meter for data
            var control_char = await aserv.GetCharacteristicAsync((BluetoothUuid)new Guid("00002a52-0000-1000-8000-00805f9b34fb"));
            // The subscriptions are in place before this write, so any values the meter notifies
            // on them reach CharacteristicValueChanged.
            await control_char.WriteValueWithResponseAsync(new byte[] { 0x01, 0x03, 0x01, 0x01, 0x00 });
        }
        #endregion

        #region special egde conditions
        private bool isAssigning { get; set; }
        /// <summary>
        /// The bleDevice argument is not used; the flag makes the next connection stop after
        /// reading the serial.
        /// </summary>
        public override async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            isAssigning = true;
            StartListening();
        }

        public string deviceSerialNumber { get; internal set; }

        /// <summary>
        /// The year is a two-byte little-endian value at bytes 3 and 4, read on a little-endian
        /// platform: bytes 0x10 and 0x02 give 0x0210, which is 528.
        /// </summary>
        private DateTime DecodeDateTime(byte[] data)
        {
            int year =
                BitConverter.ToInt32(new byte[4]
                {
                    data[3],
                    data[4],
                    0,
                    0
                });
            int month = data[5];               // 1–12
            int day = data[6];               // 1–31
            int hour = data[7];               // 0–23
            int minute = data[8];               // 0–59
            // Seconds are not taken from the data, so every reading has zero seconds.
            int second = 0;


            // Out-of-range fields make this constructor throw ArgumentOutOfRangeException.
            DateTime dt = new DateTime(year, month, day, hour, minute, second);
            return dt;
        }

        /// <summary>
        /// Only 13-byte payloads are decoded; any other length yields an empty ViewData.
        /// </summary>
        public DeviceView.ViewData DecodeData(byte[] data)
        {
            DeviceView.ViewData toReturn = new DeviceView.ViewData();
            if (data.Length == 13)
            {
                toReturn.RawData = data;
                toReturn.CaptureDateTime = DecodeDateTime(data)
                        .ToString(MainPageOriginal.DateTimeDisplayFormat);
                // Byte 10 is the low byte and byte 11 less 0xB0 is the high byte: bytes 120 and
                // 0xB0 give 120, while 120 and 0xB1 give 376.
                toReturn.Glucose = data[10] + (data[11] - 176 /* 0xB0 */) * 256;
                toReturn.SerialNumber = deviceSerialNumber;
            }

            return toReturn;
        }

        /// <summary>
        /// Values from all three subscribed characteristics arrive here, and the 13-byte length is
        /// the only filter applied.
        /// </summary>
        private async void CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            System.Console.WriteLine("Recieving TrueMetrixAir Reponse");
            if (e.Value.Length == 13)
            {
                DeviceView.ViewData data = DecodeData(e.Value);
                if (e != null)
                {
                    deviceView.AddCapturedViewData(data, false);
                }
            }
            System.Console.WriteLine("Reponse TrueMetrixAir Parsed");
        }

        /// <summary>
        /// Called from the Disconnected case and not awaited there.
        /// </summary>
        private async Task PerformAdditionalDisconnectTasks(string bleDeviceId)
        {
            viewPage.ChangeStatus(StatusHandler.Strings.Disconnected, false);

            if (isPairing)
            {
                bool isSuccess = false;
                // Pairing counts as successful only if the operating system now lists a paired
                // device with the disconnected device's id.
                var paired = await Bluetooth.GetPairedDevicesAsync();
                if (paired != null && paired.Count > 0 && paired.Any(x => x.Id == bleDeviceId))
                {
                    isSuccess = true;
                }

                if (isSuccess)
                {
                    // At most one paired record is stored per device type, however many pairings
                    // succeed.
                    if (!Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
                    {
                        var bleDevice = new BLEPairedDevice() { bleDeviceType = bleDeviceType };
                        Dal.BLEPairedDeviceStore.SaveChanges(bleDevice);
                    }
                    viewPage.ChangeStatus(StatusHandler.Strings.PairSuccess, false);
                    return;
                }
                else
                {
                    viewPage.ChangeStatus(StatusHandler.Strings.SomethingWrong, false);
                    return;
                }
            }
            else
            {
                // Outside pairing, the status goes back to searching.
                viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
                return;
            }
        }

        /// <summary>
        /// Sets the flag before starting to listen, so the next connection is handled as a pairing.
        /// </summary>
        public override async Task StartPairing()
        {
            isPairing = true;
            StartListening();
        }
        #endregion
    }
}

/*
 * Drives one kind of Bluetooth LE glucose meter: it waits for Bluetooth to be available, registers
 * itself with Listener, and then reacts to GATT connection changes. On each connect it reads the
 * meter's serial number. It then either subscribes to two characteristics and writes a record
 * request, or, while pairing, writes a pair request. Incoming 17-byte notifications are decoded
 * into a timestamp and an integer glucose value by the nested measurement class and added to the
 * DeviceView. Static semaphores, shared by every instance, let one connect handler run at a time
 * and drop overlapping ones; a disconnect cancels the running one, clears subscriptions and
 * settles the pairing status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;


namespace RALNEVEX.BLEDevices.ReliOnPremierBLU
{
    public class Device : BLEDevice
    {
        /// <summary>
        /// Key under which pairings are saved to and looked up in BLEPairedDeviceStore;
        /// BLEDeviceType returns it as well.
        /// </summary>
        private string bleDeviceType = "ReliOnPremierBLU";
        private DeviceView deviceView;
        public override string BLEDeviceType()
        {
            return bleDeviceType;
        }

        public CancellationTokenSource cancelTokenSource2 = new CancellationTokenSource();

        /// <summary>
        /// Keeps the view so that both stored and freshly received readings can be added to it.
        /// </summary>
        public Device(DeviceView deviceView) : base(deviceView)
        {
            viewPage = viewPage;
            this.deviceView = deviceView;
        }

        public override List<string> SupportedPrefixes()
        {
            var metadata = new List<string> { "relion" };
            return metadata;
        }

        /// <summary>
        /// Replays every pending upload from the local store into the view; the second argument is
        /// true here, while live notifications pass false.
        /// </summary>
        public async Task LoadStore()
        {
            var results = Dal.ReliOnPremierBLUStore.GetAllPendingUploads();

            foreach (var result in results)
            {
                this.deviceView.AddCapturedViewData(new DeviceView.ViewData()
                {
                    CaptureDateTime = result.CaptureDateTime,
                    Glucose = result.Glucose,
                    SerialNumber = result.SerialNumber,
                    RawData = result.RawData
                }, true);
            }
        }
        /// <summary>
        /// Answers from the app's own paired-device store, not from the operating system's paired
        /// list that a pairing attempt is checked against.
        /// </summary>
        public override async Task<bool> IsAnyPaired()
        {
            return Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType);
        }

        public override async Task StartListening()
        {
            //show for a few second to indicate that is check bt
            var availability = false;
            // Polls every 500 ms and re-shows the checking status each time with no limit, so the
            // method returns only once Bluetooth reports available.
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
        public override async Task ConnectBLE(BluetoothDevice bleDevice)
        {
            if (!bleDevice.Gatt.IsConnected)
            {
                // Removing before adding leaves exactly one subscription when ConnectBLE runs
                // again for the same device; nothing happens if the GATT link is already up.
                bleDevice.ConnectionChanged -= BleDevice_ConnectionChanged;
                bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;
                await bleDevice.Gatt.ConnectAsync();
            }

        }
        private bool isAssigning
        {
            get;
            set;
        }

        /// <summary>
        /// Runs on every connection state change; only the Connected and Disconnected states do any
        /// work.
        /// </summary>
        private void BleDevice_ConnectionChanged(object sender, EventArgs e)
        {
            BluetoothDevice bleDevice = null;
            var args = e as BluetoothDevice.ConnectionChangedEventArgs;

            switch (args.NewState)
            {
                case "Connected":
                    //when connected, check for serial
                    bleDevice = sender as BluetoothDevice;
                    // Not awaited, so the handler returns at once; a connect that arrives while an
                    // earlier one is still being handled is dropped by the semaphore gate.
                    SemaphoreRejectTasksUntilMainCompleteHandler(() => DoIt(bleDevice));
                    break;
                case "Connecting":
                    break;
                case "Disconnected":
                    try
                    {
                        // Ends the wait in the running connect handler; the catch swallows any
                        // failure, such as the source already having been disposed after its run
                        // ended.
                        semaphoreCancellationTokenSource?.Cancel();
                    }
                    catch (Exception exe) { }
                    finally
                    {
                        // The next connection looks the characteristics up and subscribes to them
                        // anew.
                        foreach (GattCharacteristic c in new[] { valueChangedHandler2A52, valueChangedHandler2A18 }.Where(c => c != null))
                        {
                            c.CharacteristicValueChanged -= CharacteristicValueChanged;
                        }
                        valueChangedHandler2A52 = valueChangedHandler2A18 = null;
                        // Not awaited, so status updates and the pairing check finish after this
                        // event handler has returned.
                        PerformAdditionalDisconnectTasks(args.BLEDeviceId);
                    }
                    break;
                case "Disconnecting":
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// While pairing, success means the operating system's paired list contains the
        /// disconnecting device's id. The app-side record is then saved at most once per device
        /// type, so repeated pairings add no duplicates. Outside pairing it only returns to the
        /// searching status.
        /// </summary>
        private async Task PerformAdditionalDisconnectTasks(string bleDeviceId)
        {
            viewPage.ChangeStatus(StatusHandler.Strings.Disconnected, false);
            if (isPairing)
            {
                bool isSuccess = false;

                IReadOnlyCollection<BluetoothDevice> tasks = await Bluetooth.GetPairedDevicesAsync();
                if (tasks != null && tasks.Count > 0)
                {
                    if (tasks.Any(x => x.Id == bleDeviceId))
                    {
                        isSuccess = true;
                    }
                }

                if (isSuccess)
                {
                    if (!Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
                    {
                        var pairedDevice = new BLEPairedDevice();
                        pairedDevice.bleDeviceType = bleDeviceType;
                        Dal.BLEPairedDeviceStore.SaveChanges(pairedDevice);
                    }
                    viewPage.ChangeStatus(StatusHandler.Strings.PairSuccess, false);
                }
                else
                {
                    viewPage.ChangeStatus(StatusHandler.Strings.SomethingWrong, false);
                }
            }
            else
            {
                viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            }
        }

        /// <summary>
        /// Set by AssociateSerialNumber on each successful connect and copied into every decoded
        /// reading.
        /// </summary>
        public string deviceSerialNumber { get; internal set; }
        /// <summary>
        /// Set by StartPairing; it switches both what a connection does and how the following
        /// disconnect is judged.
        /// </summary>
        public bool isPairing = false;


        private static bool continueAfterSafeWait = true;
        private static SemaphoreSlim semaphoreSafeWait = new SemaphoreSlim(0, 1);
        /// <summary>
        /// semaphoreSafeWait starts at zero, so this blocks until something releases it. It then
        /// reports whether the current run was cancelled meanwhile, because each run resets
        /// continueAfterSafeWait to true and cancellation sets it false.
        /// </summary>
        private async Task<bool> SafeWait()
        {
            await semaphoreSafeWait.WaitAsync();
            return continueAfterSafeWait;
        }

        /// <summary>
        /// Static, so these gates are shared by every Device instance: semaphoreMain is held for a
        /// whole handler run, and the other only around the check-and-take step.
        /// </summary>
        private static SemaphoreSlim semaphoreMain = new SemaphoreSlim(1, 1);
        private static SemaphoreSlim semaphoreRejectTasksUntilComplete = new SemaphoreSlim(1, 1);
        private async Task SemaphoreRejectTasksUntilMainCompleteHandler(Func<Task> aTask)
        {
            // The gate makes the CurrentCount check and the take of semaphoreMain a single step,
            // so two callers cannot both see it free; if a run is already in progress, the new
            // task is discarded rather than queued.
            await semaphoreRejectTasksUntilComplete.WaitAsync();
            if (semaphoreMain.CurrentCount == 0)
            {
                semaphoreRejectTasksUntilComplete.Release();
                return;
            }

            try
            {
                await semaphoreMain.WaitAsync();
                semaphoreRejectTasksUntilComplete.Release();

                continueAfterSafeWait = true;

                // Stored in a field so that a disconnect can cancel it; it is disposed when this
                // run ends.
                using (semaphoreCancellationTokenSource = new CancellationTokenSource())
                {
                    var completionSource = new TaskCompletionSource<object>();
                    semaphoreCancellationTokenSource.Token.Register(() =>
                    {
                        completionSource.TrySetCanceled();
                        continueAfterSafeWait = false;
                    });
                    // Returns when aTask finishes or when cancellation completes the companion
                    // task, and WhenAny rethrows neither outcome. Cancellation ends only the wait,
                    // so aTask may still be running after semaphoreMain is released.
                    await Task.WhenAny(aTask(), completionSource.Task);
                }
            }
            finally
            {
                semaphoreMain.Release();
            }
        }

        /// <summary>
        /// Holds the source of the run currently inside
        /// SemaphoreRejectTasksUntilMainCompleteHandler so that the Disconnected branch can cancel
        /// it.
        /// </summary>
        private CancellationTokenSource semaphoreCancellationTokenSource;

        /// <summary>
        /// Reads the serial first in every case. With neither flag set it requests glucose records;
        /// with isPairing set it sends the pair request; with only isAssigning set it stops after
        /// the serial.
        /// </summary>
        private async Task DoIt(BluetoothDevice bleDevice)
        {
            if (bleDevice.Gatt.IsConnected)
            {
                await AssociateSerialNumber(bleDevice);
                if (!isAssigning && !isPairing)
                {
                    await GetGlucose(bleDevice);
                }
                else if (isPairing)
                {
                    await ForcePairRequest(bleDevice);
                }
            }
        }
        /// <summary>
        /// A failed lookup or read is reported to VSAppCenter and swallowed, so deviceSerialNumber
        /// keeps its previous value and DoIt carries on.
        /// </summary>
        private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
        {
            //serial number
            try
            {
                var deviceService = await bleDevice.Gatt.GetPrimaryServiceAsync(new Guid("0000180A-0000-1000-8000-00805F9B34FB"));
                var serialNoChar = await deviceService.GetCharacteristicAsync(new Guid("00002A25-0000-1000-8000-00805F9B34FB"));
                var value = await serialNoChar.ReadValueAsync();
                // The bytes are decoded as UTF-8 text and shown alongside the connected status.
                this.deviceSerialNumber = System.Text.Encoding.UTF8.GetString(value, 0, value.Length);
                viewPage.ChangeStatus(StatusHandler.Strings.Connected.Value + ": " + this.deviceSerialNumber, false);
            }
            catch (Exception exe)
            {
                VSAppCenter.TrackError(exe, new Dictionary<string, string>());
            }
        }


        /// <summary>
        /// An exception from the lookup or the write leaves this task faulted, and the WhenAny in
        /// the connect handler returns without rethrowing it.
        /// </summary>
        private async Task ForcePairRequest(BluetoothDevice device)
        {
            var service = await device.Gatt.GetPrimaryServiceAsync(new Guid("00001808-0000-1000-8000-00805f9b34fb"));
            var characteristics2a52 = await service.GetCharacteristicAsync(new Guid("00002a52-0000-1000-8000-00805f9b34fb"));
            var value3 = new byte[5] { 0x04, 0x03, 0x01, 0x00, 0x00 };
            await characteristics2a52.WriteValueWithResponseAsync(value3);
        }
        /// <summary>
        /// Cached per connection by GetGlucose and cleared on disconnect; valueChangedHandler2A52
        /// is also where the record request is written.
        /// </summary>
        private GattCharacteristic valueChangedHandler2A18;
        private GattCharacteristic valueChangedHandler2A52;

        private async Task GetGlucose(BluetoothDevice device)
        {
            var aserv = await device.Gatt.GetPrimaryServiceAsync(new Guid("00001808-0000-1000-8000-00805f9b34fb"));
            // Both characteristics are subscribed once per connection (a disconnect clears them),
            // before the request is written, so early notifications are not lost. Subscribing
            // again would deliver each record twice.
            if (this.valueChangedHandler2A52 == null)
            {
                this.valueChangedHandler2A52 = await aserv.GetCharacteristicAsync(new Guid("00002a52-0000-1000-8000-00805f9b34fb"));
                this.valueChangedHandler2A52.CharacteristicValueChanged += CharacteristicValueChanged;
                await valueChangedHandler2A52.StartNotificationsAsync();
            }

            if (this.valueChangedHandler2A18 == null)
            {
                this.valueChangedHandler2A18 = await aserv.GetCharacteristicAsync(new Guid("00002a18-0000-1000-8000-00805f9b34fb"));
                this.valueChangedHandler2A18.CharacteristicValueChanged += CharacteristicValueChanged;
                await valueChangedHandler2A18.StartNotificationsAsync();
            }
            // Written with response only after both subscriptions exist; the replies arrive
            // through CharacteristicValueChanged.
            var value = new byte[5] { 0x01, 0x03, 0x01, 0x00, 0x00 };
            await this.valueChangedHandler2A52.WriteValueWithResponseAsync(value);

        }

        public override async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            // The flag makes later connections stop after reading the serial; StartListening is
            // started without awaiting it.
            isAssigning = true;
            StartListening();
        }

        /// <summary>
        /// Fixed layout: the year is two bytes, low byte first on a little-endian platform, at
        /// offsets 3 and 4, so 0x34, 0x12 gives 4660. Month, day, hour, minute and second follow at
        /// offsets 5 to 9. Values out of range make the DateTime constructor throw.
        /// </summary>
        private DateTime DecodeDateTime(byte[] data)
        {
            var year = BitConverter.ToInt32(new byte[] { data[3], data[4], 0x00, 0x00 });
            var month = (int)data[5];
            var day = (int)data[6];
            var hour = (int)data[7];
            var minute = (int)data[8];
            var second = (int)data[9];

            return new DateTime(year, month, day, hour, minute, second);
        }

        /// <summary>
        /// Only 17-byte payloads are decoded; any other length returns a ViewData with default
        /// fields. The serial attached is whatever AssociateSerialNumber last stored, or null if no
        /// read has succeeded yet.
        /// </summary>
        public DeviceView.ViewData DecodeData(byte[] data)
        {
            var result = new DeviceView.ViewData();
            if (data.Length == 17)
            {
                result.RawData = data;
                result.CaptureDateTime = DecodeDateTime(data).ToString(MainPageOriginal.DateTimeDisplayFormat);

                result.Glucose = new RelionPremierBlueGlucoseMeasurement(data).GlucoseValue;
                result.SerialNumber = this.deviceSerialNumber;
            }
            return result;
        }

        /// <summary>
        /// Shared by both subscribed characteristics; notifications of any length other than 17,
        /// from either one, are only logged.
        /// </summary>
        private async void CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            Console.WriteLine("Recieving ReliOnPremierBLU Reponse");

            if (e.Value.Length == 17)
            {
                var result = DecodeData(e.Value);

                if (e != null)
                {
                    this.deviceView.AddCapturedViewData(result, false);
                }
            }

            Console.WriteLine("Reponse ReliOnPremierBLU Parsed");
        }

        public override async Task StartPairing()
        {
            // Makes the next connection send the pair request and the next disconnect check the
            // operating system's paired list; StartListening is not awaited.
            isPairing = true;
            StartListening();
        }

        /// <summary>
        /// Extracts the glucose value from a raw record: bit flags in byte 0 decide where the value
        /// sits, and GlucoseValue stays 0 when bit 1 is clear.
        /// </summary>
        public class RelionPremierBlueGlucoseMeasurement
        {
            /// <summary>
            /// Each member's value is its bit position in the flags byte, which EnumSetFromBitmask
            /// relies on.
            /// </summary>
            public enum GlucoseMeasurementFlag : int
            {
                TimeOffsetPresent = 0,
                ConcentrationTypeAndSampleLocationPresent = 1,
                ConcentrationUnits = 2,
                SensorStatusAnnunciationPresent = 3,
                ContextInformationFollows = 4
            }

            public int GlucoseValue { get; set; }

            public RelionPremierBlueGlucoseMeasurement(Byte[] bArr2)
            {
                // The value starts at offset 10, or at 12 when bit 0 is set. For flags 0x03 it is
                // read from offsets 12 and 13; for flags 0x02 it is read from 10 and 11.
                int index = 10;
                List<GlucoseMeasurementFlag> enumSet2 = EnumSetFromBitmask(bArr2[0]);

                if (enumSet2.Contains(GlucoseMeasurementFlag.TimeOffsetPresent))
                {
                    index = 12;
                }

                if (enumSet2.Contains(GlucoseMeasurementFlag.ConcentrationTypeAndSampleLocationPresent))
                {
                    var num = DoubleFromSFloat(bArr2, index);
                    // The 999 marker passes through unscaled; any other result is multiplied by
                    // 100000, and the cast truncates toward zero.
                    GlucoseValue = (int)(num == 999 ? num : num * 100000);

                    Console.WriteLine(this.GlucoseValue);
                    index += 3;
                }
            }

            /// <summary>
            /// Tests bit n of the mask for each enum value n: 0x05 gives TimeOffsetPresent and
            /// ConcentrationUnits, and bits above 4 are ignored.
            /// </summary>
            private List<GlucoseMeasurementFlag> EnumSetFromBitmask(int i)
            {
                List<GlucoseMeasurementFlag> list = new List<GlucoseMeasurementFlag>();
                foreach (var e in Enum.GetValues(typeof(GlucoseMeasurementFlag)))
                {
                    int o = (int)e;
                    if (((1 << o) & i) != 0)
                    {
                        list.Add((GlucoseMeasurementFlag)e);
                    }
                }
                return list;
            }

            /// <summary>
            /// Reads two bytes, low byte first, and maps four reserved codes to 999 or 0. Otherwise
            /// it multiplies a signed 12-bit mantissa (low bits) by ten raised to a signed 4-bit
            /// exponent (top bits). Bytes 0x5A, 0xB0 give 0xB05A: exponent 0xB becomes -5 and
            /// mantissa 0x05A is 90, so the result is 90 × 10^-5.
            /// </summary>
            private double DoubleFromSFloat(byte[] bArr, int i)
            {
                var u = UIntFromByteArray(bArr, i, 2);
                switch (u)
                {
                    case 0x07FE:
                        return 999f;
                    case 0x07FF:
                        return 0f;
                    case 0x0800:
                        return 0f;
                    case 0x0802:
                        return 0f;
                    default:
                        return Math.Pow(10, intWithSignBit((u >> 12), 8)) * intWithSignBit((u & 0x0FFF), 0x800);
                }

            }

            /// <summary>
            /// Assembles i2 bytes starting at index i, least significant first, so bytes 0x5A, 0xB0
            /// give 0xB05A; reading past the end throws the array's own IndexOutOfRangeException.
            /// </summary>
            private int UIntFromByteArray(byte[] bArr, int i, int i2)
            {
                int i3 = i2 + i;
                int i4 = 0;
                int i5 = 0;
                while (i < i3)
                {
                    i4 += unsignedValue(bArr[i]) << i5;
                    i5 += 8;
                    i++;
                }
                return i4;
            }

            private int unsignedValue(byte b)
            {
                // A byte is already 0..255, so the mask only widens it to int.
                return b & 0xff;
            }

            /// <summary>
            /// i2 is the sign-bit mask of a two's-complement field of width log2(i2)+1. With that
            /// bit clear the value is returned as is; otherwise it becomes -(i2 minus the remaining
            /// bits). For i = 11 and i2 = 8 this gives -(8 - 3) = -5; for i = 0x800 and i2 = 0x800
            /// it gives -2048.
            /// </summary>
            private int intWithSignBit(int i, int i2)
            {
                if ((i & i2) == 0)
                {
                    return i;
                }
                return -(i2 - ((i & (i2 - 1))));
            }
        }
    }
}

/*
 * Drives one kind of Bluetooth LE glucose meter. It waits for Bluetooth, registers with a shared
 * listener and, when the meter connects, runs one serialized exchange over a single notifying
 * characteristic. Each request is written and then followed by a wait on a semaphore that the
 * notification handler releases once it has parsed the matching reply, so requests and replies
 * stay in lockstep. The exchange reads the serial number first and then, unless pairing or
 * assigning, reads the record count and, for each record, a value reply and a timestamp reply that
 * together form one reading for the view. A disconnect cancels pending waits, drops the
 * subscription, and either records the pairing or returns to searching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using InTheHand.Bluetooth;
using Newtonsoft.Json;
using RALNEVEX.DataModels.Models;

namespace RALNEVEX.BLEDevices.ForaPremiumV10
{
    /// <summary>
    /// Per-connection state sits in instance fields, but the semaphores and the continue flag are
    /// static, so every instance of this class shares one exchange gate and one reply signal.
    /// </summary>
    public class Device : BLEDevice
    {
        override public string BLEDeviceType()
        {
            return bleDeviceType;
        }

        private string bleDeviceType = "ForaPremiumV10";

        /// <summary>
        /// Record count from the count reply. It stays -1 until that reply arrives, and -1 makes
        /// the read loop run zero times.
        /// </summary>
        private int dataCount = -1;


        /// <summary>
        /// Carries the value from a value reply until the matching timestamp reply completes it.
        /// Each value reply makes a new object, so readings already handed to the view are not
        /// overwritten.
        /// </summary>
        private DeviceView.ViewData intermediateReading = new DeviceView.ViewData();

        private bool clearedForNextReading;
        
        private DeviceView deviceView;
        private CancellationTokenSource semaphoreCancellationTokenSource;         
        public Device(DeviceView deviceView):base(deviceView)
        {
            this.viewPage = viewPage;
            this.deviceView = deviceView;



        }

        override public List<string> SupportedPrefixes()
        {
            return new List<string> { "fora premium v10" };
        }

        



        /// <summary>
        /// Pushes each pending upload from the local store into the view, passing true where live
        /// readings pass false.
        /// </summary>
        public async Task LoadStore()
        {
            foreach(DataModels.Models.ForaPremiumV10 i in Dal.ForaPremiumV10Store.GetAllPendingUploads())
            {
                deviceView.AddCapturedViewData(new DeviceView.ViewData()
                {
                    CaptureDateTime = i.CaptureDateTime,
                    Glucose = i.Glucose,
                    SerialNumber = i.SerialNumber
                }, true);
            }
            
        }


        public override async Task<bool> IsAnyPaired()
        {
            // Checks only that an entry with this device type string exists, not which meter it
            // was.
            return Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType);
        }



        /// <summary>
        /// Polls Bluetooth availability every 500 ms, with no limit, until it reports enabled, then
        /// hands this device to the shared listener. Callers that don't await it return before this
        /// loop ends.
        /// </summary>
        public override async Task StartListening()
        {
            bool bluetoothEnabled = false;
            while (!bluetoothEnabled)
            {
                viewPage.ChangeStatus(StatusHandler.Strings.CheckingBluetooth, true);
                bluetoothEnabled = await Bluetooth.GetAvailabilityAsync();
                await Task.Delay(500);
            }
            viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);            
            RALNEVEX.Listener.TryAddDevice(this);
        }
        public void StopListening()
        {

        }

        static bool continueAfterSafeWait = true;
        /// <summary>
        /// Starts at zero with a maximum of one. Each SafeWait blocks until the notification
        /// handler releases it once for the matching reply, or until the connection ends, so a
        /// wait left from a dropped link cannot take a reply meant for the next one. A second
        /// release before a wait exceeds the maximum and throws.
        /// </summary>
        private static SemaphoreSlim semaphoreSafeWait = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Completes when the notification handler releases the semaphore, or ends through the
        /// connection's token. The returned flag is false once a disconnect has cancelled the
        /// current exchange.
        /// </summary>
        private async Task<bool> SafeWait()
        {
            await semaphoreSafeWait.WaitAsync(semaphoreCancellationTokenSource.Token);
            return continueAfterSafeWait;
        }

        /// <summary>
        /// semaphoreMain allows one exchange at a time, and the reject semaphore only guards the
        /// check-and-take of it.
        /// </summary>
        private static SemaphoreSlim semaphoreMain = new SemaphoreSlim(1, 1);
        private static SemaphoreSlim semaphoreRejectTasksUntilComplete = new SemaphoreSlim(1, 1); 
        /// <summary>
        /// Runs a task only if no exchange is running and drops it otherwise, without queuing it.
        /// Example: a second Connected event during a read sees CurrentCount 0 and returns at once.
        /// The task is raced against a completion source that is cancelled with the connection
        /// token, so a disconnect lets semaphoreMain be released without waiting for the task.
        /// </summary>
        private async Task SemaphoreRejectTasksUntilMainCompleteHandler(Func<Task> aTask)
        {
            await semaphoreRejectTasksUntilComplete.WaitAsync();
            if (semaphoreMain.CurrentCount != 0)
            {
                try
                {
                    await semaphoreMain.WaitAsync();
                    semaphoreRejectTasksUntilComplete.Release();
                    // Reset for each exchange because the previous disconnect left it false.
                    continueAfterSafeWait = true;
                    using (semaphoreCancellationTokenSource = new CancellationTokenSource())
                    {
                        var taskCompletionSource = new TaskCompletionSource<object>();
                        // The callback clears the shared flag, so any SafeWait that returns
                        // afterwards reports false. It also cancels the completion source, so the
                        // WhenAny below finishes.
                        semaphoreCancellationTokenSource.Token.Register(() =>
                        {
                            taskCompletionSource.TrySetCanceled();
                            continueAfterSafeWait = false;
                        });
                        var result = await (Task.WhenAny(
                        aTask(), taskCompletionSource.Task));
                    }

                }
                finally
                {
                    semaphoreMain.Release();
                }
            }
            else
            {
                semaphoreRejectTasksUntilComplete.Release();
            }
        }




        

        

        /// <summary>
        /// Removing the handler before adding it keeps repeated calls from stacking subscriptions
        /// on the same device.
        /// </summary>
        public override async Task ConnectBLE(BluetoothDevice bleDevice)
        {
            if (!bleDevice.Gatt.IsConnected)
            {
                bleDevice.ConnectionChanged -= BleDevice_ConnectionChanged;
                bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;
                await bleDevice.Gatt.ConnectAsync();
            }
        }


        


        private void BleDevice_ConnectionChanged(object sender, EventArgs e)
        {

            BluetoothDevice bleDevice = null;
            BluetoothDevice.ConnectionChangedEventArgs connectedArgs = e as BluetoothDevice.ConnectionChangedEventArgs;
            switch (connectedArgs.NewState)
            {
                case "Connected":
                    bleDevice = sender as BluetoothDevice;
                    // Not awaited, so the event handler returns at once while the exchange runs.
                    // The gate drops this call if an exchange is already active.
                    SemaphoreRejectTasksUntilMainCompleteHandler(() => DoIt(bleDevice));
                    break;

                case "Connecting":
                    break;

                case "Disconnected":
                    try
                    {
                        //disconnected, but might still get "value changed" after canceling semaphores, semaphores will no longer block
                        semaphoreCancellationTokenSource?.Cancel();
                    }
                    catch (Exception ex)
                    {
                        //ignore
                    }
                    finally
                    {
                        // The next connection looks the characteristic up and subscribes to it anew.
                        if (valueChangedHandler1524 != null)
                        {
                            valueChangedHandler1524.CharacteristicValueChanged -= CharacteristicValueChanged;
                        }
                        valueChangedHandler1524 = null;
                        // Not awaited, so the status update and the pairing save run after the
                        // handler returns.
                        PerformAdditionalDisconnectTasks(connectedArgs.BLEDeviceId);
                    }
                    break;

                case "Disconnecting":
                    break;

            }
        }


        /// <summary>
        /// Normal listening reads the records after the serial number. Pairing and assigning stop
        /// once the serial number is read.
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
            }
        }

        private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
        {




            var service = await bleDevice.Gatt.GetPrimaryServiceAsync(new Guid("00001523-1212-efde-1523-785feabcd123"));

            // The handler is subscribed once per connection (a disconnect clears it). Without this
            // check, another subscription would release the semaphore several times per reply.
            if (valueChangedHandler1524 == null)
            {
                valueChangedHandler1524 = await service.GetCharacteristicAsync(new Guid("00001524-1212-efde-1523-785feabcd123"));
                valueChangedHandler1524.CharacteristicValueChanged += CharacteristicValueChanged;
                await valueChangedHandler1524.StartNotificationsAsync();
            }

            // The reply to this request is matched in the notification handler by byte 1 being 40
            // and is only stored there.
            byte[] command = new byte[] { 81, 40, 0x00, 0x00, 0x00, 0x00, 163, 28 };
            await valueChangedHandler1524.WriteValueWithResponseAsync(command);

            command = new byte[] { 81, 39, 0x00, 0x00, 0x00, 0x00, 163, 27 };
            await valueChangedHandler1524.WriteValueWithResponseAsync(command);

            // Only the reply to the second request releases the semaphore, so this one wait covers
            // both halves.
            await SafeWait();

            viewPage.ChangeStatus(StatusHandler.Strings.Connected.Value + ": " + deviceSerialNumber, false);

        }

        /// <summary>
        /// Reads the record count, then writes a value request and a timestamp request for each
        /// index. It waits after each request so the two replies pair into one reading.
        /// </summary>
        private async Task GetGlucose(BluetoothDevice device)
        {
            byte[] command = new byte[] { 81, 43, 0x00, 0x00, 0x00, 0x00, 163, 31 };
            // Reset so that a count left from an earlier connection cannot drive this loop if the
            // count reply never arrives.
            dataCount = -1;
            firstSNHalf = null;
            secondSNHalf = null;
            await valueChangedHandler1524.WriteValueWithResponseAsync(command);
            if (await SafeWait())
            {
                for (int i = 0; i < dataCount; i++)
                {


                    // The record index goes low byte first in bytes 2 and 3, and the last byte is
                    // the low byte of the sum of the others. For i = 0, command 38 sends 26 and
                    // command 37 sends 25. For i = 3, they send 29 and 28; for i = 256, 27 and 26.
                    int checksum = 26 + (i & 0xFF) + (i >> 8);
                    int index = (i);
                    command = new byte[] { 81, 38, (byte)index, (byte)(index >> 8), 0x00, 0x00, 163, (byte)checksum };


                    await valueChangedHandler1524.WriteValueWithResponseAsync(command);
                    // A false result means the connection token was cancelled, so the timestamp
                    // request is skipped.
                    if (await SafeWait())
                    {
                        command = new byte[] { 81, 37, (byte)index, (byte)(index >> 8), 0x00, 0x00, 163, (byte)(checksum - 1) };

                        await valueChangedHandler1524.WriteValueWithResponseAsync(command);
                        await SafeWait();

                    }
                }
            }

        }



        private bool isAssigning { get; set; } = false;

        /// <summary>
        /// The flag makes the coming exchange stop after the serial number. StartListening isn't
        /// awaited, so this returns while Bluetooth is still being checked.
        /// </summary>
        public override async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            isAssigning = true;
            StartListening();
            return;


        }


        public string deviceSerialNumber { get; internal set; }
        private byte[] firstSNHalf;
        private byte[] secondSNHalf;

        public bool isPairing = false;

        private GattCharacteristic valueChangedHandler1524;
        /// <summary>
        /// Dispatches on byte 1 of 8-byte notifications. Other lengths and unlisted codes release
        /// nothing, so a pending SafeWait keeps waiting.
        /// </summary>
        private async void CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            if (e.Value.Length == 8)
            {
                switch (e.Value[1])
                {
                    case 40:
                        firstSNHalf = e.Value;
                        break;
                    case 39:
                        secondSNHalf = e.Value;

                        // Bytes 2 to 5 of each half are reversed, joined and written as hex.
                        // Example: halves carrying 01 02 03 04 and 05 06 07 08 give
                        // 0403020108070605.
                        byte[] serialNumberBytes = firstSNHalf.Skip(2).Take(4).Reverse().ToArray().Concat(secondSNHalf.Skip(2).Take(4).Reverse().ToArray()).ToArray();
                        deviceSerialNumber = BitConverter.ToString(serialNumberBytes).Replace("-", "");
                        semaphoreSafeWait.Release();
                        break;
                    case 43: //#2b								

                        // Bytes 2 and 3 form a signed 16-bit count in machine byte order. On
                        // little-endian hardware, 05 01 gives 261.
                        dataCount = BitConverter.ToInt16(new byte[] { e.Value[2], e.Value[3] }, 0);
                        semaphoreSafeWait.Release();
                        break;
                    case 38: //#26


                        // Uses the same two-byte decode as the count. The reading is completed
                        // later by the timestamp reply.
                        int val = BitConverter.ToInt16(new byte[] { e.Value[2], e.Value[3] }, 0);



                        intermediateReading = new DeviceView.ViewData();
                        intermediateReading.Glucose = val;
                        semaphoreSafeWait.Release();

                        break;
                    case 37:
                        DateTime captureDateTime = DecodeDateTime(e.Value);
                        intermediateReading.CaptureDateTime = captureDateTime.ToString(MainPageOriginal.DateTimeDisplayFormat);

                        intermediateReading.SerialNumber = deviceSerialNumber;
                        // intermediateReading is handed to the view here, and the next value reply
                        // replaces the field with a new object.
                        deviceView.AddCapturedViewData(intermediateReading, false);


                        semaphoreSafeWait.Release();
                        break;

                }
            }


        }


        /// <summary>
        /// Bytes 2 and 3 hold the date packed as seven year bits, four month bits and five day
        /// bits, with byte 3 as the high byte. Byte 5 becomes the hour argument and byte 4 the
        /// minute argument. Example: byte 2 = 0x61 and byte 3 = 0x30 give month 3 and day 1. Values
        /// outside DateTime's ranges, such as month 0, make the constructor throw.
        /// </summary>
        private DateTime DecodeDateTime(byte[] data)
        {

            byte[] captureDateTimeBytes = data.Skip(2).Take(4).ToArray();

            //first pad first byte in array with leading 0s
            string paddedValue0 = Convert.ToString(captureDateTimeBytes[0], 2).PadLeft(8, '0');
            string totalValue = Convert.ToString(captureDateTimeBytes[1], 2).PadLeft(8, '0') + paddedValue0;
            string dateString = string.Join("", totalValue.Skip(11).Take(5));
            string monthString = string.Join("", totalValue.Skip(7).Take(4));
            string yearString = string.Join("", totalValue.Take(7));


            int day = Convert.ToInt32(dateString, 2);
            int month = Convert.ToInt32(monthString, 2);
            int year = 2000 + Convert.ToInt32(yearString, 2);

            int seconds = data[5];
            int mins = data[4];

            return new DateTime(year, month, day, seconds, mins, 0);
        }





        /// <summary>
        /// Runs on every disconnect. In pairing mode it stores a paired entry for this device type
        /// only when none exists, so repeated pairings leave a single record. isPairing stays set
        /// afterwards.
        /// </summary>
        private async Task PerformAdditionalDisconnectTasks(string bleDeviceId)
        {

            viewPage.ChangeStatus(StatusHandler.Strings.Disconnected, false);
            if (isPairing)
            {
                if (!RALNEVEX.Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
                {
                    BLEPairedDevice reading = new BLEPairedDevice()
                    {
                        bleDeviceType = bleDeviceType
                    };
                    RALNEVEX.Dal.BLEPairedDeviceStore.SaveChanges(reading);
                }
                viewPage.ChangeStatus(StatusHandler.Strings.PairSuccess, false);
            }
            else
            {
                viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            }
        }


        /// <summary>
        /// The flag makes the exchange end after the serial number, and the following disconnect
        /// records the pairing. StartListening isn't awaited here either.
        /// </summary>
        public override async Task StartPairing()
        {
            isPairing = true;
            StartListening();
            return;
        }
    }






}

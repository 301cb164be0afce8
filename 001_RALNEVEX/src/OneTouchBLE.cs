/*
 * Connects to a glucose meter whose name starts with "onetouch", receives its notifications and
 * sends it a scripted series of commands. StartOneTouch waits for the adapter and connects a
 * paired device, while StartPairOther and StartPairSamsung take one from the system picker, enable
 * notifications and then hand over to StartOneTouch. ConnectBLE reads the serial number, routes
 * notifications to VerioHelper.parseMessage, starts the RunActions loop and queues four command
 * writes. RunActions sends one queued write at a time and holds back the next while waitingForACK
 * or waitingForData is set; on disconnect the handler stops the loop, resets VerioHelper's record
 * counters and starts over.
 */
using InTheHand.Bluetooth;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace RALNEVEX
{
    public class OneTouchBLE
    {
        public MainPageOriginal mainPage { get; set; }
        /// <summary>
        /// Target of every queued command write; the queued lambdas read it when they run, and the
        /// disconnect handler sets it to null.
        /// </summary>
        public GattCharacteristic commandWriter;
        /// <summary>
        /// Characteristic whose notifications go to Verio_CharacteristicValueChanged; it is set in
        /// ConnectBLE and in both pairing methods.
        /// </summary>
        GattCharacteristic notifyWriter;
        /// <summary>
        /// These two flags gate RunActions: while either is true, no further item is dequeued. This
        /// class sets them from each dequeued item and clears them only when RunActions stops; they
        /// are public, and this instance is passed to VerioHelper.parseMessage with each
        /// notification.
        /// </summary>
        public bool waitingForData = false;
        public bool waitingForACK = false;
        /// <summary>
        /// Set by the disconnect handler to end the RunActions loop; RunActions clears it when it
        /// starts.
        /// </summary>
        public bool stopActions = false;
        private List<string> supportedPrefixes = new List<string> { "onetouch" };
        public string deviceSerialNumber { get; internal set; }

        /// <summary>
        /// Pending command writes in order; AddToQueue and RunActions access it only under a lock
        /// on the queue object.
        /// </summary>
        public Queue<QueueActionItem> actionQueue = new Queue<QueueActionItem>();


        public OneTouchBLE(MainPageOriginal mainPage)
        {
            this.mainPage = mainPage;
        }
        /// <summary>
        /// Polls availability every 500 ms, then connects the first paired device with a matching
        /// name or shows the pair button; the disconnect handler and the pairing methods call it
        /// without awaiting it.
        /// </summary>
        public async Task StartOneTouch()
        {
            
            bool availability = false;

            while (!availability)
            {
                mainPage.ChangeOneTouchStatus(mainPage.StatusFlasherStrings[1]);
                availability = await Bluetooth.GetAvailabilityAsync();
                await Task.Delay(500);
            }
            mainPage.ChangeOneTouchStatus(mainPage.StatusFlasherStrings[0]);


            // Devices with no name are skipped rather than throwing, because the null-conditional
            // yields null and null == true is false.
            BluetoothDevice device = (await Bluetooth.GetPairedDevicesAsync()).Where(x => supportedPrefixes.Any(y => x.Name?.ToLower().StartsWith(y) == true)).FirstOrDefault();
            if (device != null)
            {
                mainPage.oneTouchPairVisible = false;
                await ConnectBLE(device);
            }
            else
            {
                mainPage.oneTouchPairVisible = true;
                mainPage.ChangeOneTouchStatus("Device not paired. Tap pair button above to pair.");
            }
        }

        /// <summary>
        /// Stores the characteristic's bytes decoded as UTF-8 text; on any exception the error is
        /// reported to VSAppCenter and deviceSerialNumber keeps its previous value.
        /// </summary>
        private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
        {
            try
            {
                GattService service = await bleDevice.Gatt.GetPrimaryServiceAsync(new Guid("0000180A-0000-1000-8000-00805F9B34FB"));
                GattCharacteristic characteristic = await service.GetCharacteristicAsync(new Guid("00002A25-0000-1000-8000-00805F9B34FB"));
                Byte[] ret = await characteristic.ReadValueAsync();
                deviceSerialNumber = System.Text.Encoding.UTF8.GetString(ret);
                mainPage.ChangeOneTouchStatus("Connected: " + deviceSerialNumber);
            }
            catch (Exception ex)
            {
                RALNEVEX.VSAppCenter.TrackError(ex, new Dictionary<string, string>());
            }
            
        }
        
        private async void Verio_CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            Console.WriteLine("Recieving Verio Reponse");
           // parseMessage gets the raw bytes, this instance and the serial number; only a non-null
           // result with a positive mgdl is added to the page, so other messages produce no
           // record.
           VerioHelper.GlucoseReadingRx results = await VerioHelper.parseMessage(e.Value, this, deviceSerialNumber);
            if (results != null && results.mgdl > 0)
            {
                mainPage.AddCapturedOneTouchValue(results, false);
            }
             
            Console.WriteLine("Reponse Verio Parsed");
        }
        private async void Verio_GattServerDisconnected(object sender, EventArgs e)
        {
            mainPage.ChangeOneTouchStatus("Disconnected");
            try
            {
                BluetoothDevice bleDevice = sender as BluetoothDevice;
                if (bleDevice != null)
                {
                    bleDevice.GattServerDisconnected -= Verio_GattServerDisconnected;
                }

            }
            catch (Exception ex)
            {
                RALNEVEX.VSAppCenter.TrackError(ex, new Dictionary<string, string>());
            }
            // The handler is removed before the reference is dropped, because ConnectBLE adds it
            // again to a newly fetched characteristic.
            if(notifyWriter != null) 
            {
                notifyWriter.CharacteristicValueChanged -= Verio_CharacteristicValueChanged;                
            }
            notifyWriter = null;

            if (commandWriter!= null)commandWriter = null;
            // Resets VerioHelper's static record counters to their starting values before the next
            // connection.
            VerioHelper.last_request_record=0;
            VerioHelper.last_received_record = 0;
            VerioHelper.highest_record_number=-1;
            VerioHelper.number_of_records=-1;
            // Stops RunActions, which then clears both flags and replaces the queue, dropping any
            // writes left from this connection.
            stopActions = true;
            // The 600 ms wait is longer than RunActions' 500 ms pause, which gives the old loop
            // time to see stopActions before a new connection's RunActions sets it back to false.
            await Task.Delay(600);
            StartOneTouch();

        }
        /// <summary>
        /// Only wraps the arguments in a QueueActionItem and enqueues it; nothing runs until
        /// RunActions dequeues it. The method contains no await, so it completes synchronously.
        /// </summary>
        public async Task AddToQueue(Func<Task> action, string description, bool waitForACK, bool waitForData)
        {
            QueueActionItem queueActionItem = new QueueActionItem();
            queueActionItem.action = action;
            queueActionItem.description = description;
            queueActionItem.waitForACK = waitForACK;
            queueActionItem.waitForData = waitForData;
            lock (actionQueue)
            {
                actionQueue.Enqueue(queueActionItem);
            }
            
        }
        public async Task RunActions()
        {
            // Each pass dequeues at most one item, and only when neither flag is set, then sleeps
            // 500 ms.
            stopActions=false;

            while (!stopActions)
            {
                if(!waitingForData && !waitingForACK)
                {
                    QueueActionItem queueItem = null;
                    lock (actionQueue) 
                    {
                        if (actionQueue.Count > 0)
                        {
                            queueItem = actionQueue.Dequeue();
                            // The flags are taken from the item inside the lock before its write
                            // starts, so they are already set when the write is sent.
                            waitingForData = queueItem.waitForData;
                            waitingForACK = queueItem.waitForACK;
                        }
                    }
                    if(queueItem != null)
                    {
                        // The task runs the write to its end, so a failed write faults only this
                        // task, which is not observed here.
                        Task task = Task.Run(queueItem.action);
                    }
                }
                await Task.Delay(500);
            } 
            // After a stop, the flags are cleared and a new empty queue replaces the old one under
            // the old queue's lock.
            lock (actionQueue)
            {
                waitingForData = false;
                waitingForACK = false;
                actionQueue = new Queue<QueueActionItem>();
            }
        }

        /// <summary>
        /// One queued command: the write to run, a label, and whether RunActions must wait for an
        /// ACK, for data, or both before the next item.
        /// </summary>
        public class QueueActionItem
        {
            public Func<Task> action { get; set; }
            public string description { get; set; }
            public bool waitForACK { get; set; }
            public bool waitForData { get; set; }
        }


        /// <summary>
        /// async void pairing path: the picker accepts any device; a name matching "onetouch" is
        /// connected, notifications are enabled on its notify characteristic, and StartOneTouch
        /// then runs the full connection.
        /// </summary>
        public async void StartPairOther()
        {
            mainPage.ChangeOneTouchStatus("Pairing...");
            Console.WriteLine("StartPairOther()");
            RequestDeviceOptions options = new RequestDeviceOptions();
            options.AcceptAllDevices = true;
            // Removing the handler first keeps one subscription over repeated pairing attempts.
            Bluetooth.AdvertisementReceived -= Bluetooth_AdvertisementReceived;
            Bluetooth.AdvertisementReceived += Bluetooth_AdvertisementReceived;
            BluetoothDevice device = await Bluetooth.RequestDeviceAsync(options);
            BluetoothDevice bleDevice = device;

            if (bleDevice != null)
            {
                if (supportedPrefixes.Any(y => bleDevice.Name.ToLower().StartsWith(y)))
                {
                    mainPage.oneTouchPairVisible = false;

                    // Connects only if not already connected; if the device lacks the service, the
                    // method ends with the pair button hidden and no restart.
                    if (!bleDevice.Gatt.IsConnected) await bleDevice.Gatt.ConnectAsync();

                    List<GattService> services = await bleDevice.Gatt.GetPrimaryServicesAsync(new Guid("af9df7a1-e595-11e3-96b4-0002a5d5c51b"));
                    GattService serv = services.FirstOrDefault();

                    if (serv != null)
                    {
                        // After the 600 ms wait, the adapter is polled again every 500 ms before
                        // the characteristic is fetched.
                        await Task.Delay(600);

                        bool availability = false;

                        while (!availability)
                        {
                            mainPage.ChangeOneTouchStatus(mainPage.StatusFlasherStrings[1]);
                            availability = await Bluetooth.GetAvailabilityAsync();
                            await Task.Delay(500);
                        }

                        var pairedDevices = await Bluetooth.GetPairedDevicesAsync();
                        notifyWriter = await serv.GetCharacteristicAsync(new Guid("af9df7a3-e595-11e3-96b4-0002a5d5c51b"));
                        await notifyWriter.StartNotificationsAsync();
                        StartOneTouch();
                    }
                }
                else
                {
                    // A wrong pick is shown for three seconds, then the picker opens again through
                    // a call to this method that is not awaited.
                    mainPage.ChangeOneTouchStatus("Wrong device selected!");
                    await Task.Delay(3000);
                    StartPairOther();
                }

            }
        }

        /// <summary>
        /// Empty body, so advertisements received while it is attached during pairing are ignored.
        /// </summary>
        private void Bluetooth_AdvertisementReceived(object sender, BluetoothAdvertisingEvent e)
        {
        }

        /// <summary>
        /// Same steps as StartPairOther, including its log text; the only difference is that a
        /// wrong pick reopens this method.
        /// </summary>
        public async void StartPairSamsung()
        {
            mainPage.ChangeOneTouchStatus("Pairing...");
            Console.WriteLine("StartPairOther()");
            RequestDeviceOptions options = new RequestDeviceOptions();
            options.AcceptAllDevices = true;
            Bluetooth.AdvertisementReceived -= Bluetooth_AdvertisementReceived;
            Bluetooth.AdvertisementReceived += Bluetooth_AdvertisementReceived;
            BluetoothDevice device = await Bluetooth.RequestDeviceAsync(options);
            BluetoothDevice bleDevice = device;

            if (bleDevice != null)
            {
                if (supportedPrefixes.Any(y => bleDevice.Name.ToLower().StartsWith(y)))
                {
                    mainPage.oneTouchPairVisible = false;

                    if (!bleDevice.Gatt.IsConnected) await bleDevice.Gatt.ConnectAsync();

                    List<GattService> services = await bleDevice.Gatt.GetPrimaryServicesAsync(new Guid("af9df7a1-e595-11e3-96b4-0002a5d5c51b"));
                    GattService serv = services.FirstOrDefault();

                    if (serv != null)
                    {
                        await Task.Delay(600);

                        bool availability = false;

                        while (!availability)
                        {
                            mainPage.ChangeOneTouchStatus(mainPage.StatusFlasherStrings[1]);
                            availability = await Bluetooth.GetAvailabilityAsync();
                            await Task.Delay(500);
                        }

                        var pairedDevices = await Bluetooth.GetPairedDevicesAsync();
                        notifyWriter = await serv.GetCharacteristicAsync(new Guid("af9df7a3-e595-11e3-96b4-0002a5d5c51b"));
                        await notifyWriter.StartNotificationsAsync();
                        StartOneTouch();
                    }
                }
                else
                {
                    mainPage.ChangeOneTouchStatus("Wrong device selected!");
                    await Task.Delay(3000);
                    StartPairSamsung();
                }

            }
        }
        private async Task ConnectBLE(BluetoothDevice bleDevice)
        {
            // Added on each connect and removed by Verio_GattServerDisconnected when the device
            // disconnects.
            bleDevice.GattServerDisconnected += Verio_GattServerDisconnected;
            if (!bleDevice.Gatt.IsConnected) await bleDevice.Gatt.ConnectAsync();

            await AssociateSerialNumber(bleDevice);

            List<GattService> services = await bleDevice.Gatt.GetPrimaryServicesAsync(new Guid("af9df7a1-e595-11e3-96b4-0002a5d5c51b"));
            GattService serv = services.FirstOrDefault();

            if (serv != null)
            {
                // Notifications are enabled before any command is sent, so replies to the queued
                // writes reach Verio_CharacteristicValueChanged.
                notifyWriter = await serv.GetCharacteristicAsync(new Guid("af9df7a3-e595-11e3-96b4-0002a5d5c51b"));
                notifyWriter.CharacteristicValueChanged += Verio_CharacteristicValueChanged;
                await notifyWriter.StartNotificationsAsync();

                commandWriter = await serv.GetCharacteristicAsync(new Guid("af9df7a2-e595-11e3-96b4-0002a5d5c51b"));
                // RunActions is not awaited and keeps running; items queued after it starts are
                // picked up on its next 500 ms pass.
                RunActions();
                // The first write waits only for an ACK; the next three wait for both an ACK and
                // data, so each one is sent only after both flags from the previous item have been
                // cleared.
                await AddToQueue(async () => await commandWriter.WriteValueWithResponseAsync(VerioHelper.getAckCMD()), "VerioHelper.getAckCMD()", true, false);
                await AddToQueue(async () => await commandWriter.WriteValueWithResponseAsync(VerioHelper.getTimeCMD()), "VerioHelper.getTimeCMD()", true, true);
                await AddToQueue(async () => await commandWriter.WriteValueWithResponseAsync(VerioHelper.getTcounterCMD()), "VerioHelper.getTcounterCMD()", true, true);
                await AddToQueue(async () => await commandWriter.WriteValueWithResponseAsync(VerioHelper.getRcounterCMD()), "VerioHelper.getRcounterCMD()", true, true);

            }
        }
    }
}

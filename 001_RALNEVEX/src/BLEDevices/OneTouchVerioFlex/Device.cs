/*
 * Connects to OneTouch Verio Flex glucose meters over Bluetooth LE and turns their notifications
 * into readings on the device view. ConnectBLE opens connections and gives each connected meter a
 * MonitorForUpdate loop. That loop polls every 3 s and calls DoIt on each new connection. DoIt
 * reads the serial number, subscribes to the notify characteristic and queues four commands.
 * RunActions sends queued commands one at a time, holding back while waitingForACK or
 * waitingForData is set. GattServerDisconnected clears the characteristics, resets VerioHelper's
 * record counters and stops RunActions. A watchdog restarts monitor tasks that ran to completion,
 * and StartPairing is a separate picker-and-wait flow.
 */
using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace RALNEVEX.BLEDevices.OneTouchVerioFlex
{
    public class Device : BLEDevice
    {
        private DeviceView deviceView;
        /// <summary>
        /// Watchdog task started by StartMonitorForUpdateTaskErrors; once it is non-null, later
        /// ConnectBLE calls do not start a second one.
        /// </summary>
        private Task? monitorForUpdateTaskErrors;
        private string bleDeviceType = "OneTouchVerioFlex";
        /// <summary>
        /// DoIt sets commandWriter to the characteristic that commands are written to (…a2) and
        /// notifyWriter to the one replies arrive on (…a3). GattServerDisconnected sets both back
        /// to null.
        /// </summary>
        public GattCharacteristic? commandWriter;
        private GattCharacteristic? notifyWriter;
        /// <summary>
        /// Only read in this class: on disconnect it decides whether PairSuccess or Searching is
        /// shown.
        /// </summary>
        public bool isPairing = false;
        /// <summary>
        /// These two flags gate RunActions. Each is copied from the dequeued item, and no further
        /// command is sent until both are false again. In this class they are reset only when
        /// RunActions stops.
        /// </summary>
        public bool waitingForData = false;
        public bool waitingForACK = false;
        /// <summary>
        /// Setting this true makes RunActions leave its loop at its next 500 ms poll. RunActions
        /// sets it back to false when it starts.
        /// </summary>
        public bool stopActions = false;
        public override string BLEDeviceType()
        {
            return bleDeviceType;
        }
        /// <summary>
        /// Per-meter record kept in monitorForUpdateInfo. lastConnectionStatus holds what
        /// MonitorForUpdate saw on its previous poll, so a change from false to true triggers DoIt.
        /// </summary>
        public class MonitorForUpdateInfo
        {
            private BluetoothDevice? _bleDevice;
            public Task? monitorForUpdateTask { get; set; }
            public bool lastConnectionStatus { get; set; }
            public BluetoothDevice? bleDevice
            {
                get => _bleDevice;
                set
                {
                    _bleDevice = value;
                    bleDeviceId = _bleDevice.Gatt.Device.Id;
                }
            }
            public string bleDeviceId { get; private set; } = "";
        }
        /// <summary>
        /// A concurrent bag, because the monitor loops, the watchdog and the disconnect handler
        /// read it from pool threads while ConnectBLE adds to it. In this class entries are only
        /// added, never removed.
        /// </summary>
        private ConcurrentBag<MonitorForUpdateInfo> monitorForUpdateInfo = new ConcurrentBag<MonitorForUpdateInfo>();
        /// <summary>
        /// The view goes to the base class and is also kept here for LoadStore and for incoming
        /// readings.
        /// </summary>
        public Device(DeviceView deviceView) : base(deviceView)
        {
            viewPage = viewPage;
            this.deviceView = deviceView;
        }
        /// <summary>
        /// Matched against the lower-cased device name, so a meter named "OneTouch 1234" qualifies.
        /// </summary>
        public override List<string> SupportedPrefixes() => new List<string> { "onetouch" };
        /// <summary>
        /// Replays stored readings still pending upload onto the view, passing true where live
        /// readings pass false. It contains no await, so it completes synchronously.
        /// </summary>
        public async Task LoadStore()
        {
            foreach (OneTouch ot in Dal.OneTouchStore.GetAllPendingUploads())
            {
                VerioHelper.GlucoseReadingRx rx = new VerioHelper.GlucoseReadingRx();
                rx.mgdl = ot.Glucose;
                rx.CaptureDateTime = ot.CaptureDateTime;
                rx.SerialNumber = ot.SerialNumber;
                deviceView.AddCapturedViewData(rx, true);
            }
        }
        /// <summary>
        /// Finds this meter's record and then polls every 3 s with no exit. If no record with a
        /// task set is found, it returns at once, and the watchdog gives the record a new task
        /// about a second later.
        /// </summary>
        private async Task MonitorForUpdate(BluetoothDevice y)
        {
            var x = (monitorForUpdateInfo.Where((item, index) => item.monitorForUpdateTask != null && item.bleDeviceId == y.Gatt.Device.Id)).FirstOrDefault();
            if (x != null)
            {
                // Starting at false makes the first poll that finds the link up run DoIt.
                x.lastConnectionStatus = false;
                while (true)
                {
                    try
                    {
                        if (y.Gatt.IsConnected && !x.lastConnectionStatus)
                        {
                            // DoIt is awaited, so a setup that throws leaves the link counted as
                            // not connected and is tried again on the next poll.
                            await DoIt(y);
                        }
                        // Recording the current state means DoIt runs once per connection.
                        // GattServerDisconnected sets this back to false so the next connection
                        // runs DoIt again.
                        x.lastConnectionStatus = y.Gatt.IsConnected;
                    }
                    catch (Exception)
                    {
                    }
                    await Task.Delay(3000);
                }
            }
        }
        public override async Task ConnectBLE(BluetoothDevice bleDevice) => await ConnectBLE(new List<BluetoothDevice> { bleDevice });
        /// <summary>
        /// Connects the meters that have no record yet and waits for the first attempt to finish.
        /// Every connected meter then gets a record and a monitor loop, and is removed from the
        /// caller's own list. The meters left over are retried by a recursive call that is not
        /// awaited, so this call returns without waiting for the retries.
        /// </summary>
        public override async Task ConnectBLE(List<BluetoothDevice> bleDevices)
        {
            monitorForUpdateInfo.Where(x=> (!bleDevices.Any(y => y.Gatt.Device.Id == x.bleDeviceId))).ToList();
            List<Task> connectionTasks = new List<Task>();
            foreach (var x in bleDevices)
            {
                // Meters that already have a record are not connected again. If none need
                // connecting, the retry chain ends here.
                if (monitorForUpdateInfo.Where((item, index) => item.bleDeviceId == x.Gatt.Device.Id).Count() == 0)
                    connectionTasks.Add(x.Gatt.ConnectAsync());
            }
            if (connectionTasks.Count > 0)
            {
                List<BluetoothDevice> bleDevicesToRemove = new List<BluetoothDevice>();
                // Only the first attempt to finish is awaited. Others may still be in progress
                // when IsConnected is checked below, and those meters are left for the retry.
                await Task.WhenAny(connectionTasks);
                foreach (BluetoothDevice x in bleDevices)
                {
                    if (x.Gatt.IsConnected)
                    {
                        MonitorForUpdateInfo? y = (monitorForUpdateInfo.Where((item, index) => item.monitorForUpdateTask != null && item.bleDeviceId == x.Gatt.Device.Id)).FirstOrDefault();
                        if (y == null)
                        {
                            y = new MonitorForUpdateInfo { bleDevice = x };
                            monitorForUpdateInfo.Add(y);
                            // The task is stored on the record so the watchdog and the lookups in
                            // MonitorForUpdate and GattServerDisconnected can find it.
                            y.monitorForUpdateTask = Task.Run(() => MonitorForUpdate(x));
                            bleDevicesToRemove.Add(x);
                        }
                    }
                }
                foreach (BluetoothDevice w in bleDevicesToRemove)
                {
                    bleDevices.Remove(w);
                }
                if (bleDevices.Count > 0)
                {
                    // The attempts still running finish first, and the retry comes 3 s later.
                    try { await Task.WhenAll(connectionTasks); } catch (Exception) { }
                    await Task.Delay(3000);
                    ConnectBLE(bleDevices);
                }
            }
            StartMonitorForUpdateTaskErrors();
        }
        /// <summary>
        /// Once a second this gives a new MonitorForUpdate task to every record whose task ran to
        /// completion; tasks in other states are left alone. It is async void and runs under
        /// Task.Run, so its task is never observed.
        /// </summary>
        private async void MonitorForUpdateTaskErrors() { 
            while (true) {
                try
                {
                    foreach (var x in (monitorForUpdateInfo.Where((item, index) => item.monitorForUpdateTask != null && item.monitorForUpdateTask.Status == TaskStatus.RanToCompletion)).ToList())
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
            if (monitorForUpdateTaskErrors == null)
            {
                monitorForUpdateTaskErrors = Task.Run(() => MonitorForUpdateTaskErrors());
            }
        }
        public string deviceSerialNumber { get; internal set; }
        /// <summary>
        /// Sets up one connected meter. The disconnect handler is removed before it is added, so
        /// repeated runs keep a single subscription. After reading the serial number, it stops if
        /// isAssigning is set. Otherwise it subscribes to notifications, restarts the command queue
        /// and queues the ACK, time and two counter commands.
        /// </summary>
        private async Task DoIt(BluetoothDevice bleDevice)
        {
            if (bleDevice.Gatt.IsConnected)
            {
                try
                {
                    bleDevice.GattServerDisconnected -= GattServerDisconnected;
                }
                catch (Exception)
                {
                }
                bleDevice.GattServerDisconnected += GattServerDisconnected;
                await AssociateSerialNumber(bleDevice);
                if (!isAssigning)
                {
                    List<GattService> services = await bleDevice.Gatt.GetPrimaryServicesAsync(new Guid("af9df7a1-e595-11e3-96b4-0002a5d5c51b"));
                    GattService? serv = services.FirstOrDefault();
                    if (serv != null)
                    {
                        notifyWriter = await serv.GetCharacteristicAsync(new Guid("af9df7a3-e595-11e3-96b4-0002a5d5c51b"));
                        // Removing the handler first keeps one subscription when a failed setup
                        // runs again.
                        notifyWriter.CharacteristicValueChanged -= CharacteristicValueChanged;
                        notifyWriter.CharacteristicValueChanged += CharacteristicValueChanged;
                        await notifyWriter.StartNotificationsAsync();
                        commandWriter = await serv.GetCharacteristicAsync(new Guid("af9df7a2-e595-11e3-96b4-0002a5d5c51b"));
                        // Drops commands left over from a previous connection before the new
                        // sequence is queued.
                        actionQueue.Clear();
                        // Not awaited: RunActions sets stopActions to false and reaches its first
                        // 500 ms delay before the commands below are queued. Its later polls then
                        // pick those commands up.
                        RunActions();
                        // Order: the ACK command sets only waitingForACK, so the time command
                        // waits until that flag clears. Each of the three later commands sets both
                        // flags, so each waits for an ACK and for data.
                        await AddToQueue(async () => await commandWriter.WriteValueWithResponseAsync(VerioHelper.getAckCMD()), "VerioHelper.getAckCMD()", true, false);
                        await AddToQueue(async () => await commandWriter.WriteValueWithResponseAsync(VerioHelper.getTimeCMD()), "VerioHelper.getTimeCMD()", true, true);
                        await AddToQueue(async () => await commandWriter.WriteValueWithResponseAsync(VerioHelper.getTcounterCMD()), "VerioHelper.getTcounterCMD()", true, true);
                        await AddToQueue(async () => await commandWriter.WriteValueWithResponseAsync(VerioHelper.getRcounterCMD()), "VerioHelper.getRcounterCMD()", true, true);
                    }
                }
            }
        }
        /// <summary>
        /// Once StartListeningForSerialNumber sets this, every later DoIt in this instance only
        /// reads the serial number. Nothing in this class clears it.
        /// </summary>
        private bool isAssigning { get; set; } = false;
        public override async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            isAssigning = true;
            // Not awaited, so this method returns before the connection or the serial number read
            // has happened.
            ConnectBLE(bleDevice);
        }
        /// <summary>
        /// Each notification is parsed together with this device and its serial number. Only
        /// readings with mgdl above zero reach the view, and they are flagged false, unlike the
        /// stored readings replayed by LoadStore.
        /// </summary>
        private async void CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            Console.WriteLine("Recieving Verio Reponse");
            VerioHelper.GlucoseReadingRx rx = await VerioHelper.parseMessage(e.Value, this, deviceSerialNumber);
            if (rx != null && rx.mgdl > 0)
                deviceView.AddCapturedViewData(rx, false);
            Console.WriteLine("Reponse Verio Parsed");
        }
        /// <summary>
        /// Reads the standard Device Information service's Serial Number String characteristic and
        /// decodes it as UTF-8. Any failure, such as a missing service, is sent to the error
        /// tracker and swallowed, and deviceSerialNumber keeps its previous value.
        /// </summary>
        private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
        {
            try
            {
                GattService? deviceInformationService = await bleDevice.Gatt.GetPrimaryServiceAsync(new Guid("0000180A-0000-1000-8000-00805F9B34FB"));
                GattCharacteristic? serialNumberCharacteristic = await deviceInformationService.GetCharacteristicAsync(new Guid("00002A25-0000-1000-8000-00805F9B34FB"));
                var serialNumber = await serialNumberCharacteristic.ReadValueAsync();
                deviceSerialNumber = Encoding.UTF8.GetString(serialNumber);
                viewPage.ChangeStatus($"{StatusHandler.Strings.Connected.Value}: {deviceSerialNumber}", false);
            }
            catch (Exception ex)
            {
                RALNEVEX.VSAppCenter.TrackError(ex, new Dictionary<string, string>());
            }
        }
        /// <summary>
        /// Tears down the session. It unsubscribes both handlers, drops both characteristics,
        /// resets VerioHelper's shared record counters and stops RunActions.
        /// </summary>
        public async void GattServerDisconnected(object sender, EventArgs e)
        {
            viewPage.ChangeStatus(StatusHandler.Strings.Disconnected, false);
            BluetoothDevice? bleDevice = sender as BluetoothDevice;
            try
            {
                if (bleDevice != null) { bleDevice.GattServerDisconnected -= GattServerDisconnected; }
            }
            catch (Exception)
            {
            }
            if (notifyWriter != null)
            {
                notifyWriter.CharacteristicValueChanged -= CharacteristicValueChanged;
            }
            notifyWriter = null;
            commandWriter = null;
            VerioHelper.last_request_record = 0;
            VerioHelper.last_received_record = 0;
            VerioHelper.highest_record_number = -1;
            VerioHelper.number_of_records = -1;
            stopActions = true;
            // 600 ms is longer than the 500 ms poll in RunActions, so by the status change that
            // loop has normally seen stopActions.
            await Task.Delay(600);
            if (isPairing)
            {
                viewPage.ChangeStatus(StatusHandler.Strings.PairSuccess, false);
            } else
            {
                viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            }
            MonitorForUpdateInfo? x = (monitorForUpdateInfo.Where((item, index) => item.monitorForUpdateTask != null && item.bleDeviceId == bleDevice.Gatt.Device.Id)).FirstOrDefault();
            if (x != null)
            {
                // Lets MonitorForUpdate run DoIt again when it next sees the link connected.
                x.lastConnectionStatus = false;
            }
        }
        /// <summary>
        /// Waits for Bluetooth and lets the user pick a device, rejecting names without a supported
        /// prefix. It then starts notifications on the Verio service and polls the paired list
        /// every second until a matching meter appears. Success is shown only if that paired meter
        /// is connected; other paths end in WrongDeviceSelected or SomethingWrong.
        /// </summary>
        public override async Task StartPairing()
        {
            Boolean isSamsung = false;
            if (DeviceInfo.Manufacturer.ToLower() == "samsung")
            {
                isSamsung = true;
            }
            Boolean availability = false;
            // Polls every 500 ms with no limit; nothing below runs until Bluetooth reports itself
            // available.
            while (availability == false)
            {
                viewPage.ChangeStatus(StatusHandler.Strings.CheckingBluetooth, true);
                availability = await Bluetooth.GetAvailabilityAsync();
                await Task.Delay(500);
            }
            await Task.Delay(1000);
            viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            var options = new RequestDeviceOptions
            {
                AcceptAllDevices = true
            };
            BluetoothDevice? bleDevice = await Bluetooth.RequestDeviceAsync(options);
            if (bleDevice != null)
            {
                if (SupportedPrefixes().Any(y => bleDevice.Name.ToLower().StartsWith(y)))
                {
                    bool connected = bleDevice.Gatt.IsConnected;
                    viewPage.ChangeStatus(StatusHandler.Strings.Pairing, true);
                    List<GattService> services = await bleDevice.Gatt.GetPrimaryServicesAsync(new Guid("af9df7a1-e595-11e3-96b4-0002a5d5c51b"));
                    GattService? serv = services.FirstOrDefault();
                    if (serv != null)
                    {
                        await Task.Delay(800);
                        notifyWriter = await serv.GetCharacteristicAsync(new Guid("af9df7a3-e595-11e3-96b4-0002a5d5c51b"));
                        await notifyWriter.StartNotificationsAsync();
                        // On Samsung devices this second 800 ms wait is skipped.
                        if (isSamsung == false)
                            await Task.Delay(800);
                        BluetoothDevice? paired = null;
                        while (paired == null)
                        {
                            availability = false;
                            while (availability == false)
                            {
                                availability = await Bluetooth.GetAvailabilityAsync();
                            }
                            var pair = await Bluetooth.GetPairedDevicesAsync();
                            // Takes the first paired device whose lower-cased name matches a
                            // prefix. This need not be the device picked above.
                            paired = pair.Where(x => SupportedPrefixes().Any(y => x.Name?.ToLower().StartsWith(y) == true)).FirstOrDefault();
                            await Task.Delay(1000);
                        }
                        if (paired.Gatt.IsConnected)
                        {
                            await Task.Delay(800);
                            viewPage.ChangeStatus(StatusHandler.Strings.PairSuccess, false);
                            await Task.Delay(1000);
                            return;
                        }
                    }
                } else
                {
                    viewPage.ChangeStatus(StatusHandler.Strings.WrongDeviceSelected, true);
                    await Task.Delay(1000);
                    return;
                } 
            }
            viewPage.ChangeStatus(StatusHandler.Strings.SomethingWrong, true);
            await Task.Delay(1000);
        }
        private bool actionsRunning { get; set; }
        public Queue<QueueActionItem> actionQueue = new Queue<QueueActionItem>();
        /// <summary>
        /// One queued command: the write to run and the two flags that RunActions copies into
        /// waitingForACK and waitingForData when it sends it. The description is only stored.
        /// </summary>
        public class QueueActionItem
        {
            public Func<Task> action { get; set; }
            public string description { get; set; }
            public bool waitForACK { get; set; }
            public bool waitForData { get; set; }
        }
        /// <summary>
        /// Enqueues under the queue lock. Nothing is awaited, so the returned task is already
        /// complete.
        /// </summary>
        public async Task AddToQueue(Func<Task> action, String description, bool waitForACK, bool waitForData)
        {
            var queueItem = new QueueActionItem();
            queueItem.action = action;
            queueItem.description = description;
            queueItem.waitForACK = waitForACK;
            queueItem.waitForData = waitForData;
            lock (actionQueue)
            {
                actionQueue.Enqueue(queueItem);
            }
        }
        /// <summary>
        /// Every 500 ms, while both waiting flags are false, it dequeues one item, sets the flags
        /// from it and starts its action. When stopActions becomes true, it clears the flags and
        /// swaps in an empty queue under the lock, so commands left from a closed connection are
        /// dropped.
        /// </summary>
        public async Task RunActions()
        {
            stopActions = false;
            while (stopActions == false)
            {
                if (!waitingForData && !waitingForACK)
                {
                    QueueActionItem? actionItem = null;
                    lock (actionQueue)
                    {
                        if (actionQueue.Count > 0)
                        {
                            // The flags are set in the same lock as the dequeue, so the next poll
                            // already sees this command as pending.
                            actionItem = actionQueue.Dequeue();
                            waitingForData = actionItem.waitForData;
                            waitingForACK = actionItem.waitForACK;
                        }
                    }
                    if (actionItem != null)
                    {
                        // The action runs as a separate task that is not awaited, so a failed write
                        // faults only that task. Order between commands comes only from the
                        // waiting flags.
                        Task t = Task.Run(actionItem.action);
                    }
                }
                await Task.Delay(500);
            }
            lock (actionQueue)
            {
                waitingForData = false;
                waitingForACK = false;
                actionQueue = new Queue<QueueActionItem>();
            }
        }
    }
}

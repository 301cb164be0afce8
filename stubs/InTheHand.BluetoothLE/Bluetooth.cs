// Stand-in for InTheHand.BluetoothLE (namespace InTheHand.Bluetooth): only the members the app
// calls, over meters simulated from a hand-written JSON file (see stubs/devices.json). A meter
// advertises while in range, accepts a connection, answers writes and subscriptions by its
// script, becomes paired when the app first writes to or subscribes to a protected
// characteristic, and disconnects by itself a set time after its last exchange.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace InTheHand.Bluetooth
{
    public static class Bluetooth
    {
        static readonly List<BluetoothDevice> meters = new List<BluetoothDevice>();
        static Timer advertiser;

        /// <summary>Whether the phone's Bluetooth is on.</summary>
        public static bool IsAvailable { get; set; } = true;

        /// <summary>Set by the phone: shows the in-range meters as a picker and returns the one tapped, or null.</summary>
        public static Func<IReadOnlyList<BluetoothDevice>, Task<BluetoothDevice>> DevicePicker { get; set; }

        public static event EventHandler<BluetoothAdvertisingEvent> AdvertisementReceived;

        static string bondsFile;

        /// <summary>
        /// The simulated world: the meters of a devices file (it replaces any loaded before). The
        /// phone keeps the meters it has paired with (bonds) in bondsFile, when one is given.
        /// </summary>
        public static IReadOnlyList<BluetoothDevice> Load(string file, string bondsFile = null)
        {
            var world = JsonConvert.DeserializeObject<SimulatedWorld>(File.ReadAllText(file));
            Bluetooth.bondsFile = bondsFile;
            var bonded = bondsFile != null && File.Exists(bondsFile) ? File.ReadAllLines(bondsFile) : new string[0];
            lock (meters)
            {
                meters.Clear();
                meters.AddRange(world.Meters.Select(m => new BluetoothDevice(m)));
                foreach (var m in meters.Where(m => bonded.Contains(m.Id)))
                    m.Meter.Paired = true;
                return meters.ToList();
            }
        }

        internal static void Bonded(BluetoothDevice meter)
        {
            if (bondsFile != null)
                lock (meters) File.AppendAllLines(bondsFile, new[] { meter.Id });
        }

        static List<BluetoothDevice> InRange()
        {
            lock (meters) return meters.Where(m => m.Meter.InRange).ToList();
        }

        public static Task<bool> GetAvailabilityAsync() => Task.FromResult(IsAvailable);

        public static Task<IReadOnlyCollection<BluetoothDevice>> GetPairedDevicesAsync()
        {
            lock (meters) return Task.FromResult<IReadOnlyCollection<BluetoothDevice>>(meters.Where(m => m.Meter.Paired).ToList());
        }

        public static async Task<BluetoothDevice> RequestDeviceAsync(RequestDeviceOptions options)
        {
            var found = InRange();
            if (DevicePicker != null)
                return await DevicePicker(found);
            return found.FirstOrDefault();
        }

        /// <summary>Starts an LE scan: every in-range meter that is not connected advertises once a second.</summary>
        public static Task<BluetoothLEScan> RequestLEScanAsync()
        {
            lock (meters)
            {
                advertiser ??= new Timer(_ => Advertise(), null, 0, 1000);
            }
            return Task.FromResult(new BluetoothLEScan());
        }

        static void Advertise()
        {
            foreach (var m in InRange().Where(m => !m.Gatt.IsConnected))
                AdvertisementReceived?.Invoke(null, new BluetoothAdvertisingEvent(m));
        }
    }

    public class BluetoothLEScan
    {
    }

    public class RequestDeviceOptions
    {
        public bool AcceptAllDevices { get; set; }
    }

    public class BluetoothAdvertisingEvent : EventArgs
    {
        internal BluetoothAdvertisingEvent(BluetoothDevice device) { Device = device; }
        public BluetoothDevice Device { get; }
    }

    public struct BluetoothUuid
    {
        readonly Guid value;
        BluetoothUuid(Guid value) { this.value = value; }
        public static implicit operator BluetoothUuid(Guid guid) => new BluetoothUuid(guid);
        public static implicit operator Guid(BluetoothUuid uuid) => uuid.value;
    }

    public class BluetoothDevice
    {
        internal SimulatedMeter Meter { get; }
        internal readonly object Sync = new object();
        Timer idleTimer;
        Task notifications = Task.CompletedTask;

        internal BluetoothDevice(SimulatedMeter meter)
        {
            Meter = meter;
            Gatt = new RemoteGattServer(this);
        }

        public string Id => Meter.Id;
        public string Name => Meter.Name;
        /// <summary>For a test: the meter comes into range or leaves it.</summary>
        public bool InRange { get => Meter.InRange; set => Meter.InRange = value; }
        public RemoteGattServer Gatt { get; }

        public event EventHandler GattServerDisconnected;
        public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

        public class ConnectionChangedEventArgs : EventArgs
        {
            public string NewState { get; set; }
            public string BLEDeviceId { get; set; }
        }

        internal void RaiseConnectionChanged(string state)
        {
            ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs { NewState = state, BLEDeviceId = Id });
        }

        internal void RaiseDisconnected() => GattServerDisconnected?.Invoke(this, EventArgs.Empty);

        /// <summary>Every request of the app's restarts the meter's own disconnect countdown.</summary>
        internal void Exchanged()
        {
            if (Meter.DisconnectAfterMs <= 0)
                return;
            lock (Sync)
            {
                idleTimer?.Dispose();
                idleTimer = new Timer(_ =>
                {
                    if (Gatt.IsConnected)
                    {
                        Gatt.Disconnect();
                        LetGo();
                    }
                }, null, Meter.DisconnectAfterMs, Timeout.Infinite);
            }
        }

        internal void Protected(SimulatedCharacteristic c)
        {
            if (c.Protected && !Meter.Paired)
            {
                Meter.Paired = true;
                Bluetooth.Bonded(this);
            }
        }

        /// <summary>A bonded meter that let the link go comes back to the phone by itself, if its file says so.</summary>
        internal void LetGo()
        {
            if (Meter.ReconnectAfterMs > 0 && Meter.Paired)
                Task.Delay(Meter.ReconnectAfterMs).ContinueWith(_ => Gatt.ConnectAsync());
        }

        /// <summary>Notifications go out one after another, each after the exchange that caused it.</summary>
        internal void Notify(IEnumerable<SimulatedNotification> toSend, GattService service)
        {
            lock (Sync)
            {
                foreach (var n in toSend.ToList())
                {
                    notifications = notifications.ContinueWith(async _ =>
                    {
                        await Task.Delay(Meter.NotifyDelayMs);
                        if (!Gatt.IsConnected)
                            return;
                        service.Characteristic(n.Characteristic)?.Raise(Hex.Parse(n.Value));
                    }).Unwrap();
                }
            }
        }

        public override string ToString() => Name;
    }

    public class RemoteGattServer
    {
        readonly BluetoothDevice device;
        internal RemoteGattServer(BluetoothDevice device) { this.device = device; }

        public BluetoothDevice Device => device;
        public bool IsConnected { get; private set; }

        public Task ConnectAsync()
        {
            if (!device.Meter.InRange)
                return Task.FromException(new InvalidOperationException(device.Name + " is out of range"));
            if (!IsConnected)
            {
                device.RaiseConnectionChanged("Connecting");
                IsConnected = true;
                device.Exchanged();
                device.RaiseConnectionChanged("Connected");
            }
            return Task.CompletedTask;
        }

        public void Disconnect()
        {
            if (!IsConnected)
                return;
            device.RaiseConnectionChanged("Disconnecting");
            IsConnected = false;
            // A bonded meter keeps its subscriptions across connections, as BLE bonds do.
            if (!device.Meter.Paired)
                foreach (var s in device.Meter.Services)
                    foreach (var c in s.Characteristics)
                        c.Notifying = false;
            device.RaiseConnectionChanged("Disconnected");
            device.RaiseDisconnected();
        }

        /// <summary>Looking up a service connects first, as the platform does for GATT access.</summary>
        GattService Service(Guid uuid)
        {
            if (!IsConnected)
                ConnectAsync().GetAwaiter().GetResult();
            device.Exchanged();
            var s = device.Meter.Services.FirstOrDefault(x => x.Uuid == uuid);
            return s == null ? null : new GattService(device, s);
        }

        public Task<GattService> GetPrimaryServiceAsync(BluetoothUuid service) => Task.FromResult(Service(service));

        public Task<List<GattService>> GetPrimaryServicesAsync(BluetoothUuid? service = null)
        {
            if (service == null)
                return Task.FromResult(device.Meter.Services.Select(s => Service(s.Uuid)).ToList());
            var one = Service(service.Value);
            return Task.FromResult(one == null ? new List<GattService>() : new List<GattService> { one });
        }
    }

    public class GattService
    {
        internal readonly BluetoothDevice Device;
        internal readonly SimulatedService Service;
        readonly Dictionary<Guid, GattCharacteristic> characteristics = new Dictionary<Guid, GattCharacteristic>();

        internal GattService(BluetoothDevice device, SimulatedService service)
        {
            Device = device;
            Service = service;
        }

        internal GattCharacteristic Characteristic(Guid uuid)
        {
            lock (characteristics)
            {
                if (!characteristics.TryGetValue(uuid, out var c))
                {
                    var simulated = Service.Characteristics.FirstOrDefault(x => x.Uuid == uuid);
                    if (simulated == null)
                        return null;
                    c = simulated.Handle ??= new GattCharacteristic(this, simulated);
                    characteristics[uuid] = c;
                }
                return c;
            }
        }

        public Task<GattCharacteristic> GetCharacteristicAsync(BluetoothUuid characteristic)
        {
            Device.Exchanged();
            return Task.FromResult(Characteristic(characteristic));
        }
    }

    public class GattCharacteristic
    {
        readonly GattService service;
        readonly SimulatedCharacteristic simulated;

        internal GattCharacteristic(GattService service, SimulatedCharacteristic simulated)
        {
            this.service = service;
            this.simulated = simulated;
        }

        public byte[] Value { get; private set; }

        public event EventHandler<GattCharacteristicValueChangedEventArgs> CharacteristicValueChanged;

        void Connected()
        {
            if (!service.Device.Gatt.IsConnected)
                throw new InvalidOperationException(service.Device.Name + " is not connected");
            service.Device.Exchanged();
        }

        public Task<byte[]> ReadValueAsync()
        {
            Connected();
            Value = Hex.Parse(simulated.Value ?? "");
            return Task.FromResult(Value);
        }

        public Task WriteValueWithResponseAsync(byte[] value)
        {
            Connected();
            service.Device.Protected(simulated);
            var replies = new List<SimulatedNotification>();
            if (simulated.AckWrites != null)
                replies.Add(simulated.AckWrites);
            var answer = simulated.OnWrite?.FirstOrDefault(w => Hex.Format(Hex.Parse(w.Key)) == Hex.Format(value)).Value;
            if (answer != null)
                replies.AddRange(answer);
            service.Device.Notify(replies, service);
            return Task.CompletedTask;
        }

        public Task StartNotificationsAsync()
        {
            Connected();
            service.Device.Protected(simulated);
            simulated.Notifying = true;
            if (simulated.OnSubscribe != null)
                service.Device.Notify(simulated.OnSubscribe, service);
            return Task.CompletedTask;
        }

        internal void Raise(byte[] value)
        {
            if (!simulated.Notifying)
                return;
            Value = value;
            CharacteristicValueChanged?.Invoke(this, new GattCharacteristicValueChangedEventArgs(value));
        }
    }

    public class GattCharacteristicValueChangedEventArgs : EventArgs
    {
        public GattCharacteristicValueChangedEventArgs(byte[] value) { Value = value; }
        public byte[] Value { get; }
    }

    static class Hex
    {
        public static byte[] Parse(string hex) => Convert.FromHexString(new string(hex.Where(Uri.IsHexDigit).ToArray()));
        public static string Format(byte[] bytes) => Convert.ToHexString(bytes);
    }

    // The devices file, as written by hand.
    class SimulatedWorld
    {
        public List<SimulatedMeter> Meters { get; set; } = new List<SimulatedMeter>();
    }

    class SimulatedMeter
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public bool Paired { get; set; }
        public bool InRange { get; set; } = true;
        /// <summary>The meter drops the link this long after its last exchange (0: never).</summary>
        public int DisconnectAfterMs { get; set; } = 3000;
        public int NotifyDelayMs { get; set; } = 20;
        /// <summary>A bonded meter connects to the phone again this long after it let the link go (0: never).</summary>
        public int ReconnectAfterMs { get; set; }
        public List<SimulatedService> Services { get; set; } = new List<SimulatedService>();
    }

    class SimulatedService
    {
        public Guid Uuid { get; set; }
        public List<SimulatedCharacteristic> Characteristics { get; set; } = new List<SimulatedCharacteristic>();
    }

    class SimulatedCharacteristic
    {
        public Guid Uuid { get; set; }
        /// <summary>Readable value, hex.</summary>
        public string Value { get; set; }
        /// <summary>Writing to or subscribing to it pairs the meter.</summary>
        public bool Protected { get; set; }
        /// <summary>What the meter notifies when notifications start.</summary>
        public List<SimulatedNotification> OnSubscribe { get; set; }
        /// <summary>For each exact byte string written (hex), the notifications sent back.</summary>
        public Dictionary<string, List<SimulatedNotification>> OnWrite { get; set; }
        /// <summary>A notification sent back for every write, before any scripted answer.</summary>
        public SimulatedNotification AckWrites { get; set; }
        [JsonIgnore] public bool Notifying { get; set; }
        [JsonIgnore] public GattCharacteristic Handle { get; set; }
    }

    class SimulatedNotification
    {
        /// <summary>The characteristic it arrives on (same service).</summary>
        public Guid Characteristic { get; set; }
        public string Value { get; set; }
    }
}

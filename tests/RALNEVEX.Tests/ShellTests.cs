using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using InTheHand.Bluetooth;
using RALNEVEX.BLEDevices;
using Xunit;

namespace RALNEVEX.Tests
{
    public class ShellTests
    {
        [Fact]
        public void TheStatusBlinksOnlyWhileItShouldAndStopsAfterDispose()
        {
            var status = new StatusHandler();
            var seen = new ConcurrentQueue<double>();
            status.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(StatusHandler.StatusOpacity)) seen.Enqueue(status.StatusOpacity); };

            Thread.Sleep(1600);
            Assert.Empty(seen);

            status.ShouldBlink = true;
            World.Until(() => seen.Contains(0.0) && seen.Contains(1.0), 5);

            status.ShouldBlink = false;
            Thread.Sleep(800);
            Assert.Equal(1, status.StatusOpacity);
            status.ShouldBlink = true;
            status.Dispose();
            seen.Clear();
            Thread.Sleep(1600);
            Assert.Empty(seen);
        }

        /// <summary>A device that only counts the meters the listener hands it.</summary>
        class CountingDevice : BLEDevice
        {
            public readonly ConcurrentQueue<string> Handed = new ConcurrentQueue<string>();
            public CountingDevice() : base(null) { }
            public override string BLEDeviceType() => "Counting";
            public override List<string> SupportedPrefixes() => new List<string> { "fora premium" };
            public override Task ConnectBLE(BluetoothDevice bleDevice) { Handed.Enqueue(bleDevice.Name); return Task.CompletedTask; }
            public override Task StartListeningForSerialNumber(BluetoothDevice bleDevice) => Task.CompletedTask;
            public override Task StartPairing() => Task.CompletedTask;
        }

        [Fact]
        public void TheListenerHandsAMatchingMeterOnceAndAfterResetToNobody()
        {
            World.Fresh(World.Meter("FORA PREMIUM V10"), World.Meter("ReliOn 0C21"));
            var device = new CountingDevice();

            Listener.TryAddDevice(device);
            Thread.Sleep(2500);
            Assert.Equal(new[] { "FORA PREMIUM V10" }, device.Handed);

            Listener.Reset();
            Thread.Sleep(1500);
            Assert.Single(device.Handed);
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using InTheHand.Bluetooth;

namespace RALNEVEX.BLEDevices
{
    /// <summary>
    /// The base of every meter's Device: what each one does its own way is abstract, and what a
    /// meter needs no more than the system for is done here.
    /// </summary>
    public abstract class BLEDevice
    {
        public enum ViewMode
        {
            Connecting,
            Pairing
        }

        /// <summary>The view that shows this meter's status and readings.</summary>
        protected IBLEDevice viewPage;

        protected BLEDevice(IBLEDevice viewPage)
        {
            this.viewPage = viewPage;
        }

        public abstract string BLEDeviceType();

        public abstract List<string> SupportedPrefixes();

        /// <summary>Whether the system has paired a meter whose name starts with one of the prefixes.</summary>
        public virtual async Task<bool> IsAnyPaired()
        {
            return (await Bluetooth.GetPairedDevicesAsync()).Any(d => SupportedPrefixes().Any(p => d.Name?.ToLower().StartsWith(p) == true));
        }

        /// <summary>Waits until Bluetooth is on, then hands this device to the listener.</summary>
        public virtual async Task StartListening()
        {
            while (!await Bluetooth.GetAvailabilityAsync())
            {
                viewPage.ChangeStatus(StatusHandler.Strings.CheckingBluetooth, true);
                await Task.Delay(500);
            }
            viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
            Listener.TryAddDevice(this);
        }

        public abstract Task ConnectBLE(BluetoothDevice bleDevice);

        public virtual async Task ConnectBLE(List<BluetoothDevice> bleDevices)
        {
            foreach (BluetoothDevice bleDevice in bleDevices.ToList())
                await ConnectBLE(bleDevice);
        }

        public abstract Task StartListeningForSerialNumber(BluetoothDevice bleDevice);

        public abstract Task StartPairing();

        /// <summary>Called when the view goes away; a device that keeps a connection task ends it here.</summary>
        public virtual void CancelConnectTask()
        {
        }
    }
}

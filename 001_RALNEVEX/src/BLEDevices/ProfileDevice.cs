using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;

namespace RALNEVEX.BLEDevices
{
    /// <summary>
    /// A meter that speaks a Bluetooth SIG health profile: the listener hands it over, its serial
    /// number is read first (Device Information 180A), then its measurement characteristic is
    /// subscribed and every notification decoded by the meter's own class. Pairing subscribes too
    /// (the characteristic is protected) and is recorded by device type once the meter lets go.
    /// </summary>
    public abstract class ProfileDevice : BLEDevice
    {
        public bool isPairing = false;
        private bool isAssigning = false;
        public string deviceSerialNumber { get; internal set; }

        protected ProfileDevice(IBLEDevice viewPage) : base(viewPage)
        {
        }

        protected abstract Guid MeasurementService { get; }
        protected abstract Guid MeasurementCharacteristic { get; }

        /// <summary>Decodes one measurement notification and hands it to the view.</summary>
        protected abstract void Measurement(byte[] value);

        /// <summary>What the meter needs after its serial number and before its measurements.</summary>
        protected virtual Task Prepare(BluetoothDevice bleDevice) => Task.CompletedTask;

        /// <summary>The Serial Number String (2A25) as UTF-8.</summary>
        protected virtual async Task<string> ReadSerialNumber(BluetoothDevice bleDevice)
        {
            return Encoding.UTF8.GetString(await Read(bleDevice, "180A", "2A25"));
        }

        protected static Guid Uuid16(string shortUuid) => new Guid("0000" + shortUuid + "-0000-1000-8000-00805f9b34fb");

        protected static async Task<GattCharacteristic> Characteristic(BluetoothDevice bleDevice, string service, string characteristic)
        {
            GattService gs = await bleDevice.Gatt.GetPrimaryServiceAsync(Uuid16(service));
            return await gs.GetCharacteristicAsync(Uuid16(characteristic));
        }

        protected static async Task<byte[]> Read(BluetoothDevice bleDevice, string service, string characteristic)
        {
            return await (await Characteristic(bleDevice, service, characteristic)).ReadValueAsync();
        }

        public override async Task<bool> IsAnyPaired()
        {
            return Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(BLEDeviceType());
        }

        public void StopListening()
        {
        }

        public override async Task ConnectBLE(BluetoothDevice bleDevice)
        {
            if (bleDevice.Gatt.IsConnected)
                return;
            bleDevice.GattServerDisconnected -= GattServerDisconnected;
            bleDevice.GattServerDisconnected += GattServerDisconnected;
            try
            {
                await bleDevice.Gatt.ConnectAsync();
                deviceSerialNumber = await ReadSerialNumber(bleDevice);
                viewPage.ChangeStatus(StatusHandler.Strings.Connected.Value + ": " + deviceSerialNumber, false);
                if (isAssigning)
                    return;
                await Prepare(bleDevice);
                GattCharacteristic measurement = await (await bleDevice.Gatt.GetPrimaryServiceAsync(MeasurementService)).GetCharacteristicAsync(MeasurementCharacteristic);
                measurement.CharacteristicValueChanged -= CharacteristicValueChanged;
                measurement.CharacteristicValueChanged += CharacteristicValueChanged;
                await measurement.StartNotificationsAsync();
            }
            catch (Exception ex)
            {
                VSAppCenter.TrackError(ex, new Dictionary<string, string>());
            }
        }

        private void CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            if (isPairing)
                return;
            try
            {
                Measurement(e.Value);
            }
            catch (Exception ex)
            {
                VSAppCenter.TrackError(ex, new Dictionary<string, string>());
            }
        }

        /// <summary>After pairing, the meter counts as paired only if the system lists it so.</summary>
        private async void GattServerDisconnected(object sender, EventArgs e)
        {
            BluetoothDevice bleDevice = (BluetoothDevice)sender;
            bleDevice.GattServerDisconnected -= GattServerDisconnected;
            viewPage.ChangeStatus(StatusHandler.Strings.Disconnected, false);
            if (!isPairing)
            {
                viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
                return;
            }
            if ((await Bluetooth.GetPairedDevicesAsync()).Any(x => x.Id == bleDevice.Id))
            {
                if (!Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(BLEDeviceType()))
                    Dal.BLEPairedDeviceStore.SaveChanges(new BLEPairedDevice { bleDeviceType = BLEDeviceType() });
                viewPage.ChangeStatus(StatusHandler.Strings.PairSuccess, false);
            }
            else
            {
                viewPage.ChangeStatus(StatusHandler.Strings.SomethingWrong, false);
            }
        }

        public override async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            isAssigning = true;
            StartListening();
        }

        public override async Task StartPairing()
        {
            isPairing = true;
            StartListening();
        }

        /// <summary>A capture time for the list: CaptureDateTime's display format.</summary>
        protected static string Shown(DateTime dateTime) => dateTime.ToString(MainPageOriginal.DateTimeDisplayFormat);

        /// <summary>The SIG Date Time at index i (year LE, month, day, hour, minute, second), or null when it is no real date.</summary>
        protected static DateTime? DateTimeAt(byte[] v, int i)
        {
            try
            {
                return new DateTime(BitConverter.ToUInt16(v, i), v[i + 2], v[i + 3], v[i + 4], v[i + 5], v[i + 6]);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>IEEE-11073 16-bit SFLOAT: 4-bit signed exponent, 12-bit signed mantissa.</summary>
        protected static double SFloat(byte[] v, int i)
        {
            int raw = BitConverter.ToUInt16(v, i);
            return Scaled((raw & 0x0FFF) - ((raw & 0x0800) << 1), (raw >> 12) - ((raw & 0x8000) >> 11));
        }

        /// <summary>IEEE-11073 32-bit FLOAT: 8-bit signed exponent, 24-bit signed mantissa.</summary>
        protected static double Float(byte[] v, int i)
        {
            int mantissa = v[i] | (v[i + 1] << 8) | (v[i + 2] << 16);
            return Scaled(mantissa - ((mantissa & 0x800000) << 1), (sbyte)v[i + 3]);
        }

        private static double Scaled(int mantissa, int exponent)
        {
            return Math.Round(mantissa * Math.Pow(10, exponent), Math.Max(0, -exponent));
        }
    }
}

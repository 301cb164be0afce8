using InTheHand.Bluetooth;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RALNEVEX.BLEDevices
{
    /// <summary>
    /// This is the common interface that all BLE Devices must implement
    /// </summary>
    public interface IBLEDevice
    {
        /// <summary>
        /// Returns a list of all option prefixes that are supported by the ble device
        /// </summary>
        List<string> SupportedPrefixes();

        /// <summary>
        /// Method which forms the connection with the device
        /// </summary>
        /// <remarks>
        /// Should only be called by StateMachine, not directly by a device.
        /// </remarks>
        /// <param name="bleDevice">Most basic form of device containing info of a bluetooth device</param>
        Task ConnectBLE(BluetoothDevice bleDevice);

        /// <summary>
        /// Called by StateMachine if the device needs to be paired with
        /// </summary>
        Task StartPairing();

        /// <summary>
        /// Called by the main class when it needs to change the displayed status.
        /// </summary>
        /// <param name="status">The status to be shown</param>
        Task ChangeStatus(string status, bool shouldBlink);

        /// <summary>
        /// Overload that takes a predefined status value from StatusHandler instead of free text.
        /// </summary>
        Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink);

        /// <summary>
        /// Guaranteed way that this device releases ownership of plugins and anything that may hold up an Application Exit
        /// </summary>
        Task Dispose();

        /// <summary>
        /// Start Listenining for the device's serial number
        /// </summary>
        /// <param name="bleDevice">bleDevice containing the serial number in the Manufacturer Data</param>
        Task StartListeningForSerialNumber(BluetoothDevice bleDevice);

        /// <summary>
        /// Gets this device's serial number which should have been set by StartListeningForSerialNumber
        /// </summary>
        /// <returns>this device's serial number</returns>
        string GetSerialNumber();

        /// <summary>
        /// Start the process of the BLEDevice beginning to read it's data
        /// </summary>
        Task StartUploadProcess();

        /// <summary>
        /// Get the BLEDevice's human readable device name
        /// </summary>
        /// <returns>Human readable device name</returns>
        string BLEDeviceType();

        /// <summary>
        /// Switches between the device's view mode (base on links or serial number/start upload button/ etc)
        /// </summary>
        /// <param name="viewMode">The mode to switch to</param>
        Task SwitchViewMode(BLEDevice.ViewMode viewMode);
    }
}

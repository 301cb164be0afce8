using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RALNEVEX.BLEDevices.ChoiceMMedMD300CI218 {

    /// <summary>
    /// The pulse oximeter: Pulse Oximeter service 1822, spot-check measurement 2A5E (flags, SpO2
    /// and pulse rate as SFLOAT, a timestamp when flag bit 0 is set).
    /// </summary>
    public class Device : ProfileDevice {

        private DeviceView deviceView;

        public Device(DeviceView deviceView) : base(deviceView) {
            this.deviceView = deviceView;
        }

        public override string BLEDeviceType() => "ChoiceMMedMD300CI218";

        public override List<string> SupportedPrefixes() => new List<string> { "md300" };

        protected override Guid MeasurementService => Uuid16("1822");
        protected override Guid MeasurementCharacteristic => Uuid16("2A5E");

        public async Task LoadStore() {
            foreach (DataModels.Models.ChoiceMMedMD300CI218 c in Dal.ChoiceMMedMD300CI218Store.GetAllPendingUploads()) {
                deviceView.AddCapturedViewData(new DeviceView.ViewData { SPo2 = c.SPo2, Pulse = c.Pulse, CaptureDateTime = c.CaptureDateTime, SerialNumber = c.SerialNumber }, true);
            }
        }

        protected override void Measurement(byte[] value) {
            DateTime? taken = (value[0] & 0x01) != 0 ? DateTimeAt(value, 5) : DateTime.Now;
            deviceView.AddCapturedViewData(new DeviceView.ViewData {
                SPo2 = SFloat(value, 1),
                Pulse = (int)SFloat(value, 3),
                CaptureDateTime = Shown(taken ?? DateTime.Now),
                SerialNumber = deviceSerialNumber
            }, false);
        }
    }
}

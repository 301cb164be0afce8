using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RALNEVEX.BLEDevices.IndieHealth51_102
{
    /// <summary>
    /// The scale: Weight Scale service 181D, Weight Measurement 2A9D (flag bit 0: pounds at
    /// 0.01 lb, else kilograms at 0.005 kg; bit 1: a timestamp follows).
    /// </summary>
    public class Device : ProfileDevice
    {
        private DeviceView deviceView;

        public Device(DeviceView deviceView) : base(deviceView)
        {
            this.deviceView = deviceView;
        }

        public override string BLEDeviceType() => "IndieHealth51_102";

        public override List<string> SupportedPrefixes() => new List<string> { "51-102" };

        protected override Guid MeasurementService => Uuid16("181D");
        protected override Guid MeasurementCharacteristic => Uuid16("2A9D");

        public async Task LoadStore()
        {
            foreach (DataModels.Models.IndieHealth51_102 w in Dal.IndieHealth51_102Store.GetAllPendingUploads())
            {
                deviceView.AddCapturedViewData(new DeviceView.ViewData { Weight = w.Weight, isLBS = w.isLBS, CaptureDateTime = w.CaptureDateTime, SerialNumber = w.SerialNumber }, true);
            }
        }

        protected override void Measurement(byte[] value)
        {
            bool pounds = (value[0] & 0x01) != 0;
            DateTime? taken = (value[0] & 0x02) != 0 ? DateTimeAt(value, 3) : DateTime.Now;
            deviceView.AddCapturedViewData(new DeviceView.ViewData
            {
                Weight = Math.Round(BitConverter.ToUInt16(value, 1) * (pounds ? 0.01 : 0.005), 3),
                isLBS = pounds,
                CaptureDateTime = Shown(taken ?? DateTime.Now),
                SerialNumber = deviceSerialNumber
            }, false);
        }
    }
}

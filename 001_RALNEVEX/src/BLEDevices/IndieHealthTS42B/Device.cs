using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IndieHealthTS42BModel = RALNEVEX.DataModels.Models.IndieHealthTS42B;

namespace RALNEVEX.BLEDevices.IndieHealthTS42B
{
    /// <summary>
    /// The thermometer: Health Thermometer service 1809, Temperature Measurement 2A1C (FLOAT;
    /// flag bit 0 Fahrenheit, bit 1 a timestamp follows, bit 2 a temperature type follows).
    /// </summary>
    public class Device : ProfileDevice
    {
        private DeviceView deviceView;

        public Device(DeviceView deviceView) : base(deviceView)
        {
            this.deviceView = deviceView;
        }

        public override string BLEDeviceType() => "IndieHealthTS42B";

        public override List<string> SupportedPrefixes() => new List<string> { "ts42b" };

        protected override Guid MeasurementService => Uuid16("1809");
        protected override Guid MeasurementCharacteristic => Uuid16("2A1C");

        public async Task LoadStore()
        {
            foreach (IndieHealthTS42BModel t in Dal.IndieHealthTS42BStore.GetAllPendingUploads())
            {
                deviceView.AddCapturedViewData(new DeviceView.ViewData { Temperature = t.Value, Unit = t.Unit, Source = t.Source, CaptureDateTime = t.CaptureDateTime, SerialNumber = t.SerialNumber }, true);
            }
        }

        protected override void Measurement(byte[] value)
        {
            byte flags = value[0];
            int next = 5;
            DateTime? taken = DateTime.Now;
            if ((flags & 0x02) != 0)
            {
                taken = DateTimeAt(value, next);
                next += 7;
            }
            deviceView.AddCapturedViewData(new DeviceView.ViewData
            {
                Temperature = Float(value, 1),
                Unit = (flags & 0x01) != 0 ? IndieHealthTS42BModel.MeasurementUnit.Farenheight : IndieHealthTS42BModel.MeasurementUnit.Celsius,
                Source = (flags & 0x04) != 0 ? (IndieHealthTS42BModel.MeasurementSource)value[next] : IndieHealthTS42BModel.MeasurementSource.Unknown,
                CaptureDateTime = Shown(taken ?? DateTime.Now),
                SerialNumber = deviceSerialNumber
            }, false);
        }
    }
}

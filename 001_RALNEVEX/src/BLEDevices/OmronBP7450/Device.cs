using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using InTheHand.Bluetooth;

namespace RALNEVEX.BLEDevices.OmronBP7450
{
	/// <summary>
	/// The Omron blood pressure monitor: serial number 2A23 as hex pairs, the phone's time written
	/// to 2A2B, battery 2A19, measurements from 2A35 in its 19-byte layout.
	/// </summary>
	public class Device : ProfileDevice
	{
		private DeviceView deviceView;

		public Device(DeviceView deviceView) : base(deviceView)
		{
			this.deviceView = deviceView;
		}

		public override string BLEDeviceType() => "OmronBP7450";

		public override List<string> SupportedPrefixes() => new List<string> { "blesmart", "bp7450" };

		protected override Guid MeasurementService => Uuid16("1810");
		protected override Guid MeasurementCharacteristic => Uuid16("2A35");

		public async Task LoadStore()
		{
			foreach (DataModels.Models.Omron o in Dal.OmronStore.GetAllPendingUploads())
			{
				deviceView.AddCapturedViewData(new DeviceView.ViewData
				{
					Systolic = o.Systolic,
					Diastolic = o.Diastolic,
					MeanArterialPressure = o.MeanArterialPressure,
					PulseRate = o.PulseRate,
					CaptureDateTime = o.CaptureDateTime,
					SerialNumber = o.SerialNumber,
					ErroredDate = o.ErroredDate
				}, true);
			}
		}

		protected override async Task<string> ReadSerialNumber(BluetoothDevice bleDevice)
		{
			return BitConverter.ToString(await Read(bleDevice, "180A", "2A23"));
		}

		protected override async Task Prepare(BluetoothDevice bleDevice)
		{
			DateTime now = DateTime.Now;
			GattCharacteristic time = await Characteristic(bleDevice, "1805", "2A2B");
			await time.WriteValueWithResponseAsync(new byte[]
			{
				(byte)now.Year, (byte)(now.Year >> 8), (byte)now.Month, (byte)now.Day, (byte)now.Hour, (byte)now.Minute, (byte)now.Second,
				(byte)(((int)now.DayOfWeek + 6) % 7 + 1), (byte)(now.Millisecond * 256 / 1000), 0x01
			});
			await (await Characteristic(bleDevice, "180F", "2A19")).StartNotificationsAsync();
		}

		protected override void Measurement(byte[] value)
		{
			if (value.Length != 19)
				return;
			DateTime? taken = DateTimeAt(value, 7);
			deviceView.AddCapturedViewData(new DeviceView.ViewData
			{
				Systolic = (int)SFloat(value, 1),
				Diastolic = (int)SFloat(value, 3),
				MeanArterialPressure = (int)SFloat(value, 5),
				PulseRate = (int)SFloat(value, 14),
				CaptureDateTime = Shown(taken ?? DateTime.Now),
				SerialNumber = deviceSerialNumber,
				ErroredDate = taken == null
			}, false);
		}
	}
}

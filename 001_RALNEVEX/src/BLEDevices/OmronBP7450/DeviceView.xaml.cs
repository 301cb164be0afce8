/*
 * Shows an Omron blood-pressure device panel that switches between a pairing frame and a connect
 * frame. It also keeps a list of captured readings that the XAML binds to through property-change
 * notifications. Readings arrive through AddCapturedViewData, are saved to OmronStore when it has
 * no item with the same date, and are shown in LVViewData. Once a paired device is found,
 * StartUploadProcess starts a background loop that polls the store every three seconds, submits
 * each pending record, marks successes as uploaded and removes them from the list on the main
 * thread. Dispose cancels the device connection, stops that loop and releases the status handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using InTheHand.Bluetooth;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RALNEVEX.BLEDevices.OmronBP7450
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DeviceView : ContentView, BLEDevices.IBLEDevice
	{
		Device device;
		private StatusHandler _statusHandler { get; set; }
		public StatusHandler statusHandler
		{
			get
			{
				return _statusHandler;
			}
			set
			{
				_statusHandler = value;
				OnPropertyChanged(nameof(statusHandler));
			}

		}

		/// <summary>
		/// BindingContext is set before InitializeComponent so the bindings resolve against this
		/// view. Init is started without being awaited, so the constructor can return before the
		/// view mode has been applied.
		/// </summary>
		public DeviceView(BLEDevice.ViewMode viewMode)
		{
			statusHandler = new StatusHandler();

			BindingContext = this;
			InitializeComponent();
			Init(viewMode);
		}

		public async Task Init(BLEDevice.ViewMode viewMode)
		{
			BindingContext = this;
			// Device is built with a reference to this view and must exist before SwitchViewMode
			// runs, because the connect path calls into it.
			device = new Device(this);
			SwitchViewMode(viewMode);
		}

		public async Task SwitchViewMode(BLEDevice.ViewMode viewMode)
		{
			// Any mode other than Connecting or Pairing leaves both frames as they were.
			switch (viewMode)
			{
				case BLEDevice.ViewMode.Connecting:
					await InitConnectViewMode();
					break;
				case BLEDevice.ViewMode.Pairing:
					await InitPairingViewMode();
					break;
			}
		}

		public async Task InitPairingViewMode()
		{
			IsConnectFrameVisible = false;
			IsPairFrameVisible = true;
			ChangeStatus(StatusHandler.Strings.ClickToPair, false);
		}
		
		public async Task InitConnectViewMode()
		{
			// Pairing state is cleared first. The connect frame is shown only when IsAnyPaired
			// returns true, and only in that case do listening, loading of the store and the
			// upload loop start.
			device.isPairing = false;

			IsPairFrameVisible = false;
			IsConnectFrameVisible = await device.IsAnyPaired();

			if (IsConnectFrameVisible)
			{
				device.StartListening();
				device.LoadStore();
				StartUploadProcess();
			}
		}

		public ObservableCollection<ViewData> LVViewData
		{
			get
			{
				if (_LVViewData == null)
				{
					_LVViewData = new ObservableCollection<ViewData>();
				}
				return _LVViewData;
			}
			set
			{
				_LVViewData = value;
			}
		}

		private ObservableCollection<ViewData> _LVViewData;

		/// <summary>
		/// Guards changes to LVViewData in AddCapturedViewData and RemoveCapturedValue.
		/// </summary>
		object LVViewDataLock = new object();

		public class ViewData
		{
			public int Systolic { get; set; }
			public int Diastolic { get; set; }
			public int PulseRate { get; set; }
			public int MeanArterialPressure { get; set; }
			public string CaptureDateTime { get; set; }
			public string SerialNumber { get; set; }
			public bool ErroredDate { get; set; }

			public string dSystolic
			{
				get
				{
					return Systolic.ToString();
				}
			}

			public string dDiastolic
			{
				get
				{
					return Diastolic.ToString();
				}
			}

			public string dPulseRate
			{
				get
				{
					return PulseRate.ToString();
				}
			}

			public string dMeanArterialPressure
			{
				get
				{
					return MeanArterialPressure.ToString();
				}
			}


			public string dCaptureDateTime
			{
				get
				{
					return CaptureDateTime;
				}
			}
		}

		/// <summary>
		/// A reading whose dCaptureDateTime already appears in the list is ignored. Otherwise it is
		/// saved when HasItemWithDate returns false, and it is shown if it was just saved or if
		/// isInitialLoad is true. Example: during initial load, a reading the store already has is
		/// shown without being saved again, but the same reading arriving later with isInitialLoad
		/// false is not shown.
		/// </summary>
		public void AddCapturedViewData(ViewData x, bool isInitialLoad)
		{
			lock (LVViewDataLock)
			{
				if (!LVViewData.Any(y => y.dCaptureDateTime == x.dCaptureDateTime))
				{
					bool _addToMainView = isInitialLoad;

					var d = new DataModels.Models.Omron()
					{
						Systolic = x.Systolic,
						Diastolic = x.Diastolic,
						MeanArterialPressure = x.MeanArterialPressure,
						PulseRate = x.PulseRate,
						CaptureDateTime = x.CaptureDateTime,
						SerialNumber = x.SerialNumber,
						ErroredDate = x.ErroredDate
					};

					if (!RALNEVEX.Dal.OmronStore.HasItemWithDate(d))
					{
						RALNEVEX.Dal.OmronStore.SaveChanges(d);

						_addToMainView = true;
					}

					if (_addToMainView == true)
					{
						LVViewData.Add(x);
						OnPropertyChanged(nameof(LVViewData));
					}
				}
			}
		}

		private bool _IsConnectFrameVisible { get; set; }
		public bool IsConnectFrameVisible
		{
			get
			{
				return _IsConnectFrameVisible;
			}
			set
			{
				_IsConnectFrameVisible = value;
				OnPropertyChanged(nameof(IsConnectFrameVisible));
			}
		}

		private bool _IsPairFrameVisible { get; set; }
		public bool IsPairFrameVisible
		{
			get
			{
				return _IsPairFrameVisible;
			}
			set
			{
				_IsPairFrameVisible = value;
				OnPropertyChanged(nameof(IsPairFrameVisible));
			}
		}

		public List<string> SupportedPrefixes()
		{
			return device.SupportedPrefixes();
		}

		public Task ConnectBLE(BluetoothDevice bleDevice)
		{
			throw new NotSupportedException();
		}

		public async Task ChangeStatus(string status, bool shouldBlink)
		{
			statusHandler.Status = status;
			statusHandler.ShouldBlink = shouldBlink;
		}

		/// <summary>
		/// Forwards the text of the Strings value to the string overload.
		/// </summary>
		public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
		{
			ChangeStatus(status.Value, shouldBlink);
		}

		public async Task Dispose()
		{
			device.CancelConnectTask();
			// Makes the upload loop exit once its current pass and delay finish.
			stopUploadProcess = true;

			statusHandler.Dispose();
			statusHandler = null;

			device = null;
		}

		public virtual Task StartPairing()
		{
			throw new NotSupportedException();
		}

		private void PairTapped(object sender, EventArgs e)
		{
			device.StartPairing();
		}

		bool stopUploadProcess = false;

		Task monitorForUploadTask;

		public async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
		{
			device.StartListeningForSerialNumber(bleDevice);
		}

		public string GetSerialNumber()
		{
			return device.deviceSerialNumber;
		}

		/// <summary>
		/// Matches on capture time, systolic and diastolic values together. Only the first match is
		/// removed, and nothing changes when none matches.
		/// </summary>
		public void RemoveCapturedValue(DataModels.Models.Omron y)
		{
			lock (LVViewDataLock)
			{
				var viewData = LVViewData.Where(x => x.CaptureDateTime == y.CaptureDateTime && x.Systolic == y.Systolic && x.Diastolic == y.Diastolic).FirstOrDefault();

				if (viewData != null)
				{
					LVViewData.Remove(viewData);
					OnPropertyChanged(nameof(LVViewData));
				}
			}
		}

		private async Task MonitorForUploadTask()
		{
			// Each pass reads all pending uploads and submits them one by one. A null or
			// unsuccessful response leaves the record pending, so the next pass 3000 ms later
			// sends it again. Any exception is reported and the loop carries on.
			while(stopUploadProcess == false)
			{
				try
				{
					var pendingRecords = RALNEVEX.Dal.OmronStore.GetAllPendingUploads();
					foreach (var pendingRecord in pendingRecords)
					{
						var request = new RestAPI.CRACRequest.OmronRequest()
						{
							CaptureDateTime = pendingRecord.CaptureDateTime,
							Systolic = pendingRecord.Systolic,
							Diastolic = pendingRecord.Diastolic,
							PulseRate = pendingRecord.PulseRate,
							SerialNumber = pendingRecord.SerialNumber,
							ErroredDate = pendingRecord.ErroredDate,
						};

						var response = await CRACMethods.SubmitOmron(request, Security.SOEURL);
						if(response != null && response.IsSuccess == true)
						{
							pendingRecord.IsUploaded = true;
							RALNEVEX.Dal.OmronStore.SaveChanges(pendingRecord);
							// The removal is marshalled to the main thread because LVViewData is
							// bound to the UI, and it happens only after the uploaded flag has
							// been saved.
							Xamarin.Forms.Device.BeginInvokeOnMainThread(() => RemoveCapturedValue(pendingRecord));
						}
					}
				}
				catch (Exception e)
				{
					VSAppCenter.TrackError(e, new Dictionary<string, string>());
				}

				await Task.Delay(3000);
			}

			// Clearing the handle lets StartUploadProcess start a new loop after this one has
			// ended.
			monitorForUploadTask = null;
		}

		public async Task StartUploadProcess()
		{
			// Keeps to one loop at a time, so a call made while the task handle is set does
			// nothing.
			if(monitorForUploadTask == null)
			{
				monitorForUploadTask = Task.Run(() => { return MonitorForUploadTask(); });
			}
		}

		public string BLEDeviceType()
		{
			return device.BLEDeviceType();
		}
	}
}

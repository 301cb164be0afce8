/*
 * Shows glucose-meter readings in a Bluetooth LE view and uploads them. The view creates a Device
 * helper that holds a reference back to the view. AddCapturedViewData skips readings whose capture
 * time is already listed, saves new ones to the local ReliOnPremierBLU store, and adds them to
 * LVViewData. In connecting mode, a background loop polls the store every three seconds for
 * pending uploads, submits each one, marks it uploaded and removes it from the list on the main
 * thread. Dispose stops the device listening and ends that loop by setting stopUploadProcess.
 */
using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RALNEVEX.BLEDevices.ReliOnPremierBLU
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceView : ContentView, IBLEDevice
    {
        private Device device;

        /// <summary>
        /// One reading as shown in the list; dGlucose formats Glucose for display, so 112 becomes
        /// "112 mg/dl".
        /// </summary>
        public class ViewData
        {
            public byte[] RawData { get; set; }
            public int Glucose { get; set; }
            public string CaptureDateTime { get; set; }
            public string SerialNumber { get; set; }
            public string dGlucose { get => Glucose.ToString() + " mg/dl"; }
        }

        private StatusHandler _statusHandler { get; set; }
        public StatusHandler statusHandler
        {
            get { return _statusHandler; }
            set
            {
                _statusHandler = value;
                OnPropertyChanged(nameof(statusHandler));

            }
        }

        /// <summary>
        /// Created on first read and recreated whenever it has been set to null, so the getter
        /// never returns null.
        /// </summary>
        ObservableCollection<ViewData> _LVViewData;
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
            set { _LVViewData = value; }
        }

        /// <summary>
        /// Guards LVViewData, because the upload loop has items removed on the UI thread while
        /// captured readings are added.
        /// </summary>
        private object LVViewDataLock = new object();


        /// <summary>
        /// statusHandler and BindingContext are set before InitializeComponent, so the XAML
        /// bindings resolve against this view with a status handler already present; Init is then
        /// started without being awaited.
        /// </summary>
        public DeviceView(BLEDevice.ViewMode viewMode)
        {
            statusHandler = new StatusHandler();
            this.BindingContext = this;
            InitializeComponent();
            Init(viewMode);
        }

        private bool stopUploadProcess;

        /// <summary>
        /// Creates the Device helper before SwitchViewMode because connecting mode calls into it.
        /// </summary>
        public async Task Init(BLEDevice.ViewMode viewMode)
        {
            this.BindingContext = this;
            device = new Device(this);
            SwitchViewMode(viewMode);
        }

        /// <summary>
        /// Any mode other than Connecting or Pairing leaves the view unchanged.
        /// </summary>
        public async Task SwitchViewMode(BLEDevice.ViewMode viewMode)
        {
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

        /// <summary>
        /// The connect frame is shown only when some meter is already paired; only in that case
        /// does it start listening, load stored readings and start the upload loop.
        /// </summary>
        public async Task InitConnectViewMode()
        {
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

        /// <summary>
        /// A new reading is saved to the store when no stored item has its date, and is then always
        /// listed; a reading already stored is listed only when isInitialLoad is true. For example,
        /// with isInitialLoad false, a reading that is already stored is neither saved again nor
        /// listed.
        /// </summary>
        public void AddCapturedViewData(ViewData x, bool isInitialLoad)
        {
            lock (LVViewDataLock)
            {
                if (!LVViewData.Any(y => y.CaptureDateTime == x.CaptureDateTime))
                {
                    var IsInitialLoad = isInitialLoad;
                    var z = new DataModels.Models.ReliOnPremierBLU()
                    {
                        Glucose = x.Glucose,
                        CaptureDateTime = x.CaptureDateTime,
                        SerialNumber = x.SerialNumber,
                        RawData = x.RawData
                    };

                    if (!Dal.ReliOnPremierBLUStore.HasItemWithDate(z))
                    {
                        Dal.ReliOnPremierBLUStore.SaveChanges(z);
                        // A freshly stored reading is displayed regardless of the caller's flag.
                        IsInitialLoad = true;
                    }

                    if (IsInitialLoad)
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
            get { return _IsConnectFrameVisible; }
            set
            {
                _IsConnectFrameVisible = value;
                OnPropertyChanged(nameof(IsConnectFrameVisible));

            }
        }

        private bool _IsPairFrameVisible { get; set; }
        public bool IsPairFrameVisible
        {
            get { return _IsPairFrameVisible; }
            set
            {
                _IsPairFrameVisible = value;
                OnPropertyChanged(nameof(IsPairFrameVisible));

            }
        }

        public List<String> SupportedPrefixes()
        {
            return device.SupportedPrefixes();
        }

        public Task ConnectBLE(BluetoothDevice bleDevice)
        {
            throw new NotSupportedException();
        }

        public async Task ChangeStatus(String status, bool shouldBlink)
        {
            statusHandler.Status = status;
            statusHandler.ShouldBlink = shouldBlink;
        }

        /// <summary>
        /// Takes the predefined status text and passes it to the string overload.
        /// </summary>
        public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
        {
            ChangeStatus(status.Value, shouldBlink);
        }

        /// <summary>
        /// Cancels the connect task and stops listening before the references are cleared. Setting
        /// stopUploadProcess ends the upload loop only after its current pass and delay, and at
        /// that point the loop resets monitorForUploadTask.
        /// </summary>
        public async Task Dispose()
        {
            this.device.CancelConnectTask();
            device.StopListening();
            stopUploadProcess = true;
            statusHandler.Dispose();
            statusHandler = null;
            device = null;
        }

        public virtual Task StartPairing()
        {
            throw new NotSupportedException();
        }

        void PairTapped(System.Object sender, System.EventArgs e)
        {
            device.StartPairing();
        }

        public async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            device.StartListeningForSerialNumber(bleDevice);
        }

        public String GetSerialNumber()
        {
            return device.deviceSerialNumber;
        }

        /// <summary>
        /// Matches on both capture time and glucose and removes only the first match; when nothing
        /// matches, the list is left untouched.
        /// </summary>
        public void RemoveCapturedValue(DataModels.Models.ReliOnPremierBLU y)
        {
            lock (LVViewDataLock)
            {
                var match = LVViewData.Where(x => x.CaptureDateTime == y.CaptureDateTime && x.Glucose == y.Glucose).FirstOrDefault();
                if (match != null)
                {
                    LVViewData.Remove(match);
                    OnPropertyChanged(nameof(LVViewData));
                }
            }
        }

        /// <summary>
        /// Runs until stopUploadProcess is set. Each pass submits pending readings one at a time. A
        /// reading is marked uploaded, saved and unlisted only when the result is non-null and
        /// successful, so failed readings stay pending and are retried three seconds later. An
        /// exception ends the pass and is reported, and then the loop continues.
        /// </summary>
        private async Task MonitorForUploadTask()
        {
            while (!stopUploadProcess)
            {
                try
                {
                    var readings = Dal.ReliOnPremierBLUStore.GetAllPendingUploads();

                    foreach (var item in readings)
                    {
                        var request = new RestAPI.CRACRequest.ReliOnPremierBLURequest()
                        {
                            CaptureDateTime = item.CaptureDateTime,
                            Glucose = item.Glucose,
                            SerialNumber = item.SerialNumber,
                            RawData = item.RawData
                        };

                        var result = await CRACMethods.SubmitReliOnPremierBLU(request, Security.SOEURL);

                        if (result != null && result.IsSuccess)
                        {
                            item.IsUploaded = true;
                            Dal.ReliOnPremierBLUStore.SaveChanges(item);
                            // The list change is posted to the main thread because this loop runs
                            // on a thread-pool thread.
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => RemoveCapturedValue(item));
                        }
                    }
                }
                catch (Exception ex)
                {
                    VSAppCenter.TrackError(ex, new Dictionary<string, string>());
                }

                await Task.Delay(3000);
            }

            // Clearing the handle lets a later StartUploadProcess start a new loop.
            monitorForUploadTask = null;
        }

        Task monitorForUploadTask;
        /// <summary>
        /// Starts the polling loop on the thread pool only while no handle is held, so repeated
        /// connect-mode setups reuse the running loop.
        /// </summary>
        public async Task StartUploadProcess()
        {
            if (monitorForUploadTask == null)
            {
                monitorForUploadTask = Task.Run(() => MonitorForUploadTask());
            }
        }

        public string BLEDeviceType()
        {
            return device.BLEDeviceType();
        }
    }
}

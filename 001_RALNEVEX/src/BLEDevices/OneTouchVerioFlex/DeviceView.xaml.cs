/*
 * Drives a glucose meter's Xamarin.Forms view: it shows either a pairing frame or a connect frame,
 * lists captured readings through bindings, stores each new reading locally, and runs a background
 * loop that uploads pending readings and removes uploaded ones from the list. The constructor
 * creates the status handler, then Init builds the namespace's Device around this view and applies
 * the requested mode. LVViewData is shared between reading capture and the upload loop's removals,
 * both guarded by LVViewDataLock. Dispose sets stopUploadProcess, which ends the upload loop at
 * its next check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RALNEVEX.BLEDevices.OneTouchVerioFlex
{
    public partial class DeviceView : ContentView, IBLEDevice
    {
        public DeviceView(BLEDevice.ViewMode viewMode)
        {
            // Created before InitializeComponent so that XAML bindings to statusHandler find an
            // object when they are first resolved.
            statusHandler = new StatusHandler();
            this.BindingContext = this; // Bindings are always relative to the source "this".

            InitializeComponent();

            // Not awaited, because a constructor cannot await; mode setup finishes asynchronously
            // after construction returns.
            Init(viewMode);
        }
       
        public async Task Init(BLEDevice.ViewMode viewMode)
        {
            this.BindingContext = this;
            device = new Device(this);
            SwitchViewMode(viewMode);
        }

        public async Task SwitchViewMode(BLEDevice.ViewMode viewMode)
        {
            // Any mode other than Connecting or Pairing leaves the frames and status unchanged.
            switch (viewMode)
            {
                case BLEDevice.ViewMode.Connecting:
                    {
                        await InitConnectViewMode();
                        break;
                    }
                case BLEDevice.ViewMode.Pairing:
                    {
                        await InitPairingViewMode();
                        break;
                    }
            }
        }

        private Device device;

        ObservableCollection<VerioHelper.GlucoseReadingRx> _LVViewData;

        private StatusHandler _statusHandler { get; set; }
        public StatusHandler statusHandler
        {
            get {
                return _statusHandler;
            }
            set {
                _statusHandler = value;
                OnPropertyChanged("statusHandler");
            }
        }
        private Task monitorForUploadTask;
        private bool stopUploadProcess;

        public async Task InitPairingViewMode()
        {
            this.IsConnectFrameVisible = false;
            this.IsPairFrameVisible = true;
            ChangeStatus(StatusHandler.Strings.ClickToPair, false);
        }

        public async Task InitConnectViewMode()
        {
            this.device.isPairing = false;
            this.IsPairFrameVisible = false;

            // The connect frame is shown only when the device reports an existing pairing;
            // listening, loading the store and the upload loop start only in that case.
            this.IsConnectFrameVisible = await this.device.IsAnyPaired();

            if (this.IsConnectFrameVisible == true)
            {
                device.StartListening();
                device.LoadStore();

                this.StartUploadProcess();
            }
        }

        public ObservableCollection<VerioHelper.GlucoseReadingRx> LVViewData
        {
            get {
                if (_LVViewData == null)
                {
                    _LVViewData = new ObservableCollection<VerioHelper.GlucoseReadingRx>();
                }
                return _LVViewData;
            }
            set {
                _LVViewData = value;
            }
        }

        public void AddCapturedViewData(VerioHelper.GlucoseReadingRx x, bool isInitialLoad)
        {
            // This lock is shared with RemoveCapturedValue, which the upload loop hands to the UI
            // thread.
            lock (LVViewDataLock)
            {
                // Duplicates are detected by CaptureDateTime alone, so a second reading with the
                // same timestamp is ignored even if its value differs.
                if (LVViewData.Any(y => y.CaptureDateTime == x.CaptureDateTime) == false)
                {
                    // On initial load a reading is shown even if the store already has it;
                    // otherwise it is shown only when newly saved. For example, with isInitialLoad
                    // false and a stored item with that date, nothing is saved or added.
                    var shouldUpdateView = isInitialLoad;
                    var itemToSave = new DataModels.Models.OneTouch() { Glucose = x.mgdl, CaptureDateTime = x.CaptureDateTime, SerialNumber = x.SerialNumber };
                    if (Dal.OneTouchStore.HasItemWithDate(itemToSave) == false)
                    {
                        Dal.OneTouchStore.SaveChanges(itemToSave);
                        shouldUpdateView = true;
                    }

                    if (shouldUpdateView)
                    {
                        this.LVViewData.Add(x);
                        OnPropertyChanged("LVViewData");
                    }
                }
            }

        }

        private bool _IsConnectFrameVisible { get; set; }
        public bool IsConnectFrameVisible
        {
            get {
                return _IsConnectFrameVisible;
            }
            set {
                _IsConnectFrameVisible = value;
                OnPropertyChanged("IsConnectFrameVisible");
            }
        }



        private bool _IsPairFrameVisible { get; set; }
        public bool IsPairFrameVisible
        {
            get {
                return _IsPairFrameVisible;
            }
            set {
                _IsPairFrameVisible = value;
                OnPropertyChanged("IsPairFrameVisible");
            }
        }

        public List<string> SupportedPrefixes()
        {
            return this.device.SupportedPrefixes();
        }

        public async Task ChangeStatus(string status, bool shouldBlink)
        {
            statusHandler.Status = status;
            statusHandler.ShouldBlink = shouldBlink;
        }

        /// <summary>
        /// Converts the status entry to its text and forwards to the string overload.
        /// </summary>
        public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
        {
            ChangeStatus(status.Value, shouldBlink);
        }

        public async Task Dispose()
        {
            this.device.CancelConnectTask();
            // The loop notices this only at its next while check, so one pass and its three second
            // delay may still run.
            this.stopUploadProcess = true;
            this.statusHandler.Dispose();
            this.statusHandler = null;
            this.device = null;
        }

        /// <summary>
        /// Does nothing and returns an already completed task; the same holds for StartPairing
        /// below.
        /// </summary>
        public Task ConnectBLE(InTheHand.Bluetooth.BluetoothDevice bleDevice)
        {
            return Task.CompletedTask;
        }

        public Task StartPairing()
        {
            return Task.CompletedTask;
        }

        private void PairTapped(object sender, EventArgs e)
        {
            // Pairing is delegated to the device object; this view changes no state here.
            this.device.StartPairing();
        }

        object LVViewDataLock = new object();
        public async Task StartListeningForSerialNumber(InTheHand.Bluetooth.BluetoothDevice bleDevice)
        {
            this.device.StartListeningForSerialNumber(bleDevice);
        }

        public string GetSerialNumber()
        {
            return this.device.deviceSerialNumber;
        }

        public void RemoveCapturedValue(DataModels.Models.OneTouch y)
        {
            lock (LVViewDataLock)
            {
                // Matches on both timestamp and glucose value, which is stricter than the
                // timestamp-only duplicate check in AddCapturedViewData.
                var itemToRemove = LVViewData.Where(x => x.CaptureDateTime == y.CaptureDateTime && x.mgdl == y.Glucose).FirstOrDefault();
                if(itemToRemove != null)
                {
                    LVViewData.Remove(itemToRemove);
                    OnPropertyChanged("LVViewData");
                }
            }
        }

        /// <summary>
        /// Polls the store every three seconds, submitting each pending reading until
        /// stopUploadProcess becomes true.
        /// </summary>
        async Task MonitorForUploadTask()
        {
            while (this.stopUploadProcess == false)
            {
                try
                {
                    var captures = Dal.OneTouchStore.GetAllPendingUploads();
                    foreach(var x in captures)
                    {
                        var request = new RestAPI.CRACRequest.OneTouchRequest()
                        {
                            CaptureDateTime = x.CaptureDateTime,
                            Glucose = x.Glucose,
                            SerialNumber = x.SerialNumber
                        };
                        var response = await CRACMethods.SubmitOneTouch(request, Security.SOEURL);
                        // A null or failed response leaves the item pending, so it is retried on
                        // the next pass.
                        if (response != null && response.IsSuccess)
                        {
                            x.IsUploaded = true;
                            Dal.OneTouchStore.SaveChanges(x);
                            // Fully qualified because Device in this namespace names the meter
                            // class; the removal runs on the main thread because LVViewData is
                            // bound to the UI.
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => RemoveCapturedValue(x));
                        }
                    }
                } catch (Exception e)
                {
                    // Any exception is reported and the loop keeps running instead of ending the
                    // upload process.
                    VSAppCenter.TrackError(e, new Dictionary<string, string>());
                }
                await Task.Delay(3000);
            }
            // Clearing the field lets StartUploadProcess start a new loop later.
            this.monitorForUploadTask = null;
        }

        public async Task StartUploadProcess()
        {
            // A new loop starts only when no task is recorded, so repeated calls while one runs
            // start nothing.
            if (this.monitorForUploadTask == null)
            {
                this.monitorForUploadTask = Task.Run(() => MonitorForUploadTask());
            }
        }

        public string BLEDeviceType()
        {
            return this.device.BLEDeviceType();
        }
    }

}

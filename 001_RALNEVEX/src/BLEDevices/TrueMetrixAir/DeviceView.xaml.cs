/*
 * Displays glucose readings from a paired meter in a bindable list, saves newly captured readings
 * to the local store, and runs a background loop that uploads pending stored readings and removes
 * uploaded ones from the list. The constructor sets the binding context, builds the XAML, and
 * calls Init, which creates the Device helper for this view and switches to pairing or connecting
 * mode. In connecting mode, listening, the store load and the upload loop start only when a paired
 * meter exists. Readings handed to AddCapturedViewData and removals from the upload loop share one
 * lock on the list. Dispose stops the helper and sets the flag that ends the loop.
 */
using RALNEVEX.DataModels.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Xamarin.Forms.Device;
using static RALNEVEX.BLEDevices.BLEDevice;
using RALNEVEX.RestAPI.CRACRequest;

namespace RALNEVEX.BLEDevices.TrueMetrixAir
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceView : ContentView, IBLEDevice
    {
        /// <summary>
        /// Created in Init and set to null by Dispose, so members that use it must not be called
        /// after Dispose.
        /// </summary>
        private Device device;
        private ObservableCollection<ViewData> _LVViewData;
        /// <summary>
        /// Checked only at the top of each loop pass, so the loop ends after the current pass and
        /// its delay finish.
        /// </summary>
        private bool stopUploadProcess = false;
        /// <summary>
        /// Non-null while an upload loop is held; the loop clears it when it exits so
        /// StartUploadProcess can start a new one.
        /// </summary>
        private Task monitorForUploadTask;

        #region Accessors
        StatusHandler _statusHandler { get; set; }
        /// <summary>
        /// Raises a change notification so bindings pick up a replaced handler.
        /// </summary>
        public StatusHandler statusHandler { get { return _statusHandler; } set { _statusHandler = value; OnPropertyChanged("statusHandler"); } }
        public class ViewData
        {
            public byte[] RawData { get; set; }
            public int Glucose { get; set; }
            public string CaptureDateTime { get; set; }
            public string SerialNumber { get; set; }
            /// <summary>
            /// Formats the value with its unit, e.g. Glucose 105 gives "105 mg/dl".
            /// </summary>
            public string dGlucose { get
                {
                    return Glucose + " mg/dl";
                } }
        }

        #endregion

        #region Constructor
        public DeviceView(BLEDevice.ViewMode viewMode)
        {
            // Created before the binding context is set and the XAML is built, so status bindings
            // have a handler to read from.
            this.statusHandler = new StatusHandler();
            base.BindingContext = this;
            InitializeComponent();
            Init(viewMode);
        }
        public async Task Init(BLEDevice.ViewMode viewMode)
        {
            base.BindingContext = this;
            device = new Device(this);
            SwitchViewMode(viewMode);
        }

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
            this.IsConnectFrameVisible = false;
            this.IsPairFrameVisible = true;
            ChangeStatus(StatusHandler.Strings.ClickToPair, false);
        }

        public async Task InitConnectViewMode()
        {
            this.device.isPairing = false;
            this.IsPairFrameVisible = false;
            // Only a meter reported as paired shows the connect frame; otherwise nothing below
            // starts.
            this.IsConnectFrameVisible = await this.device.IsAnyPaired();

            if (this.IsConnectFrameVisible)
            {
                this.device.StartListening();
                this.device.LoadStore();
                StartUploadProcess();
            }
        }
        #endregion

        #region Protects
        public ObservableCollection<ViewData> LVViewData
        {
            set { this._LVViewData = value; }
            get
            {
                // The getter never returns null: a null given to the setter is replaced by a new
                // empty collection on the next read.
                if(_LVViewData == null)
                {
                    _LVViewData = new ObservableCollection<ViewData>();

                }
                return _LVViewData;
            }
        }

        object LVViewDataLock = new object();
        public void AddCapturedViewData(ViewData x, bool isInitialLoad)
        {
            // Shares LVViewDataLock with RemoveCapturedValue, which the upload loop hands to the UI
            // thread.
            lock (LVViewDataLock)
            {
                // Duplicates are detected by CaptureDateTime alone, so a second reading with the
                // same time string is ignored whatever its glucose value.
                if (!LVViewData.Any(y=>y.CaptureDateTime == x.CaptureDateTime))
                {
                    // During the initial load every reading is shown; later, a reading is shown
                    // only if it was not already in the store, e.g. a live reading with a stored
                    // date is neither saved nor shown.
                    bool addToView = isInitialLoad;


                    DataModels.Models.TrueMetrixAir tmmdb = new DataModels.Models.TrueMetrixAir { Glucose = x.Glucose, CaptureDateTime = x.CaptureDateTime,
                                                              SerialNumber = x.SerialNumber, RawData = x.RawData};
                    bool foundInDB = RALNEVEX.Dal.TrueMetrixAirStore.HasItemWithDate(tmmdb);
                     if(!foundInDB)
                    {
                        // A reading is saved before it is added to the list, so the list never
                        // shows a live reading missing from the store.
                        RALNEVEX.Dal.TrueMetrixAirStore.SaveChanges(tmmdb);
                        addToView = true;
                    }

                    if(addToView)
                    {                  
                        LVViewData.Add(x);
                        OnPropertyChanged("LVViewData");
                    }
                }

            }
        }
        #endregion

        #region Table Stuff
        bool _IsConnectFrameVisible { get; set; }
        public bool IsConnectFrameVisible { get { return _IsConnectFrameVisible; } set { _IsConnectFrameVisible = value; OnPropertyChanged("IsConnectFrameVisible"); } }

        bool _IsPairFrameVisible { get; set; }
        public bool IsPairFrameVisible { get { return _IsPairFrameVisible; } set { _IsPairFrameVisible = value; OnPropertyChanged("IsPairFrameVisible"); } }
        #endregion

        #region IBLEDevice interface
        public List<string>  SupportedPrefixes()
        {
            return this.device.SupportedPrefixes();
        }
        public Task ConnectBLE(InTheHand.Bluetooth.BluetoothDevice bleDevice)
        {
            throw new NotImplementedException();
        }
        public async Task ChangeStatus(string status, bool shouldBlink)
        {
            this.statusHandler.Status = status;
            this.statusHandler.ShouldBlink = shouldBlink;
        }
        public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
        {
            // Forwards the string value to the string overload.
            ChangeStatus(status.Value, shouldBlink);
        }
        public async Task Dispose()
        {
            // The helper's connect task and listening stop first, then the upload flag is set, and
            // only then are the handler and helper released.
            this.device.CancelConnectTask();
            this.device.StopListening();
            this.stopUploadProcess = true;
            this.statusHandler.Dispose();
            this.statusHandler = null;
            this.device = null;
        }
        public virtual Task StartPairing()
        {
            throw new NotImplementedException();
        }
        private void PairTapped(object sender, EventArgs e)
        {
            this.device.StartPairing();
        }
        public async Task StartListeningForSerialNumber(InTheHand.Bluetooth.BluetoothDevice bleDevice)
        {
            this.device.StartListeningForSerialNumber(bleDevice);
        }
        public string GetSerialNumber()
        {
           return this.device.deviceSerialNumber;
        }
        public void RemoveCapturedValue(DataModels.Models.TrueMetrixAir y) 
        {
            lock (LVViewDataLock)
            {
                // Matches on both time and glucose, and only the first match is removed.
                DeviceView.ViewData loc = LVViewData.Where<DeviceView.ViewData>(x => x.CaptureDateTime == y.CaptureDateTime 
                && x.Glucose == y.Glucose).FirstOrDefault();
                if (loc != null)
                {
                    LVViewData.Remove(loc);
                    OnPropertyChanged("LVViewData");
                }
            }
        }
        #endregion

        #region Async Monitor for Upload
        private async Task MonitorForUploadTask() 
        {
            while (!this.stopUploadProcess)
            {
                try
                {
                    // Each pass rereads every pending record from the store.
                    List<DataModels.Models.TrueMetrixAir> pendingUploads = RALNEVEX.Dal.TrueMetrixAirStore.GetAllPendingUploads();
                    foreach (DataModels.Models.TrueMetrixAir o in pendingUploads)
                    {
                        TrueMetrixAirRequest tr = new TrueMetrixAirRequest
                        {
                            RawData = o.RawData,
                            CaptureDateTime = o.CaptureDateTime,
                            Glucose = o.Glucose,
                            SerialNumber = o.SerialNumber
                        };
                       var result = await CRACMethods.SubmitTrueMetrixAir(tr, Security.SOEURL);
                       // A null or failed result leaves the record unchanged, so it is tried again
                       // on the next pass.
                       if(result != null && result.IsSuccess)
                        {
                            o.IsUploaded = true;
                            RALNEVEX.Dal.TrueMetrixAirStore.SaveChanges(o);
                            // The loop runs on a thread-pool thread via Task.Run, so the list
                            // change is posted to the main thread for the bound view.
                            BeginInvokeOnMainThread(() => RemoveCapturedValue(o));

                        }                    
                    }
                }
                catch (Exception error)
                {
                    // An exception ends the current pass but not the loop; records after the
                    // failing one wait until the next pass.
                    RALNEVEX.VSAppCenter.TrackError(error, new Dictionary<string, string>());
                }
                // Waits 3000 ms between passes, so uploads are retried about every three seconds
                // plus the pass time.
                await Task.Delay(3000);
            }

            // Cleared on exit so a later StartUploadProcess call can start a fresh loop.
            this.monitorForUploadTask = null;
        }
        public async Task StartUploadProcess()
        {
            if (this.monitorForUploadTask == null)
            {
                // A loop is started only when no loop reference is held, which keeps repeated
                // connect calls from stacking loops.
                this.monitorForUploadTask = Task.Run(() => MonitorForUploadTask());
            }
        }
        #endregion
        public string BLEDeviceType()
        {
            // Delegates to the helper, so it needs Init to have run and Dispose not to have.
            return device.BLEDeviceType();
        }
    }


}

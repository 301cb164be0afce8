/*
 * Shows weight readings from a paired device in a list, saves new readings to a local store and
 * uploads pending ones from a background loop. The constructor binds the view to itself and
 * creates a Device helper that is given this view. The view mode then either shows the pair frame,
 * or, when any device is paired, shows the connect frame and starts listening, loads the store and
 * starts the upload loop. AddCapturedViewData saves and lists new readings, and the loop sends
 * each pending record, marks it uploaded and removes its row on the main thread.
 */
using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;
using RALNEVEX.RestAPI.CRACRequest;
using RALNEVEX.RestAPI.CRACResponse;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RALNEVEX.BLEDevices.IndieHealth51_102
{
    public partial class DeviceView : ContentView, IBLEDevice
    {
        /// <summary>
        /// Created in Init and set to null by Dispose, so the members that forward to it need Init
        /// to have run and Dispose not to have run yet.
        /// </summary>
        Device device;

        public class ViewData
        {
            public double Weight { get; set; }
            public bool isLBS { get; set; }
            public string CaptureDateTime { get; set; }
            public string SerialNumber { get; set; }

            /// <summary>
            /// Display text built from the current-culture double format, for example Weight 72.5
            /// with isLBS false gives "72.5 kg".
            /// </summary>
            public string dWeight
            {
                get
                {
                    return Weight.ToString()
                            + (isLBS ? " lb" : " kg");
                }
            }
        }
        StatusHandler _statusHandler { get; set; }
        /// <summary>
        /// Raises a property change so that bindings follow a replaced handler; Dispose sets it to
        /// null.
        /// </summary>
        public StatusHandler statusHandler
        {
            get => _statusHandler;
            set
            {
                _statusHandler = value;
                OnPropertyChanged(nameof(statusHandler));
            }
        }
        ObservableCollection<ViewData> _LVViewData;
        object LVViewDataLock = new object();

        public DeviceView(BLEDevice.ViewMode viewMode)
        {
            // The handler and BindingContext are set before InitializeComponent so that the
            // bindings built from XAML resolve against a ready handler.
            statusHandler = new StatusHandler();
            BindingContext = this;
            InitializeComponent();
            // Init's task is not awaited here, so mode setup may still be running when the
            // constructor returns.
            Init(viewMode);
        }
        
        public async Task Init(BLEDevice.ViewMode viewMode)
        {
            BindingContext = this;

            device = new Device(this);
            SwitchViewMode(viewMode);
        }
        public async Task SwitchViewMode(BLEDevice.ViewMode viewMode)
        {
            // Only Pairing and Connecting are handled; any other mode leaves both frames as they
            // are.
            switch (viewMode)
            {
                case BLEDevice.ViewMode.Pairing:
                    await InitPairingViewMode();
                    break;
                case BLEDevice.ViewMode.Connecting:
                    await InitConnectViewMode();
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
            device.isPairing = false;
            IsPairFrameVisible = false;
            // When IsAnyPaired returns false, both frames stay hidden and neither listening nor
            // uploading starts.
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
                // Created on first read so that bindings and adds never see null; the setter
                // replaces the collection without raising a change.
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
        public void AddCapturedViewData(ViewData x, bool isInitialLoad)
        {
            // The upload loop runs on a pool thread and has rows removed on the UI thread, so adds
            // and removes share this lock.
            lock (LVViewDataLock)
            {
                // Duplicates are detected by CaptureDateTime alone, so a second reading with the
                // same timestamp is ignored even when its weight differs.
                if (!LVViewData.Any(y => y.CaptureDateTime == x.CaptureDateTime))
                {
                    // On initial load, rows already in the store are still listed; otherwise a
                    // reading is listed only if this call saved it. For example, a live reading
                    // whose date the store already holds is neither saved nor shown.
                    bool isAdd = isInitialLoad;
                    global::RALNEVEX.DataModels.Models.IndieHealth51_102 capturedData = new global::RALNEVEX.DataModels.Models.IndieHealth51_102()
                    {
                        Weight = x.Weight,
                        isLBS = x.isLBS,
                        CaptureDateTime = x.CaptureDateTime,
                        SerialNumber = x.SerialNumber
                    };

                    if (!Dal.IndieHealth51_102Store.HasItemWithDate(capturedData))
                    {
                        Dal.IndieHealth51_102Store.SaveChanges(capturedData);
                        isAdd = true;
                    }


                    if (isAdd)
                    {
                        LVViewData.Add(x);                        
                        OnPropertyChanged(nameof(LVViewData));
                    }
                }
            }
        }

        bool _IsConnectFrameVisible { get; set; }
        public bool IsConnectFrameVisible
        {
            get => _IsConnectFrameVisible;
            set
            {
                _IsConnectFrameVisible = value;
                OnPropertyChanged(nameof(IsConnectFrameVisible));
            }
        }

        /// <summary>
        /// Visibility flags for the two frames; each setter raises a change for bindings.
        /// </summary>
        bool _IsPairFrameVisible { get; set; }
        public bool IsPairFrameVisible
        {
            get => _IsPairFrameVisible;
            set
            {
                _IsPairFrameVisible = value;
                OnPropertyChanged(nameof(IsPairFrameVisible));
            }
        }

        public List<string> SupportedPrefixes() => device.SupportedPrefixes();

        public Task ConnectBLE(BluetoothDevice bleDevice)
        {
            // This view does not connect through this entry point; calling it always throws.
            throw new NotSupportedException();
        }

        public async Task ChangeStatus(String status, bool shouldBlink)
        {
            statusHandler.Status = status;
            statusHandler.ShouldBlink = shouldBlink;
        }
        
        public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
        {
            // Passes the entry's Value text on to the string overload.
            ChangeStatus(status.Value, shouldBlink);
        }

        /// <summary>
        /// The flag only stops the loop at its next check, so an upload pass and its 3 second delay
        /// may finish after Dispose returns.
        /// </summary>
        public async Task Dispose()
        {
            device.CancelConnectTask();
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
        private void PairTapped(object sender, EventArgs e)
        {
            // Handler for the pair tap; pairing itself is left to device.
            device.StartPairing();
        }


        public async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            device.StartListeningForSerialNumber(bleDevice);
        }

        public string GetSerialNumber() => device.deviceSerialNumber;

        /// <summary>
        /// Matches on timestamp, weight and unit but not serial number, and removes only the first
        /// match; when nothing matches it does nothing.
        /// </summary>
        public void RemoveCapturedValue(global::RALNEVEX.DataModels.Models.IndieHealth51_102 y)
        {
            lock (LVViewDataLock)
            {
                ViewData viewRemove = LVViewData.Where(x =>
                                                x.CaptureDateTime == y.CaptureDateTime
                                                && x.Weight == y.Weight
                                                && x.isLBS == y.isLBS
                                ).FirstOrDefault();

                if (viewRemove != null)
                {
                    LVViewData.Remove(viewRemove);
                    OnPropertyChanged(nameof(LVViewData));
                }
            }
        }

        /// <summary>
        /// Set by Dispose and checked by the loop once per pass.
        /// </summary>
        bool stopUploadProcess;
        /// <summary>
        /// Holds the running loop, or null when none runs; the loop clears it on exit so that
        /// StartUploadProcess can start a new one.
        /// </summary>
        Task monitorForUploadTask;
        private async Task MonitorForUploadTask()
        {
            while (!stopUploadProcess)
            {
                try
                {
                    // The pending list is reloaded from the store on every pass.
                    List<global::RALNEVEX.DataModels.Models.IndieHealth51_102> allPendingUploads = Dal.IndieHealth51_102Store.GetAllPendingUploads();
                    
                    foreach (global::RALNEVEX.DataModels.Models.IndieHealth51_102 pendingUpload in allPendingUploads)
                    {
                        IndieHealth51_102Request request = new IndieHealth51_102Request()
                        {
                            CaptureDateTime = pendingUpload.CaptureDateTime,
                            Weight = pendingUpload.Weight,
                            isLBS = pendingUpload.isLBS,
                            SerialNumber = pendingUpload.SerialNumber
                        };

                        // Submissions are awaited one at a time, in store order.
                        IndieHealth51_102Response response = await CRACMethods.SubmitIndieHealth51_102(request, Security.SOEURL);


                        // Only a non-null successful response marks a record uploaded; other
                        // records stay pending and are retried on the next pass.
                        if (response != null && response.IsSuccess)
                        {
                            //update database
                            pendingUpload.IsUploaded = true;
                            Dal.IndieHealth51_102Store.SaveChanges(pendingUpload);

                            //remove from the page
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => RemoveCapturedValue(pendingUpload));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the current pass, so records after the failing one wait
                    // for the next pass; the loop itself keeps running.
                    VSAppCenter.TrackError(ex, new Dictionary <string, string>());
                    
                }

                // Waits 3000 ms between passes, including after errors.
                await Task.Delay(3000);

            }
            monitorForUploadTask = null;
        }
        public async Task StartUploadProcess()
        {
            if (monitorForUploadTask == null)
            {
                // Runs the loop on a thread-pool thread; a second call while it runs starts
                // nothing.
                monitorForUploadTask = Task.Run(() => MonitorForUploadTask());
            }
        }

        /// <summary>
        /// Forwards the type name from device.
        /// </summary>
        public string BLEDeviceType() => device.BLEDeviceType();
    }
}

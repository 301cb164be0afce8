/*
 * Runs a Xamarin.Forms view that binds to itself and shows pairing or connecting frames, a status
 * handler and a list of captured SpO2 and pulse readings. Init builds a Device that is handed this
 * view, then switches to the requested mode. Connecting mode goes further only when a pairing
 * exists: it listens, loads stored readings and starts a background loop that uploads pending
 * readings every three seconds. Readings enter through AddCapturedViewData, and uploaded ones are
 * removed from the list on the main thread. Dispose stops listening and ends the loop through a
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Microsoft.AppCenter.Analytics;
using RALNEVEX.RestAPI.CRACRequest;
using Microsoft.AppCenter.Crashes;
using System.Collections.ObjectModel;
using InTheHand.Bluetooth;
using RALNEVEX.RestAPI.CRACResponse;
using RALNEVEX.DataModels.Models;

namespace RALNEVEX.BLEDevices.ChoiceMMedMD300CI218 {

    public partial class DeviceView : ContentView, IBLEDevice {

        /// <summary>
        /// Created in Init with this view passed in and cleared by Dispose; pairing, listening,
        /// serial-number and device-type calls are forwarded to it.
        /// </summary>
        Device device;

        private StatusHandler _statusHandler { get; set; }

        public StatusHandler statusHandler {
            get => _statusHandler;
            set {
                _statusHandler = value;
                OnPropertyChanged("statusHandler");
            }
        }

        ObservableCollection<ViewData> _LVViewData;
        /// <summary>
        /// Created on first read, so bindings and the add and remove methods get an empty list
        /// rather than null; the setter replaces the list without raising a change notification.
        /// </summary>
        public ObservableCollection<ViewData> LVViewData {
            get {
                if (_LVViewData == null) {
                    _LVViewData = new ObservableCollection<ViewData>();
                }
                return _LVViewData;
            }
            set => _LVViewData = value;
        }
        object LVViewDataLock = new object();

        /// <summary>
        /// The binding context is set before InitializeComponent so XAML bindings resolve against
        /// this view; Init is not awaited, so the constructor can return before the pairing check
        /// in connecting mode finishes.
        /// </summary>
        public DeviceView(BLEDevice.ViewMode viewMode) {
            statusHandler = new StatusHandler();
            this.BindingContext = this;
            InitializeComponent();
            Init(viewMode);
        }

        public async Task Init(BLEDevice.ViewMode viewMode) {
            this.BindingContext = this;
            device = new Device(this);
            SwitchViewMode(viewMode);
        }

        public class ViewData {
            public double SPo2 { get; set; }
            public int Pulse { get; set; }
            public string CaptureDateTime { get; set; }
            public string SerialNumber { get; set; }
        }

        /// <summary>
        /// Modes other than Connecting and Pairing leave the view unchanged.
        /// </summary>
        public async Task SwitchViewMode(BLEDevice.ViewMode viewMode) {
            switch (viewMode) {
                case BLEDevice.ViewMode.Connecting: {
                    await InitConnectViewMode();
                    break;
                }
                case BLEDevice.ViewMode.Pairing: {
                    await InitPairingViewMode();
                    break;
                }
            }
        }

        /// <summary>
        /// Checked once per pass of the upload loop and set only by Dispose.
        /// </summary>
        bool stopUploadProcess;
        /// <summary>
        /// Holds the running loop so StartUploadProcess starts one instance; the loop sets it back
        /// to null when it exits.
        /// </summary>
        Task monitorForUploadTask;
        
        public async Task InitPairingViewMode() {
            IsConnectFrameVisible = false;
            IsPairFrameVisible = true;
            ChangeStatus(StatusHandler.Strings.ClickToPair, false);
        }

        public async Task InitConnectViewMode() {
            device.isPairing = false;
            IsPairFrameVisible = false;
            // With no paired meter, both frames stay hidden and no listening or uploading starts.
            IsConnectFrameVisible = await device.IsAnyPaired();
            if (IsConnectFrameVisible) {
                device.StartListening();
                device.LoadStore();
                StartUploadProcess();
            }
        }

        bool _IsConnectFrameVisible { get; set; }
        public bool IsConnectFrameVisible {
            get => _IsConnectFrameVisible;
            set {
                _IsConnectFrameVisible = value;
                OnPropertyChanged("IsConnectFrameVisible");
            }
        }

        bool _IsPairFrameVisible { get; set; }
        public bool IsPairFrameVisible {
            get => _IsPairFrameVisible;
            set {
                _IsPairFrameVisible = value;
                OnPropertyChanged("IsPairFrameVisible");
            }
        }

        public List<string> SupportedPrefixes() {
            return device.SupportedPrefixes();
        }

        public async Task ChangeStatus(String status, bool shouldBlink) {
            statusHandler.Status = status;
            statusHandler.ShouldBlink = shouldBlink;
        }

        public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink) {
            // Forwards the Value string to the overload above without awaiting it.
            ChangeStatus(status.Value, shouldBlink);
        }

        /// <summary>
        /// The loop is stopped only by the flag, so it can finish its current pass and its
        /// three-second delay after this returns.
        /// </summary>
        public async Task Dispose() {
            device.CancelConnectTask();
            device.StopListening();
            stopUploadProcess = true;
            statusHandler.Dispose();
            statusHandler = null;
            device = null;
        }

        /// <summary>
        /// Returns at once without connecting; pairing for this meter starts from PairTapped
        /// instead.
        /// </summary>
        public Task ConnectBLE(BluetoothDevice bleDevice) {
            return Task.CompletedTask;
        }

        public Task StartPairing() {
            return Task.CompletedTask;
        }

        void PairTapped(System.Object sender, System.EventArgs e) {
            device.StartPairing();
        }

        public async Task StartListeningForSerialNumber(BluetoothDevice bleDevice) {
            device.StartListeningForSerialNumber(bleDevice);
        }

        public string GetSerialNumber() {
            return device.deviceSerialNumber;
        }

        /// <summary>
        /// A reading whose capture time is already listed is ignored. Otherwise it is saved if the
        /// store has no item with its date. It is listed if it was just saved or isInitialLoad is
        /// true, so readings reloaded from the store show even though already saved, and live
        /// repeats of stored readings do not.
        /// </summary>
        public void AddCapturedViewData(ViewData x, bool isInitialLoad) {
            // Readings arrive from the meter while the upload loop's removals run on the UI
            // thread, so changes to the list take this lock.
            lock (LVViewDataLock) {
                /// Remove duplicates
                if (!LVViewData.Any(y => y.CaptureDateTime == x.CaptureDateTime)) {

                    var isNew = isInitialLoad;
                    var temChoiceMMedMD300CI218 = new DataModels.Models.ChoiceMMedMD300CI218 {
                        SPo2 = x.SPo2,
                        Pulse = x.Pulse,
                        CaptureDateTime = x.CaptureDateTime,
                        SerialNumber = x.SerialNumber
                    };
                    if (!Dal.ChoiceMMedMD300CI218Store.HasItemWithDate(temChoiceMMedMD300CI218)) {
                        Dal.ChoiceMMedMD300CI218Store.SaveChanges(temChoiceMMedMD300CI218);
                        isNew = true;
                    }

                    if (isNew) {
                        LVViewData.Add(x);
                        OnPropertyChanged("LVViewData");
                    }
                }
            }
        }

        /// <summary>
        /// Matches on capture time, SPo2 and Pulse together and removes only the first match; no
        /// match leaves the list unchanged.
        /// </summary>
        public void RemoveCapturedValue(DataModels.Models.ChoiceMMedMD300CI218 y) {
            lock (LVViewDataLock) {
                var r = LVViewData.Where(x => x.CaptureDateTime == y.CaptureDateTime &&
                                              x.SPo2 == y.SPo2 && x.Pulse == y.Pulse).FirstOrDefault();
                if (r != null) {
                    LVViewData.Remove(r);
                    OnPropertyChanged("LVViewData");
                }
            }
        }

        private async Task MonitorForUploadTask() {
            while (!stopUploadProcess) {
                try {
                    // Uploaded items are saved with IsUploaded set, so each pass resubmits only
                    // readings that have not yet succeeded.
                    var pendingChoiceMMedMD300CI218s = Dal.ChoiceMMedMD300CI218Store.GetAllPendingUploads();
                    foreach (var item in pendingChoiceMMedMD300CI218s) {
                        var request = new RestAPI.CRACRequest.ChoiceMMedMD300CI218Request {
                            CaptureDateTime = item.CaptureDateTime,
                            SPo2 = item.SPo2,
                            Pulse = item.Pulse,
                            SerialNumber = item.SerialNumber
                        };
                        var result = await CRACMethods.SubmitChoiceMMedMD300CI218(request, Security.SOEURL);
                        // A null or failed result leaves the item pending, so it is retried on the
                        // next pass.
                        if (result != null && result.IsSuccess) {
                            item.IsUploaded = true;
                            Dal.ChoiceMMedMD300CI218Store.SaveChanges(item);
                            // The list is bound to the UI, so the removal is posted to the main
                            // thread instead of running on this background task.
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => RemoveCapturedValue(item));
                        }
                    }
                }
                catch (Exception ex) {
                    // An exception ends the current pass, skipping the items left in it. It is
                    // reported, and the loop carries on after the delay.
                    VSAppCenter.TrackError(ex, new Dictionary<string, string>());
                }
                await Task.Delay(3000);
            }
            monitorForUploadTask = null;
        }

        /// <summary>
        /// Runs the loop on a thread-pool thread and does not wait for it to finish.
        /// </summary>
        public async Task StartUploadProcess() {
            if (monitorForUploadTask == null) {
                monitorForUploadTask = Task.Run(() => MonitorForUploadTask());
            }
        }

        public string BLEDeviceType() {
            return device.BLEDeviceType();
        }
    }
}

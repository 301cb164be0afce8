/*
 * Lists glucose readings from a Bluetooth meter and uploads them, in a Xamarin.Forms view that is
 * its own binding context. Bluetooth work is handed to a Device object created in Init, which is
 * given this view so that readings can come back through AddCapturedViewData. Each reading not yet
 * in the ForaPremiumV10 store is saved there and listed. A background loop started by
 * StartUploadProcess polls the store every three seconds, submits pending readings, marks each
 * success as uploaded and removes it from the list on the main thread. Dispose stops listening and
 * tells that loop to end.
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
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RALNEVEX.BLEDevices.ForaPremiumV10
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceView : ContentView, IBLEDevice
    {
        /// <summary>
        /// Created in Init and set to null in Dispose; most public members here simply forward to
        /// it.
        /// </summary>
        private Device device;

        private StatusHandler _statusHandler { get; set; }
        /// <summary>
        /// The setter raises a change notification so bindings pick up a replaced handler,
        /// including the null that Dispose assigns.
        /// </summary>
        public StatusHandler statusHandler
        {
            get
            {
                return _statusHandler;
            }
            set
            {
                _statusHandler = value;
                OnPropertyChanged("statusHandler");
            }
        }

        public class ViewData
        {
            public int Glucose { get; set; }
            public string CaptureDateTime { get; set; }
            public string SerialNumber { get; set; }

            /// <summary>
            /// Display text for the list, for example Glucose 105 gives "105 mg/dl".
            /// </summary>
            public string dGlucose { get { return Glucose.ToString() + " mg/dl"; } }
        }

        private ObservableCollection<ViewData> _LVViewData;
        public ObservableCollection<ViewData> LVViewData
        {
            // Created on first read, so a null assigned through the setter is replaced by a new
            // empty collection on the next get; the setter raises no notification.
            get
            {
                if (_LVViewData == null)
                {
                    _LVViewData = new();
                }
                return _LVViewData;
            }
            set
            {
                _LVViewData = value;
            }
        }
        /// <summary>
        /// Guards LVViewData for both adding and removing: readings arrive from the meter, while
        /// the upload loop, a thread-pool thread, hands its removals to the UI thread.
        /// </summary>
        private object LVViewDataLock = new();
        /// <summary>
        /// A reading whose CaptureDateTime string is already listed is ignored. Otherwise it is
        /// saved when the store has no item with that date, and it is listed when it was newly
        /// saved or isInitialLoad is true. For example, a reading already in the store arrives with
        /// isInitialLoad false: it is neither saved nor listed, while with true it is listed again.
        /// </summary>
        public void AddCapturedViewData(ViewData x, bool isInitialLoad)
        {
            lock (LVViewDataLock)
            {
                if (!LVViewData.Any(y => y.CaptureDateTime == x.CaptureDateTime))
                {
                    bool shouldAdd = isInitialLoad;

                    global::RALNEVEX.DataModels.Models.ForaPremiumV10 o = new() { Glucose = x.Glucose, CaptureDateTime = x.CaptureDateTime, SerialNumber = x.SerialNumber };
                    if (!Dal.ForaPremiumV10Store.HasItemWithDate(o))
                    {
                        Dal.ForaPremiumV10Store.SaveChanges(o);
                        shouldAdd = true;
                    }

                    if (shouldAdd)
                    {
                        LVViewData.Add(x);
                        OnPropertyChanged("LVViewData");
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
                OnPropertyChanged("IsConnectFrameVisible");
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
                OnPropertyChanged("IsPairFrameVisible");
            }
        }

        public DeviceView(BLEDevice.ViewMode viewMode)
        {
            // Set before InitializeComponent so the status bindings find a handler when the XAML
            // is loaded.
            statusHandler = new();
            BindingContext = this;
            InitializeComponent();
            Init(viewMode);
        }

        public async Task Init(BLEDevice.ViewMode viewMode)
        {
            BindingContext = this; 
            // The device gets this view, which lets it call back into the view's public members.
            device = new(this);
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
            IsConnectFrameVisible = false;
            IsPairFrameVisible = true;

            // The pairing screen starts with a steady, non-blinking prompt.
            ChangeStatus(StatusHandler.Strings.ClickToPair, false);
        }

        public async Task InitConnectViewMode()
        {
            // The connect frame is shown only when the device reports a paired meter; listening,
            // loading stored readings and the upload loop start only in that case.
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

        public List<string> SupportedPrefixes()
        {
            return this.device.SupportedPrefixes();
        }

        public Task ConnectBLE(BluetoothDevice bleDevice)
        {
            return Task.CompletedTask;
        }

        public async Task ChangeStatus(string status, bool shouldBlink)
        {
            statusHandler.Status = status;
            statusHandler.ShouldBlink = shouldBlink;
        }

        public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
        {
            // Forwards the enum-like value's text to the string overload, which sets both status
            // fields.
            ChangeStatus(status.Value, shouldBlink);
        }

        /// <summary>
        /// Order matters: Bluetooth activity is stopped before the handler and device are dropped.
        /// The upload loop sees the flag only at the start of its next pass, so it can run for up
        /// to one more three-second pass after this returns.
        /// </summary>
        public async Task Dispose()
        {
            device.CancelConnectTask();
            device.StopListening();
            stopUploadProcess = true;

            statusHandler.Dispose(); statusHandler = null;
            device = null;
        }

        public virtual Task StartPairing()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Tap handler; pairing itself is done by the device, not by StartPairing on this view,
        /// which does no work.
        /// </summary>
        private void PairTapped(object sender, EventArgs e)
        {
            device.StartPairing();
        }

        public async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            device.StartListeningForSerialNumber(bleDevice);
        }

        public string GetSerialNumber()
        {
            return device.deviceSerialNumber;
        }

        public void RemoveCapturedValue(global::RALNEVEX.DataModels.Models.ForaPremiumV10 y)
        {
            lock (LVViewDataLock)
            {
                // Matches on both date string and glucose value, and removes only the first match;
                // nothing is removed when no item matches.
                var itemToRemove = LVViewData.Where(x => x.CaptureDateTime == y.CaptureDateTime && x.Glucose == y.Glucose).FirstOrDefault();
                if (itemToRemove != null)
                {
                    LVViewData.Remove(itemToRemove);
                    OnPropertyChanged("LVViewData");
                }
            }
        }

        /// <summary>
        /// A reading whose response is null or unsuccessful stays pending and is retried on the
        /// next pass. An exception is reported and the loop goes on, so one failure does not end
        /// uploading.
        /// </summary>
        private async Task MonitorForUploadTask()
        {
            while (!stopUploadProcess)
            {
                try
                {
                    var pendingUploads = Dal.ForaPremiumV10Store.GetAllPendingUploads();
                    foreach (var p in pendingUploads)
                    {
                        var request = new ForaPremiumV10Request
                        {
                            CaptureDateTime = p.CaptureDateTime,
                            Glucose = p.Glucose,
                            SerialNumber = p.SerialNumber,
                        };

                        var r = await CRACMethods.SubmitForaPremiumV10(request, Security.SOEURL);
                        if (r != null && r.IsSuccess)
                        {
                            p.IsUploaded = true;
                            Dal.ForaPremiumV10Store.SaveChanges(p);
                            // The removal is posted to the main thread because this loop runs on a
                            // thread-pool thread and the list is bound to the UI.
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => RemoveCapturedValue(p));
                        }
                    }
                } catch (Exception ex)
                {
                    VSAppCenter.TrackError(ex, new Dictionary<string, string>());
                }
                
                await Task.Delay(3000);
            }

            // Clearing the task lets StartUploadProcess start a new loop later.
            monitorForUploadTask = null;
        }


        private bool stopUploadProcess = false;
        private Task monitorForUploadTask = null;

        public async Task StartUploadProcess()
        {
            // Only one loop runs at a time: while a task is stored, further calls do nothing.
            if (monitorForUploadTask == null)
            {
                // Task.Run moves the polling loop off the calling thread, and this method returns
                // without waiting for it.
                monitorForUploadTask = Task.Run(() => MonitorForUploadTask());
            }
        }

        public string BLEDeviceType()
        {
            return device.BLEDeviceType();
        }
    }
}

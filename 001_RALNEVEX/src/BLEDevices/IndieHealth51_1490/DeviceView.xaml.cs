/*
 * Shows and stores readings from a paired BLE device that reports systolic, diastolic and pulse
 * values, and uploads them in the background. The constructor sets up the status handler and
 * binding context, then Init builds a Device wrapper around this view and switches to pairing or
 * connecting mode. In connecting mode, if any device is already paired, it starts listening, loads
 * stored readings and starts a loop that every three seconds submits pending readings to a REST
 * endpoint. Each reading the endpoint accepts is marked uploaded and taken off the displayed list
 * on the main thread. Adds and removes on that list share one lock, and Dispose stops listening
 * and sets the flag that ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;
using RALNEVEX.RestAPI.CRACRequest;
using RALNEVEX.RestAPI.CRACResponse;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RALNEVEX.BLEDevices.IndieHealth51_1490
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceView : ContentView, IBLEDevice
    {
        /// <summary>
        /// Created in Init and set to null in Dispose, so any method that calls into it after
        /// Dispose throws a NullReferenceException.
        /// </summary>
        private Device device;
        /// <summary>
        /// One row of the displayed list; the d-prefixed properties give string forms for the XAML
        /// bindings.
        /// </summary>
        public class ViewData
        {
            public int Systolic { get; set; }
            public int Diastolic { get; set; }
            public int PulseRate { get; set; }
            public int UserId { get; set; }
            public string CaptureDateTime { get; set; }
            public string SerialNumber { get; set; }

            public string dSystolic => Systolic.ToString();
            public string dDiastolic => Diastolic.ToString();
            public string dPulseRate => PulseRate.ToString();
            public string dCaptureDateTime => CaptureDateTime;
        }

        private StatusHandler _statusHandler { get; set; }
        /// <summary>
        /// The setter raises a change notification so bindings follow a replaced handler. Dispose
        /// sets it to null.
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

        private ObservableCollection<ViewData> _LVViewData = null;
        /// <summary>
        /// The getter creates the collection on first use, so it never returns null. The setter
        /// raises no change notification.
        /// </summary>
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

        public void AddCapturedViewData(ViewData x, bool isInitialLoad)
        {
            // Shared with RemoveCapturedValue, which the upload loop hands to the UI thread. This
            // keeps the check-then-add and find-then-remove steps from interleaving on the list.
            lock (LVViewDataLock)
            {
                // Duplicates are judged by capture time alone. A second reading with the same
                // CaptureDateTime but different values is ignored.
                if (!LVViewData.Any(y => y.dCaptureDateTime == x.dCaptureDateTime))
                {
                    // On initial load a reading is shown even if the store already has it.
                    // Otherwise it is shown only if it is saved here.
                    bool actuallyAdded = isInitialLoad;
                    DataModels.Models.IndieHealth51_1490 abc = new DataModels.Models.IndieHealth51_1490()
                    {
                        Systolic = x.Systolic,
                        Diastolic = x.Diastolic,
                        PulseRate = x.PulseRate,
                        UserId = x.UserId,
                        CaptureDateTime = x.CaptureDateTime,
                        SerialNumber = x.SerialNumber
                    };
                    // For example, with isInitialLoad false and the date already stored, nothing
                    // is saved and the list stays unchanged.
                    if (!Dal.IndieHealth51_1490Store.HasItemWithDate(abc))
                    {
                        Dal.IndieHealth51_1490Store.SaveChanges(abc);
                        actuallyAdded = true;
                    }

                    if (actuallyAdded)
                    {
                        LVViewData.Add(x);
                        OnPropertyChanged(nameof(LVViewData));
                    }
                }
            }
        }

        /// <summary>
        /// statusHandler is assigned before InitializeComponent so the XAML bindings find it. Init
        /// is not awaited.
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

            device = new Device(this);
            SwitchViewMode(viewMode);
        }

        /// <summary>
        /// View modes other than these two leave the view as it is.
        /// </summary>
        public async Task SwitchViewMode(BLEDevice.ViewMode viewMode)
        {
            switch (viewMode)
            {
                case BLEDevice.ViewMode.Connecting: await InitConnectViewMode(); break;
                case BLEDevice.ViewMode.Pairing: await InitPairingViewMode(); break;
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
            // When no device is paired, both frames stay hidden and no listening or upload starts.
            IsConnectFrameVisible = await device.IsAnyPaired();

            if (IsConnectFrameVisible)
            {
                device.StartListening();
                device.LoadStore();
                StartUploadProcess();
            }
        }

        private bool _IsConnectFrameVisible { get; set; } = false;
        public bool IsConnectFrameVisible
        {
            get => _IsConnectFrameVisible;
            set
            {
                _IsConnectFrameVisible = value;
                OnPropertyChanged("IsConnectFrameVisible");
            }
        }

        private bool _IsPairFrameVisible { get; set; } = false;
        public bool IsPairFrameVisible
        {
            get => _IsPairFrameVisible;
            set
            {
                _IsPairFrameVisible = value;
                OnPropertyChanged("IsPairFrameVisible");
            }
        }

        public List<string> SupportedPrefixes()
        {
            return device.SupportedPrefixes();
        }

        public async Task ChangeStatus(string status, bool shouldBlink)
        {
            statusHandler.Status = status;
            statusHandler.ShouldBlink = shouldBlink;
        }

        /// <summary>
        /// Passes the entry's Value on to the string overload.
        /// </summary>
        public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
        {
            ChangeStatus(status.Value, shouldBlink);
        }

        /// <summary>
        /// Setting stopUploadProcess lets the upload loop exit at its next check, which can take up
        /// to the three-second delay. Listening and connecting are stopped before device is
        /// cleared.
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

        /// <summary>
        /// Returns at once without doing anything; pairing starts from PairTapped instead.
        /// </summary>
        public Task ConnectBLE(BluetoothDevice bleDevice)
        {
            return Task.CompletedTask;
        }

        public Task StartPairing()
        {
            return Task.CompletedTask;
        }

        void PairTapped(object sender, EventArgs e)
        {
            device.StartPairing();
        }

        /// <summary>
        /// Guards LVViewData in AddCapturedViewData and RemoveCapturedValue.
        /// </summary>
        private object LVViewDataLock = new object();
        public async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            device.StartListeningForSerialNumber(bleDevice);
        }


        public String GetSerialNumber()
        {
            return device.deviceSerialNumber;
        }

        /// <summary>
        /// Matches on every field except SerialNumber and removes only the first match.
        /// </summary>
        public void RemoveCapturedValue(DataModels.Models.IndieHealth51_1490 y)
        {
            lock (LVViewDataLock)
            {
                ViewData removeViewData = LVViewData.Where(x => x.CaptureDateTime == y.CaptureDateTime && x.Systolic == y.Systolic && x.UserId == y.UserId && x.PulseRate == y.PulseRate && x.Diastolic == y.Diastolic).FirstOrDefault();
                if (removeViewData != null)
                {
                    LVViewData.Remove(removeViewData);
                    OnPropertyChanged("LVViewData");
                }
            }
        }

        private async Task MonitorForUploadTask()
        {
            while (!stopUploadProcess)
            {
                try
                {
                    // Rereads the store on each pass, so a reading saved after a pass began is
                    // picked up on the next one.
                    List<DataModels.Models.IndieHealth51_1490> pendingUploads = Dal.IndieHealth51_1490Store.GetAllPendingUploads();
                    foreach (DataModels.Models.IndieHealth51_1490 xyz in pendingUploads)
                    {
                        IndieHealth51_1490Request abc = new IndieHealth51_1490Request()
                        {
                            CaptureDateTime = xyz.CaptureDateTime,
                            Systolic = xyz.Systolic,
                            Diastolic = xyz.Diastolic,
                            PulseRate = xyz.PulseRate,
                            UserId = xyz.UserId,
                            SerialNumber = xyz.SerialNumber
                        };
                        // Submissions run one after another. The next reading waits for this
                        // response.
                        IndieHealth51_1490Response indieHealth51_1490Response = await CRACMethods.SubmitIndieHealth51_1490(abc, Security.SOEURL);
                        // A null or failed response leaves the reading pending, so it is retried
                        // three seconds later.
                        if (indieHealth51_1490Response != null && indieHealth51_1490Response.IsSuccess)
                        {
                            xyz.IsUploaded = true;
                            Dal.IndieHealth51_1490Store.SaveChanges(xyz);
                            // Removal is sent to the main thread because the bound collection
                            // raises UI change events.
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => RemoveCapturedValue(xyz));
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception ends the current pass but not the loop. The remaining pending
                    // readings wait for the next pass.
                    RALNEVEX.VSAppCenter.TrackError(e, new Dictionary<string, string>());
                }
                await Task.Delay(3000);
            }
            // Cleared on exit so that StartUploadProcess can start a new loop.
            monitorForUploadTask = null;
        }

        private bool stopUploadProcess = false;
        private Task monitorForUploadTask = null;
        public async Task StartUploadProcess()
        {
            if (monitorForUploadTask == null)
            {
                // The null check keeps a second call from starting a second loop while one is
                // running.
                monitorForUploadTask = Task.Run(() => MonitorForUploadTask());
            }
        }

        public string BLEDeviceType()
        {
            return device.BLEDeviceType();
        }
    }
}

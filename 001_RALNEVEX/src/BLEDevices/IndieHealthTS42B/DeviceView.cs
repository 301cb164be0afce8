/*
 * Shows a device's temperature readings in a Xamarin.Forms view and sends them to a remote
 * service. The constructor builds a Device helper and picks pairing or connecting mode. In
 * connecting mode the view starts listening, loads stored readings and starts a background upload
 * loop. Readings enter through AddCapturedViewData, which saves new ones to the local store and
 * adds them to the bound list. Every three seconds the loop submits pending store records and,
 * when a submission succeeds, marks the record uploaded and removes it from the list. Dispose
 * stops listening and sets the flag that ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using InTheHand.Bluetooth;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RALNEVEX.DataModels.Models;
using RALNEVEX.RestAPI.CRACResponse;
using RALNEVEX.RestAPI.CRACRequest;
using IndieHealthTS42BModel = RALNEVEX.DataModels.Models.IndieHealthTS42B;

namespace RALNEVEX.BLEDevices.IndieHealthTS42B
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceView : ContentView, IBLEDevice
    {
        public class ViewData
        {
            public double Temperature { get; set; }
            public IndieHealthTS42BModel.MeasurementSource Source { get; set; }
            public IndieHealthTS42BModel.MeasurementUnit Unit { get; set; }
            public string CaptureDateTime { get; set; }
            public string SerialNumber { get; set; }

            /// <summary>
            /// Appends °F when Unit is Farenheight and °C for any other unit, so 98.6 with
            /// Farenheight displays as "98.6°F".
            /// </summary>
            public string dTemperature { get { return Temperature.ToString() + (Unit == IndieHealthTS42BModel.MeasurementUnit.Farenheight ? "°F" : "°C"); } }
        }

        private StatusHandler _statusHandler { get; set; }
        /// <summary>
        /// The setter raises a change notification, so bindings to the status follow a replacement,
        /// including the null set in Dispose.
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

        private Device device;
        private ObservableCollection<ViewData> _LVViewData;
        /// <summary>
        /// Both AddCapturedViewData and RemoveCapturedValue lock on this object before touching
        /// LVViewData.
        /// </summary>
        private object LVViewDataLock = new object();
        /// <summary>
        /// The upload loop reads this flag before each pass, and only Dispose sets it to true.
        /// </summary>
        bool stopUploadProcess;
        /// <summary>
        /// Null means no loop is running, which lets StartUploadProcess start one; the loop sets it
        /// back to null when it exits.
        /// </summary>
        Task monitorForUploadTask;

        public DeviceView(BLEDevice.ViewMode viewMode)
        {
            // statusHandler is created before InitializeComponent, so bindings to it find an
            // object; Init is not awaited, so the constructor returns before mode setup completes.
            this.statusHandler = new StatusHandler();
            this.BindingContext = this;
            InitializeComponent();
            this.Init(viewMode);
        }


        public async Task Init(BLEDevice.ViewMode viewMode)
        {
            BindingContext = this;
            device = new Device(this);
            // Not awaited, so Init finishes before the chosen mode's setup does.
            SwitchViewMode(viewMode);
        }

        public async Task SwitchViewMode(BLEDevice.ViewMode viewMode)
        {
            // Only Connecting and Pairing have setup; any other mode leaves the frames as they
            // are.
            switch (viewMode)
            {
                case BLEDevice.ViewMode.Connecting:
                    await InitConnectViewMode();
                    break;
                case BLEDevice.ViewMode.Pairing:
                    await InitPairingViewMode();
                    break;
                default:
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
            device.isPairing = false;
            this.IsPairFrameVisible = false;
            // The connect frame is shown only when a paired device exists, and listening, store
            // loading and uploading start only in that case.
            this.IsConnectFrameVisible = await device.IsAnyPaired();

            if (this.IsConnectFrameVisible)
            {
                device.StartListening();
                device.LoadStore();
                this.StartUploadProcess();
            }
        }

        /// <summary>
        /// Created on first access, so bindings and additions never see a null collection.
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


        /// <summary>
        /// A reading whose CaptureDateTime string is already in the list is ignored. Otherwise a
        /// reading the store lacks is saved and shown. A reading the store already has is shown
        /// only when isInitialLoad is true. For example, a stored record reloaded at startup is
        /// displayed without being saved again, while a live reading already in the store is
        /// dropped.
        /// </summary>
        public void AddCapturedViewData(ViewData x, bool isInitialLoad)
        {
            lock (LVViewDataLock)
            {
                if (!LVViewData.Any(y => y.CaptureDateTime == x.CaptureDateTime))
                {
                    var doInsert = isInitialLoad;
                    var nHealthData = new IndieHealthTS42BModel()
                    {
                        Value = x.Temperature,
                        Source = x.Source,
                        Unit = x.Unit,
                        CaptureDateTime = x.CaptureDateTime,
                        SerialNumber = x.SerialNumber
                    };

                    if (!Dal.IndieHealthTS42BStore.HasItemWithDate(nHealthData))
                    {
                        Dal.IndieHealthTS42BStore.SaveChanges(nHealthData);
                        doInsert = true;
                    }

                    if (doInsert)
                    {
                        LVViewData.Add(x);
                        // Raised in addition to the collection's own change events, so bindings to
                        // the property itself also refresh.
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




        //Delegated Device Functions

        public List<string> SupportedPrefixes()
        {
            return device.SupportedPrefixes();
        }

        /// <summary>
        /// Does nothing and returns a completed task.
        /// </summary>
        public Task ConnectBLE(BluetoothDevice bleDevice)
        {
            return Task.CompletedTask;
        }

        public async Task ChangeStatus(string status, bool shouldBlink)
        {
            this.statusHandler.Status = status;
            this.statusHandler.ShouldBlink = shouldBlink; ;
        }

        public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
        {
            // Forwards the text of status.Value to the string overload without awaiting it.
            ChangeStatus(status.Value, shouldBlink);
        }

        /// <summary>
        /// Stops the device, then sets the loop flag; a loop already mid-pass ends after its
        /// current delay. statusHandler and device are nulled last, so these calls must come first.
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
            return Task.CompletedTask;
        }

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


        /// <summary>
        /// An item is removed only when capture time, temperature, source and unit all match; the
        /// temperature is compared with exact double equality against Value.
        /// </summary>
        public void RemoveCapturedValue(IndieHealthTS42BModel y)
        {
            lock (LVViewDataLock)
            {
                var item = LVViewData.Where(x =>
                        x.CaptureDateTime == y.CaptureDateTime &&
                        x.Temperature == y.Value &&
                        x.Source == y.Source &&
                        x.Unit == y.Unit
                    ).FirstOrDefault();

                if (item != null)
                {
                    LVViewData.Remove(item);
                    OnPropertyChanged(nameof(LVViewData));
                }
            }
        }
        /// <summary>
        /// Each pass reads the pending records and submits them one by one. A failed or null
        /// response leaves the record pending, so it is sent again on the next pass. An exception
        /// stops the rest of the pass and is reported to VSAppCenter.
        /// </summary>
        private async Task MonitorForUploadTask()
        {
            while (!stopUploadProcess)
            {
                try
                {
                    var pendingUploads = Dal.IndieHealthTS42BStore.GetAllPendingUploads();
                    foreach (var item in pendingUploads)
                    {
                        var request = new IndieHealthTS42BRequest()
                        {
                            CaptureDateTime = item.CaptureDateTime,
                            Value = item.Value,
                            Source = item.Source.ToString(),
                            Unit = item.Unit.ToString(),
                            SerialNumber = item.SerialNumber
                        };

                        var cracResponse = await CRACMethods.SubmitIndieHealthTS42B(request, Security.SOEURL);

                        if (cracResponse != null && cracResponse.IsSuccess)
                        {
                            item.IsUploaded = true;
                            Dal.IndieHealthTS42BStore.SaveChanges(item);
                            // The removal runs on the main thread because the collection is bound
                            // to the UI.
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => RemoveCapturedValue(item));
                        }
                    }
                }
                catch (Exception e)
                {
                    VSAppCenter.TrackError(e, new Dictionary<string, string>());
                }

                // The three-second pause follows every pass, including one that threw.
                await Task.Delay(3000);
            }

            // Clearing the field lets a later StartUploadProcess start a fresh loop.
            monitorForUploadTask = null;
        }

        public async Task StartUploadProcess()
        {
            if (monitorForUploadTask == null)
            {
                // Task.Run runs the loop on the thread pool rather than on the caller's thread.
                monitorForUploadTask = Task.Run(() => MonitorForUploadTask());
            }
        }

        public string BLEDeviceType()
        {
            return device.BLEDeviceType();
        }

    }
}

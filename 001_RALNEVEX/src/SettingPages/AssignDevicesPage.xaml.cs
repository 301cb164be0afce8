/*
 * Lists the serial numbers of nearby Bluetooth devices and lets the user assign each one to the
 * current patient or remove it. OnAppearing binds the page to itself, sizes a grid column by user
 * role and starts StartListeningForSerialNumbers on a background task. OnDisappearing cancels that
 * task through the shared token source. Each new serial number is looked up with
 * CRACMethods.DeviceRequest, turned into a row by FillViewDataItems and added to LVViewData on the
 * main thread. AssignTapped uses the row's AssignText to choose the server call, then refreshes
 * the row from the response.
 */
using InTheHand.Bluetooth;
using Newtonsoft.Json;
using RALNEVEX.BLEDevices;
using RALNEVEX.DataModels.Models;
using RALNEVEX.RestAPI.CRACRequest;
using RALNEVEX.RestAPI.CRACResponse;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RALNEVEX.SettingPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssignDevicesPage : ContentPage, INotifyPropertyChanged
    {
        #region ShouldShow
        /// <summary>
        /// Zero width keeps the column hidden until DeterminGridColumns picks a width for the
        /// user's role.
        /// </summary>
        private GridLength _ShouldShow { get; set; } = new GridLength(0);
        /// <summary>
        /// The setter notifies through both the base OnPropertyChanged and the PropertyChanged
        /// event declared below, so listeners on either are told.
        /// </summary>
        public GridLength ShouldShow
        {
            get
            {
                return _ShouldShow;
            }
            set
            {
                _ShouldShow = value;
                OnPropertyChanged(nameof(ShouldShow));
                RaisePropertyChangedEvent(nameof(ShouldShow));
            }
        }
        #endregion
        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChangedEvent(string propertyName)
        {
            // Copying the handler to a local means a subscriber removed between the null check and
            // the call cannot make the call hit null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) { handler(this, new PropertyChangedEventArgs(propertyName)); }
        }
        private bool _showActivityIndicator;
        /// <summary>
        /// Set to true while a found serial number is looked up on the server, and back to false
        /// once its row is queued.
        /// </summary>
        public bool ShowActivityIndicator
        {
            get
            {
                return _showActivityIndicator;
            }
            set
            {
                _showActivityIndicator = value;
                RaisePropertyChangedEvent(nameof(ShowActivityIndicator));
            }
        }

        /// <summary>
        /// Rebuilt on each run of the polling loop, with one entry per matched device; serialNumber
        /// stays empty until that device reports one.
        /// </summary>
        private List<PairInfo> pairInfos;
        /// <summary>Ends this appearance's polling loop when the page is left.</summary>
        private CancellationTokenSource searching;
        
        /// <summary>
        /// The status text and blink flag are written into statusHandler; the overload below passes
        /// the Value of a predefined string.
        /// </summary>
        public async Task ChangeStatus(string status, bool shouldBlink)
        {
            statusHandler.Status = status;
            statusHandler.ShouldBlink = shouldBlink;
        }
        public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
        {
            ChangeStatus(status.Value, shouldBlink);
        }

        private BLEDevices.StatusHandler _statusHandler { get; set; }
        public BLEDevices.StatusHandler statusHandler
        {
            get { return _statusHandler; }
            set
            {
                _statusHandler = value;
                OnPropertyChanged(nameof(statusHandler));
            }
        }

        public AssignDevicesPage()
        {
            statusHandler = new StatusHandler();
            InitializeComponent();
        }


        protected override async void OnAppearing()
        {
            // Bindings such as LVViewData, ShouldShow and statusHandler resolve against the page
            // itself.
            BindingContext = this;
            DeterminGridColumns();
            Title = "Assign Devices to " + RALNEVEX.Security.CurrentPatientInfoDisplay;
            // The polling loop is not awaited, so the page appears without waiting for serial
            // numbers. It runs until the page disappears.
            searching = new CancellationTokenSource();
            CancellationToken token = searching.Token;
            Task.Run(() => StartListeningForSerialNumbers(token));
            base.OnAppearing();
        }
        /// <summary>
        /// Patient users get a zero-width column, and all other users get a one-star share of the
        /// remaining grid width.
        /// </summary>
        private async Task DeterminGridColumns()
        {
            if (RALNEVEX.Security.CurrentUserIsPatient)
            {
                ShouldShow = new GridLength(0);

            }
            else
            {
                ShouldShow = new GridLength(1, GridUnitType.Star);
            }
            
        }
        protected override void OnDisappearing()
        {
            // Cancel only flags the token, so the loop stops at its next condition check. The null
            // check covers a page that disappears before it ever appeared.
            searching?.Cancel();
            base.OnDisappearing();
        }
        #region ListData
        ObservableCollection<ViewData> _LVViewData;
        public ObservableCollection<ViewData> LVViewData
        {
            get
            {
                // Created on first read, so the XAML binding and AddViewData never get null.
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
        /// LVViewData is not cleared when polling restarts on a new appearance, so the same serial
        /// can be found again. This check keeps one row per serial number.
        /// </summary>
        public void AddViewData(ViewData x)
        {
            if (!LVViewData.Any(y => y.SerialNumber == x.SerialNumber))
            {
                LVViewData.Add(x);
                OnPropertyChanged(nameof(LVViewData));
            }
        }

        /// <summary>
        /// The row is reset to unassigned defaults and then overridden. A PatientId of zero or less
        /// leaves "Assign" and an empty AssignedTo. A PatientId equal to CurrentPatientID gives
        /// "Yes" and "Un-Assign". Any other patient gives "Re-Assign" for staff users but keeps
        /// "Assign" for patient users.
        /// </summary>
        public async Task<ViewData> FillViewDataItems(ViewData viewData, DeviceResponse deviceResponse)
        {
            viewData.AssignedTo = "";
            viewData.AssignText = "Assign";
            viewData.IsAssignedToCurrentPatient = "No";
            
            if (deviceResponse.PatientId > 0)
            {
                if (RALNEVEX.Security.CurrentPatientID == deviceResponse.PatientId)
                {
                    viewData.IsAssignedToCurrentPatient = "Yes";
                    viewData.AssignText = "Un-Assign";
                }
                else if (!RALNEVEX.Security.CurrentUserIsPatient)
                {
                    viewData.AssignText = "Re-Assign";
                }
                // Lastname "L", Firstname "F" and VisibleId "7" give "L, F (7)". An empty first
                // name gives "L (7)".
                viewData.AssignedTo = deviceResponse.Lastname + (string.IsNullOrEmpty(deviceResponse.Firstname) ? "" : ", " + deviceResponse.Firstname) + " (" + deviceResponse.VisibleId + ")";
                
            }
            
            return viewData;
        }
        #endregion

        /// <summary>
        /// pairedDevice is null for entries that come from stored pairings. startedListening makes
        /// sure StartListeningForSerialNumber is called only once per entry.
        /// </summary>
        public class PairInfo
        {
            public BluetoothDevice pairedDevice { get; set; }
            public IBLEDevice device { get; set; }
            public string serialNumber { get; set; }
            public bool startedListening { get; set; }
        }

        public async Task StartListeningForSerialNumbers(CancellationToken token)
        {
            // (Re)initialize status
            ChangeStatus(StatusHandler.Strings.Initializing, false);
            List<IBLEDevice> devices = new List<IBLEDevice>();

            
            foreach (ContentView x in RALNEVEX.Devices.listOfDevices)
            {
                devices.Add(x as IBLEDevice);
            }

            var pairedDevices = await Bluetooth.GetPairedDevicesAsync();
            List<BLEPairedDevice> blePairedDevices = Dal.BLEPairedDeviceStore.GetAll();
            pairInfos = new List<PairInfo>();

            // Every OS-paired device is crossed with every device view. A pair is kept when the
            // lowercased Bluetooth name starts with one of the view's prefixes, so prefixes only
            // match if they are lower case. For example, "ABC-12" becomes "abc-12" and matches
            // "abc". A null name gives null, which is not true, so that pair is dropped.
            pairInfos = pairedDevices.SelectMany(pd => devices, (pd, d) => new { pd, d }).Where(b => b.d.SupportedPrefixes().Any(sd => b.pd.Name?.ToLower().StartsWith(sd) == true)).Select(b => new PairInfo
            {
                pairedDevice = b.pd,
                device = b.d,
                startedListening = false
            }).ToList();

            // Adds one entry for each device view whose type matches a stored pairing's
            // bleDeviceType. Such a view can appear here as well as in the prefix matches above.
            pairInfos.AddRange(devices.Where(d => blePairedDevices.Any(x => x.bleDeviceType == d.BLEDeviceType())).Select(d => new PairInfo
            {
                pairedDevice = null,
                device = (IBLEDevice)d,
                startedListening = false
            }).ToList());

            // Only if there are actually some paired devices should we update the status

            if (pairInfos.Count > 0)
            {
                ChangeStatus(StatusHandler.Strings.Searching, true);


                // Polls every 700 ms and exits once every entry has reported a serial number or the
                // page is left.
                while (!token.IsCancellationRequested && pairInfos.Any(x => string.IsNullOrEmpty(x.serialNumber)))
                {
                    foreach (PairInfo pairInfo in pairInfos)
                    {
                        if (!pairInfo.startedListening)
                        {
                            pairInfo.device.StartListeningForSerialNumber(pairInfo.pairedDevice);
                            pairInfo.startedListening = true;
                        }

                        if (string.IsNullOrEmpty(pairInfo.serialNumber))
                        {
                            // Update the serial number of the device if it has become available since the last loop
                            pairInfo.serialNumber = pairInfo.device.GetSerialNumber();

                            // Ooh we got one! Add a row with the new serial number
                            if (!string.IsNullOrEmpty(pairInfo.serialNumber))
                            {
                                ShowActivityIndicator = true;
                                ViewData viewData = new ViewData { SerialNumber = pairInfo.serialNumber };
                                // With no OS-paired device to take a name from, the device type is
                                // shown as the name instead.
                                viewData.Name = pairInfo.pairedDevice == null ? pairInfo.device.BLEDeviceType() : pairInfo.pairedDevice.Name;


                                DeviceResponse deviceResponse = await CRACMethods.DeviceRequest(new RestAPI.CRACRequest.DeviceRequest()
                                {
                                    SerialNumber = viewData.SerialNumber
                                }, Security.CurrentUser);

                                viewData = await FillViewDataItems(viewData, deviceResponse);

                                // The loop runs off the UI thread, so the bound collection is only
                                // changed on the main thread.
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => AddViewData(viewData));
                                ShowActivityIndicator = false;
                            }
                        }
                    }

                    // The delay does not take the token, so a cancellation can take up to 700 ms
                    // to be noticed.
                    await Task.Delay(700);
                }
                // A cancelled run returns without writing the final "captured" status.
                if (token.IsCancellationRequested)
                    return;
                ChangeStatus("All serial numbers captured", false);
            }
            else
            {
                ChangeStatus(StatusHandler.Strings.NoPairedDevices.Value, false);
            }
        }

        private async void AssignTapped(object sender, EventArgs e)
        {
            var b = (Button)sender;
            ViewData viewData = (ViewData)b.BindingContext;
            // The button's BindingContext is the row. Looking it up again by serial number gets
            // the instance that is held in LVViewData.
            viewData = LVViewData.Where(x => x.SerialNumber == viewData.SerialNumber).FirstOrDefault();

            if (viewData != null)
            {
                // Both labels assign the device to CurrentPatientID; "Re-Assign" moves it away
                // from another patient.
                if (viewData.AssignText == "Assign" || viewData.AssignText == "Re-Assign")
                {
                    DeviceResponse deviceResponse = await CRACMethods.AssignDeviceRequest(new AssignDeviceRequest()
                    {
                        SerialNumber = viewData.SerialNumber,
                        PatientId = RALNEVEX.Security.CurrentPatientID
                    }, Security.CurrentUser);

                    viewData = await FillViewDataItems(viewData, deviceResponse);

                }
                else if (viewData.AssignText == "Un-Assign")
                {
                    // A PatientId of -1 removes the assignment. If the response carries a
                    // PatientId of zero or less, FillViewDataItems turns the row back to "Assign".
                    DeviceResponse deviceResponse = await CRACMethods.AssignDeviceRequest(new AssignDeviceRequest()
                    {
                        SerialNumber = viewData.SerialNumber,
                        PatientId = -1
                    }, Security.CurrentUser);

                    viewData = await FillViewDataItems(viewData, deviceResponse);
                }
                
                // FillViewDataItems returns the same instance. Writing it back at its own index
                // raises a replace change, so the list redraws the row with its new texts.
                LVViewData[LVViewData.IndexOf(viewData)] = viewData;

            }
        }
        /// <summary>
        /// The fields are all strings bound to the row. AssignText also serves as the state that
        /// AssignTapped checks to choose the action.
        /// </summary>
        public class ViewData
        {
            public string Name { get; set; }
            public string SerialNumber { get; set; }
            public string IsAssignedToCurrentPatient { get; set; }
            public string AssignedTo { get; set; }
            public string AssignText { get; set; }
        }
    }
}

/*
 * Reads serial numbers from Bluetooth devices and lists them on a page that binds to itself. Each
 * time the page appears, a background loop matches paired Bluetooth devices and stored BLE
 * pairings to known device handlers, starts each handler listening, and polls them every 700 ms
 * until every entry has a serial number or the page's disappearance cancels the token. Each newly
 * read serial number is sent in a device registration request and then added, on the main thread,
 * to a collection of serial numbers with no duplicates. Status text and blinking are written to a
 * StatusHandler created in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALNEVEX.BLEDevices;
using RALNEVEX.DataModels.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using InTheHand.Bluetooth;

namespace RALNEVEX.SettingPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ViewDeviceSerialNumbersPage : ContentPage, System.ComponentModel.INotifyPropertyChanged
    {
        private bool _showActivityIndicator;
        /// <summary>
        /// Rebuilt from scratch at the start of each search run, so entries never carry over
        /// between appearances.
        /// </summary>
        private List<PairInfo> pairInfos { get; set; }
        /// <summary>
        /// One search entry: a device handler plus the Bluetooth device it was matched to, or null
        /// when the entry comes from a stored pairing; startedListening makes sure listening is
        /// started only once per entry.
        /// </summary>
        public class PairInfo
        {
            public BluetoothDevice pairedDevice { get; set; }
            public IBLEDevice device { get; set; }
            public string serialNumber { get; set; }
            public bool startedListening { get; set; }
        }
        public ViewDeviceSerialNumbersPage()
        {
            statusHandler = new StatusHandler();
            InitializeComponent();
        }

        /// <summary>
        /// Property changed event handler
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises a property change event for the passed string
        /// </summary>
        /// <param name="propertyName">string denoting the changed property</param>
        protected void RaisePropertyChangedEvent(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Controls indicator showing action
        /// </summary>
        public bool ShowActivityIndicator
        {
            get { return _showActivityIndicator; }
            set
            {
                _showActivityIndicator = value;
                RaisePropertyChangedEvent("ShowActivityIndicator");
            }
        }

        /// <summary>
        /// Contains no await, so it finishes synchronously; this is why callers can call it without
        /// awaiting.
        /// </summary>
        public async Task ChangeStatus(string status, bool shouldBlink)
        {
            statusHandler.Status = status;
            statusHandler.ShouldBlink = shouldBlink;
        }
        /// <summary>
        /// Forwards the entry's Value to the string overload.
        /// </summary>
        public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
        {
            ChangeStatus(status.Value, shouldBlink);
        }


        StatusHandler _statusHandler { get; set; }
        /// <summary>
        /// StatusHandler - Controls displaying of processes when long process' start.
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
                // Uses the base class's OnPropertyChanged rather than RaisePropertyChangedEvent,
                // which raises the event declared on this page.
                OnPropertyChanged(nameof(statusHandler));
            }
        }
        /// <summary>Ends this appearance's search when the page is left.</summary>
        private CancellationTokenSource searching;
        protected override async void OnAppearing()
        {
            BindingContext = this;

            // The search runs on a worker task and is not awaited, so every appearance of the page
            // starts a new search, which runs until the page disappears.
            searching = new CancellationTokenSource();
            CancellationToken token = searching.Token;
            Task.Run(() => StartListeningForSerialNumbers(token));
            base.OnAppearing();
        }
        protected override void OnDisappearing()
        {
            searching?.Cancel();
            base.OnDisappearing();
        }
        ObservableCollection<ViewData> _LVViewData { get; set; }
        public ObservableCollection<ViewData> LVViewData
        {
            get
            {
                // Created lazily, so the getter never returns null unless the setter was given
                // null.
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
        
        public class ViewData
        {
            public string Name { get; set; }
            public string SerialNumber { get; set; }
        }
        public void AddViewData(ViewData x)
        {
            // Duplicates are found by serial number alone: a second device reporting an already
            // listed number is dropped, even if its name differs.
            if (!LVViewData.Any(y => y.SerialNumber == x.SerialNumber))
            {
                LVViewData.Add(x);
                OnPropertyChanged(nameof(LVViewData));
            }
        }
        public async Task StartListeningForSerialNumbers(CancellationToken token)
        {
            ChangeStatus(StatusHandler.Strings.Initializing, false);
            var devices = new List<IBLEDevice>();
            foreach(var device in Devices.listOfDevices)
            {
                devices.Add(device as IBLEDevice);
            }

            var pairedDevices = await Bluetooth.GetPairedDevicesAsync();
            var blePairedDevices = Dal.BLEPairedDeviceStore.GetAll();
            pairInfos = new List<PairInfo>();
            // A cross join: every paired device is tested against every handler, and one entry is
            // made per handler whose prefix starts the lowercased device name. For example, a
            // device named "Abc-7" matches a prefix "abc". A device with a null name matches
            // nothing. A device matching two handlers yields two entries.
            pairInfos = (from pd in pairedDevices
                         from d in devices
                         where d.SupportedPrefixes().Any(sd => pd.Name?.ToLower().StartsWith(sd) == true)
                         select new PairInfo
                         {
                             pairedDevice = pd,
                             device = d,
                             startedListening = false
                         }).ToList();
            // Adds one entry, with no Bluetooth device, for each handler whose BLEDeviceType
            // equals the type of any stored pairing. A handler can therefore appear both here and
            // in the prefix matches.
            pairInfos.AddRange(devices.Where(d => 
            {
                return blePairedDevices.Any(x => x.bleDeviceType == d.BLEDeviceType());
            }).Select(d => new PairInfo
            {
                pairedDevice = null,
                device = d,
                startedListening = false
            }).ToList());
            if (pairInfos.Count > 0)
            {
                ChangeStatus(StatusHandler.Strings.Searching, true);
                // The loop exits once every entry holds a non-empty serial number or the page is
                // left, and it polls all entries every 700 ms until then.
                while (!token.IsCancellationRequested && pairInfos.Any(x => string.IsNullOrEmpty(x.serialNumber)))
                {
                    foreach (var pi in pairInfos)
                    {
                        if (!pi.startedListening)
                        {
                            // Receives null for entries added from stored pairings.
                            pi.device.StartListeningForSerialNumber(pi.pairedDevice);
                            pi.startedListening = true;
                        }
                        if (string.IsNullOrEmpty(pi.serialNumber))
                        {
                            // Polled on every pass until it returns a non-empty value; null or
                            // empty means the serial number has not arrived yet.
                            pi.serialNumber = pi.device.GetSerialNumber();
                            if (!string.IsNullOrEmpty(pi.serialNumber))
                            {
                                // Kept on only while the registration request for this serial
                                // number is awaited.
                                ShowActivityIndicator = true;
                                var viewData = new ViewData
                                {
                                    SerialNumber = pi.serialNumber,
                                    Name = pi.pairedDevice == null ? pi.device.BLEDeviceType() : pi.pairedDevice.Name
                                };
                                //Register new device. 
                                await CRACMethods.DeviceRequest(new RestAPI.CRACRequest.DeviceRequest { SerialNumber = viewData.SerialNumber }, Security.CurrentUser);
                                // The loop runs on a worker task, so the change to the bound
                                // collection is passed to the main thread. The item may be added
                                // only after the loop has moved on.
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => AddViewData(viewData));
                                ShowActivityIndicator = false;
                            }
                        }
                    }
                    // The delay is not given the token, so a cancellation is noticed up to 700 ms
                    // late.
                    await Task.Delay(700);
                }
                // A cancelled run returns here without writing a status, so it does not overwrite
                // the status of a later appearance.
                if (token.IsCancellationRequested)
                    return;
                ChangeStatus("All serial numbers captured", false);
            }
            else
            {
                // Reached when no paired device name matched a prefix and no stored pairing
                // matched a handler type.
                ChangeStatus(StatusHandler.Strings.NoPairedDevices.Value, false);
            }
        }
    }
}

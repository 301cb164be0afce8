/*
 * Keeps two bound lists of captured readings on a page and uploads them: blood pressure values
 * (OMRONValues) and glucose values (GlucoseReadingRx). The constructor binds the page to itself
 * and starts four endless background tasks: two status blinkers, the start-up of the BLE
 * listeners, and the upload loop. Readings enter through AddCapturedOMRONValue or
 * AddCapturedOneTouchValue, which save new ones to the Dal stores and show them. The upload loop
 * sends the stores' pending rows through CRACMethods and, on success, marks each row uploaded and
 * removes its row from the list. LoadStores fills the lists from the pending rows at start.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using RALNEVEX.RestAPI.CRACRequest;
using static RALNEVEX.VerioHelper;

namespace RALNEVEX
{
    public partial class MainPageOriginal : ContentPage
    {
        /// <summary>
        /// Backing field for OmronValues, created lazily by that property's getter.
        /// </summary>
        ObservableCollection<OMRONValues> omronValues;

        /// <summary>
        /// One blood pressure reading as shown in the list. The d-prefixed members return the
        /// values as strings for binding.
        /// </summary>
        public class OMRONValues
        {
            public int Systolic { get; set; }
            public int Diastolic { get; set; }
            public int PulseRate { get; set; }
            public int MeanArterialPressure { get; set; }
            /// <summary>
            /// Kept as a string, so the duplicate checks in AddCapturedOMRONValue and
            /// RemoveCapturedOMRONValue compare the exact text.
            /// </summary>
            public string CaptureDateTime { get; set; }
            public string SerialNumber { get; set; }

            public string dSystolic
            {
                get
                {
                    return Systolic.ToString();
                }
            }

            public string dDiastolic
            {
                get
                {
                    return Diastolic.ToString();
                }
            }

            public string dPulseRate
            {
                get
                {
                    return PulseRate.ToString();
                }
            }

            public string dMeanArterialPressure
            {
                get
                {
                    return MeanArterialPressure.ToString();
                }
            }

            public string dCaptureDateTime
            {
                get
                {
                    return CaptureDateTime;
                }
            }
        }

        /// <summary>
        /// Backing field for OneTouchValues, created lazily by that property's getter.
        /// </summary>
        ObservableCollection<GlucoseReadingRx> oneTouchValues;

        OneTouchBLE oneTouchBLE;
        OMRONBLE omronBLE;
        /// <summary>
        /// Bound status text. ChangeOmronStatus sets it and raises the change notification. Its
        /// starting value is not in StatusFlasherStrings, so it is shown without blinking.
        /// </summary>
        public string omronStatus { get; set; } = "Starting...";
        public int omronStatusOpacity { get; set; } = 1;

        public string oneTouchStatus { get; set; } = "Starting...";
        public int oneTouchStatusOpacity { get; set; } = 1;

        /// <summary>
        /// Status texts that make the matching status label blink. The flashers compare them with
        /// exact string equality.
        /// </summary>
        public List<string> StatusFlasherStrings =
        new List<string>{
            "Waiting/Searching",
             "Checking bluetooth availability",
        };

        public MainPageOriginal()
        {
            InitializeComponent();

            // The page is its own binding source, so XAML bindings resolve to the public
            // properties below and refresh on each OnPropertyChanged call by name.
            BindingContext = this;
            // Each task runs forever. The returned tasks are discarded, so the constructor returns
            // at once.
            _ = Task.Run(() => OneTouchStatusFlasher());
            _ = Task.Run(() => OmronStatusFlasher());
            _ = Task.Run(() => StartListening());
            _ = Task.Run(() => UploadProcess());
        }

        async Task UploadProcess()
        {
            // The lists are bound to the page, so they are filled and emptied on the UI thread.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(LoadStores);

            // Each pass pushes glucose rows first, then blood pressure rows, then waits 3 seconds.
            // A failed or null response leaves the row pending, so it is sent again on a later
            // pass.
            while (true)
            {
                try
                {
                    var items = RALNEVEX.Dal.OneTouchStore.GetAllPendingUploads();

                    foreach (var capturedItem in items)
                    {
                        var req = new OneTouchRequest
                        {
                            CaptureDateTime = capturedItem.CaptureDateTime,
                            Glucose = capturedItem.Glucose,
                            SerialNumber = capturedItem.SerialNumber
                        };

                        var reqResponse = await CRACMethods.SubmitOneTouch(req, SOEURL);

                        // The row is marked uploaded only on an explicit success. The visible list
                        // row is then removed on the UI thread, as the bound collection needs.
                        if (reqResponse != null && reqResponse.IsSuccess == true)
                        {
                            capturedItem.IsUploaded = true;
                            RALNEVEX.Dal.OneTouchStore.SaveChanges(capturedItem);
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => RemoveCapturedOneTouchValue(capturedItem));
                        }
                    }


                    var items2 = RALNEVEX.Dal.OmronStore.GetAllPendingUploads();

                    foreach (var capturedItem in items2)
                    {
                        var req = new OmronRequest
                        {
                            CaptureDateTime = capturedItem.CaptureDateTime,
                            Systolic = capturedItem.Systolic,
                            Diastolic = capturedItem.Diastolic,
                            PulseRate = capturedItem.PulseRate,
                            SerialNumber = capturedItem.SerialNumber
                        };

                        var reqResponse = await CRACMethods.SubmitOmron(req, SOEURL);

                        if (reqResponse != null && reqResponse.IsSuccess == true)
                        {
                            capturedItem.IsUploaded = true;
                            RALNEVEX.Dal.OmronStore.SaveChanges(capturedItem);
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => RemoveCapturedOMRONValue(capturedItem));
                        }
                    }
                }
                catch (Exception ex)
                {
                    VSAppCenter.TrackError(ex, new Dictionary<string, string>());
                }

                await Task.Delay(3000);
            }
        }

        /// <summary>
        /// Finds the shown reading by capture time and glucose value. FirstOrDefault means at most
        /// one matching row is removed. If nothing matches, the list is left as it is.
        /// </summary>
        public void RemoveCapturedOneTouchValue(DataModels.Models.OneTouch x)
        {
            var item = OneTouchValues.Where(y => y.CaptureDateTime == x.CaptureDateTime && y.mgdl == x.Glucose).FirstOrDefault();
            if (item != null)
            {
                OneTouchValues.Remove(item);
                OnPropertyChanged("OneTouchValues");
            }
        }

        /// <summary>
        /// Matches on capture time, systolic and diastolic. Pulse rate and serial number are not
        /// compared.
        /// </summary>
        public void RemoveCapturedOMRONValue(DataModels.Models.Omron x)
        {
            var item = OmronValues.Where(y => y.CaptureDateTime == x.CaptureDateTime && y.Systolic == x.Systolic && y.Diastolic == x.Diastolic).FirstOrDefault();
            if (item != null)
            {
                OmronValues.Remove(item);
                OnPropertyChanged("OmronValues");
            }
        }

        /// <summary>
        /// Passes isInitialLoad as true, so each pending row is shown even though it is already
        /// stored. The add methods skip the save because HasItemWithDate finds the row.
        /// </summary>
        public void LoadStores()
        {
            var omronData = Dal.OmronStore.GetAllPendingUploads();
            var oneTouchData = Dal.OneTouchStore.GetAllPendingUploads();

            foreach (var item in omronData)
            {
                AddCapturedOMRONValue(new OMRONValues
                {
                    CaptureDateTime = item.CaptureDateTime,
                    Diastolic = item.Diastolic,
                    Systolic = item.Systolic,
                    PulseRate = item.PulseRate,
                    MeanArterialPressure = item.MeanArterialPressure,
                    SerialNumber = item.SerialNumber
                }, true);
            }

            foreach (var item in oneTouchData)
            {
                AddCapturedOneTouchValue(
                    new GlucoseReadingRx
                    {
                        mgdl = item.Glucose,
                        CaptureDateTime = item.CaptureDateTime,
                        SerialNumber = item.SerialNumber
                    }, true);
            }
        }

        public void ChangeOmronStatus(string status)
        {
            omronStatus = status;

            OnPropertyChanged("omronStatus");
        }

        async Task OmronStatusFlasher()
        {
            while (true)
            {
                // Blinks only while the status is one of StatusFlasherStrings. Opacity 1 with a
                // listed status gives 0, and opacity 0 always gives 1, so the label toggles every
                // 700 ms. Any other status keeps it at 1.
                omronStatusOpacity = omronStatusOpacity == 1 ? (StatusFlasherStrings.Any(x => x == omronStatus) ? 0 : 1) : 1;
                OnPropertyChanged("omronStatusOpacity");
                await Task.Delay(700);
            }
        }

        public void ChangeOneTouchStatus(string status)
        {
            oneTouchStatus = status;

            OnPropertyChanged("oneTouchStatus");
        }

        async Task OneTouchStatusFlasher()
        {
            while (true)
            {
                // Same toggle rule as OmronStatusFlasher, applied to oneTouchStatus.
                oneTouchStatusOpacity = oneTouchStatusOpacity == 1 ? (StatusFlasherStrings.Any(x => x == oneTouchStatus) ? 0 : 1) : 1;
                OnPropertyChanged("oneTouchStatusOpacity");
                await Task.Delay(700);
            }
        }

        public ObservableCollection<OMRONValues> OmronValues
        {
            get
            {
                if (omronValues == null)
                {
                    omronValues = new ObservableCollection<OMRONValues>();
                }

                return omronValues;
            }

            set
            {
                omronValues = value;
            }
        }

        /// <summary>
        /// Only one row may exist per capture time string. When the store has no row with that
        /// date, the reading is saved and shown. When it already does, the reading is shown only on
        /// an initial load. So a live reading that is already stored, for example one uploaded
        /// earlier, does not appear again.
        /// </summary>
        public void AddCapturedOMRONValue(OMRONValues x, bool isInitialLoad)
        {
            if (!OmronValues.Any(y => (y.dCaptureDateTime == x.dCaptureDateTime)))
            {
                bool save = isInitialLoad;

                var data = new DataModels.Models.Omron
                {
                    Systolic = x.Systolic,
                    Diastolic = x.Diastolic,
                    MeanArterialPressure = x.MeanArterialPressure,
                    PulseRate = x.PulseRate,
                    CaptureDateTime = x.CaptureDateTime,
                    SerialNumber = x.SerialNumber
                };

                if ((!Dal.OmronStore.HasItemWithDate(data)))
                {
                    Dal.OmronStore.SaveChanges(data);
                    save = true;
                }

                if (save == true)
                {
                    OmronValues.Add(x);
                    OnPropertyChanged("OmronValues");
                }
            }
        }

        public ObservableCollection<GlucoseReadingRx> OneTouchValues
        {
            get
            {
                if (oneTouchValues == null)
                {
                    oneTouchValues = new ObservableCollection<GlucoseReadingRx>();
                }

                return oneTouchValues;
            }

            set
            {
                oneTouchValues = value;
            }
        }

        /// <summary>
        /// Follows the same rules as AddCapturedOMRONValue: one row per CaptureDateTime in the
        /// list, a save only when HasItemWithDate is false, and a stored item shown only when
        /// isInitialLoad is true.
        /// </summary>
        public void AddCapturedOneTouchValue(GlucoseReadingRx x, bool isInitialLoad)
        {
            if (!OneTouchValues.Any(y => (y.CaptureDateTime == x.CaptureDateTime)))
            {
                bool save = isInitialLoad;

                var data = new DataModels.Models.OneTouch
                {
                    Glucose = x.mgdl,
                    CaptureDateTime = x.CaptureDateTime,
                    SerialNumber = x.SerialNumber
                };

                if (!(Dal.OneTouchStore.HasItemWithDate(data)))
                {
                    Dal.OneTouchStore.SaveChanges(data);
                    save = true;
                }

                if (save == true)
                {
                    OneTouchValues.Add(x);
                    OnPropertyChanged("OneTouchValues");
                }
            }
        }

        bool _oneTouchPairVisible { get; set; }

        /// <summary>
        /// The setter raises the change notification, so a write from the BLE code updates the
        /// visibility of the bound pair control.
        /// </summary>
        public bool oneTouchPairVisible
        {
            get
            {
                return _oneTouchPairVisible;
            }
            set
            {
                _oneTouchPairVisible = value;
                OnPropertyChanged("oneTouchPairVisible");
            }
        }

        bool _omronPairVisible { get; set; }

        public bool omronPairVisible
        {
            get
            {
                return _omronPairVisible;
            }
            set
            {
                _omronPairVisible = value;
                OnPropertyChanged("omronPairVisible");
            }
        }

        /// <summary>
        /// Creates each BLE object only once and hands it this page, then starts it. The glucose
        /// listener is started before the blood pressure listener.
        /// </summary>
        async Task StartListening()
        {
            if (oneTouchBLE == null)
            {
                oneTouchBLE = new OneTouchBLE(this);
            }
            oneTouchBLE.StartOneTouch();

            if (omronBLE == null)
            {
                omronBLE = new OMRONBLE(this);
            }
            omronBLE.StartOMRON();
        }

        void PairClicked(object sender, EventArgs e)
        {
            omronBLE.StartPair();
        }

        /// <summary>
        /// The pairing path depends on the device maker. StartPairSamsung is used when
        /// DeviceInfo.Manufacturer, lowercased, equals the literal checked, and StartPairOther is
        /// used otherwise.
        /// </summary>
        void PairVerioFlexClicked(object sender, EventArgs e)
        {
            if (Xamarin.Essentials.DeviceInfo.Manufacturer.ToLower() == "samsung")
            {
                oneTouchBLE.StartPairSamsung();
            }
            else
            {
                oneTouchBLE.StartPairOther();
            }
        }

        /// <summary>
        /// Endpoint passed to every SubmitOneTouch and SubmitOmron call in UploadProcess.
        /// </summary>
        public static string SOEURL = "https://uploads.vitals.example/";
        public static string APPDEVELOPERKEY = "YOUR_APP_DEVELOPER_KEY";
        /// <summary>
        /// Month-day-year with a 24-hour clock, so 3:05 PM shows as 15:05.
        /// </summary>
        public static string DateTimeDisplayFormat = "MM-dd-yyyy HH:mm";
    }
}

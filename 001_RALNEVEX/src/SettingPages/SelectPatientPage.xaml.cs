/*
 * Shows the patients returned for the current user and site, lets the user switch the list between
 * last-name and visible-ID order, and makes a tapped patient the current one before opening
 * AssignDevicesPage. The page is its own binding context, so each property setter raises
 * PropertyChanged to refresh the XAML. Every appearance reloads the list through GetPatients,
 * which swaps in a fresh collection and marks it as sorted by last name. The two sort commands
 * reorder that same collection in place, and only when the sort mode actually changes.
 */
using RALNEVEX.RestAPI.CRACResponse;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RALNEVEX.SettingPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectPatientPage : ContentPage, INotifyPropertyChanged
    {
        public class PatientListViewInfo
        {
            public int PatientId { get; set; }
            public string Firstname { get; set; }
            public string Lastname { get; set; }
            public string VisibleId { get; set; }
            public string LastAndFirstname { get; set; }

            public PatientListViewInfo(PatientsResponse.PatientResponse patientResponse)
            {
                PatientId = patientResponse.PatientID;
                Firstname = patientResponse.FirstName;
                Lastname = patientResponse.LastName;
                VisibleId = patientResponse.VisibleID;
                // Builds the display name, e.g. last "A" and first "B" gives "A, B"; a null or
                // empty first name gives just "A" with no trailing comma.
                LastAndFirstname = patientResponse.LastName + (string.IsNullOrEmpty(patientResponse.FirstName) ? "" : ", " + patientResponse.FirstName);

            }
        }



        #region Constructor
        public SelectPatientPage()
        {
            InitializeComponent();
            // Bindings resolve against this page's own properties, which is why the page
            // implements INotifyPropertyChanged.
            BindingContext = this;
        }
        #endregion

        #region Events
        protected override void OnAppearing()
        {
            Listener.Reset();
            // GetPatients is async void and is not awaited, so base.OnAppearing runs while the
            // request is still pending and the list fills in later.
            GetPatients();
            base.OnAppearing();
        }
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChangedEvent(string propertyName)
        {
            // Copying the delegate to a local keeps a subscriber that is removed between the null
            // check and the call from causing a null reference.
            PropertyChangedEventHandler handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Properties
        private bool _showActivityIndicator = false;
        public bool ShowActivityIndicator
        {
            get
            {
                return _showActivityIndicator;
            }
            set
            {
                _showActivityIndicator = value;
                RaisePropertyChangedEvent("ShowActivityIndicator");
            }
        }

        private ObservableCollection<PatientListViewInfo> _Patients;
        public ObservableCollection<PatientListViewInfo> Patients
        {
            get
            {
                // Created on first read, so a binding that reads before any load gets an empty
                // list rather than null.
                if (_Patients == null)
                    _Patients = new ObservableCollection<PatientListViewInfo>();
                return _Patients;
            }
            set
            {
                _Patients = value;
                RaisePropertyChangedEvent("Patients");
            }
        }

        private bool _isSortedByLastName;
        public bool IsSortedByLastName
        {
            get
            {
                return _isSortedByLastName;
            }
            set
            {
                _isSortedByLastName = value;
                // The two sort buttons always get opposite resource colors: true gives the
                // last-name button "Secondary" and the visible-ID button "Primary", and false
                // swaps them.
                if (_isSortedByLastName)
                {
                    SortByLastnameBGColor = (Color)Xamarin.Forms.Application.Current.Resources["Secondary"];
                    SortByVisibleIdBGColor = (Color)Xamarin.Forms.Application.Current.Resources["Primary"];
                }
                else
                {
                     SortByLastnameBGColor = (Color)Xamarin.Forms.Application.Current.Resources["Primary"];
                    SortByVisibleIdBGColor = (Color)Xamarin.Forms.Application.Current.Resources["Secondary"];
                }
                RaisePropertyChangedEvent("IsSortedByLastName");
            }
        }



        private Color _sortByLastnameBGColor;
        public Color SortByLastnameBGColor
        {
            get
            {
                return _sortByLastnameBGColor;
            }
            set
            {
                _sortByLastnameBGColor = value;
                RaisePropertyChangedEvent("SortByLastnameBGColor");
            }
        }

        private Color _sortByVisibleIdBGColor;
        public Color SortByVisibleIdBGColor
        {
            get
            {
                return _sortByVisibleIdBGColor;
            }
            set
            {
                _sortByVisibleIdBGColor = value;
                RaisePropertyChangedEvent("SortByVisibleIdBGColor");
            }
        }

        public ICommand SortByLastnameCommand
        {
            get
            {
                return new DelegateCommand(SortByLastname);
            }
        }

        private async void SortByLastname()
        {
            // A repeated tap while already in last-name order does nothing. The sorted copy is
            // written back with Clear and Add, which keeps the bound collection instance and its
            // bindings.
            if (IsSortedByLastName == false)
            {
                IsSortedByLastName = true;
                List<PatientListViewInfo> pl = Patients.OrderBy(x => x.Lastname).ToList();
                Patients.Clear();
                foreach (PatientListViewInfo i in pl)
                {
                    Patients.Add(i);
                }
            }
        }

        public ICommand SortByVisibleIdCommand
        {
            get
            {
                return new DelegateCommand(SortByVisibleId);
            }
        }

        private async void SortByVisibleId()
        {
            if (IsSortedByLastName == true)
            {
                IsSortedByLastName = false;
                // Visible IDs are compared as strings, so "10" comes before "9".
                List<PatientListViewInfo> pl = Patients.OrderBy(x => x.VisibleId).ToList();
                Patients.Clear();
                foreach (PatientListViewInfo i in pl)
                {
                    Patients.Add(i);
                }
            }
        }

        #endregion

        #region Methods
        public async void GetPatients()
        {
            // The new collection replaces the old one and raises a Patients change, so the list is
            // empty while the request runs.
            ShowActivityIndicator = true;
            Patients = new ObservableCollection<PatientListViewInfo>();

            PatientsResponse pr = await CRACMethods.PatientRequest(Security.CurrentUser, Security.CurrentSiteID);
            // Set after the request whatever its result, which matches the last-name order applied
            // to the loaded data below.
            IsSortedByLastName = true;

            // With no response or no patient list, the collection stays empty and only the
            // indicator is cleared.
            if (pr != null && pr.Patients != null)
            {

                List<PatientsResponse.PatientResponse> prl = pr.Patients.OrderBy(x => x.LastName).ToList();
                if (pr != null && pr.Patients != null)
                {
                    foreach (global::RALNEVEX.RestAPI.CRACResponse.PatientsResponse.PatientResponse p in prl)
                    {
                        Patients.Add(new PatientListViewInfo(p));
                    }
                }
            }
            ShowActivityIndicator = false;
        }
        private async void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            PatientListViewInfo p = e.SelectedItem as PatientListViewInfo;
            // SelectedItem is null when the selection is cleared, and that case must not change
            // the current patient.
            if (p == null)
                return;
            // The current patient ID and name are set before navigating, so AssignDevicesPage
            // opens with the chosen patient already current.
            Security.CurrentPatientID = p.PatientId;
            Security.ChangeCurrentPatient(p.Firstname, p.Lastname, p.VisibleId);
            await Navigation.PushAsync(new AssignDevicesPage());
        }
        #endregion
    }
}

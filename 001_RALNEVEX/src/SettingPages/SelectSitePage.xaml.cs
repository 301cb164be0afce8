/*
 * Lists the current user's sites sorted by name and records the chosen one before patient
 * selection. Each time the page appears it resets Listener and reloads the sites through
 * CRACMethods.SiteRequest. The page is its own binding context, so Sites and ShowActivityIndicator
 * drive the XAML. Selecting an item stores the site's ID and name in Security and pushes
 * SelectPatientPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using RALNEVEX.RestAPI.CRACResponse;

namespace RALNEVEX.SettingPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectSitePage : ContentPage, INotifyPropertyChanged
    {
        public SelectSitePage()
        {
            InitializeComponent();
            // Binding to the page itself lets the XAML bind to Sites and ShowActivityIndicator,
            // which report changes through PropertyChanged.
            this.BindingContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChangedEvent(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        ObservableCollection<SitesResponse.SiteResponse> _Sites;
        public ObservableCollection<SitesResponse.SiteResponse> Sites
        {
            get
            {
                // Created on first read so bindings never get null.
                if (_Sites == null)
                {
                    _Sites = new ObservableCollection<SitesResponse.SiteResponse>();
                }
                return _Sites;
            }
            set
            {
                _Sites = value;
                RaisePropertyChangedEvent("Sites");
            }
        }

        bool _showActivityIndicator;
        public bool ShowActivityIndicator
        {
            get { return _showActivityIndicator; }
            set
            {
                _showActivityIndicator = value;
                RaisePropertyChangedEvent("ShowActivityIndicator");
            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            Listener.Reset();
            GetSites();
        }
        public async void GetSites()
        {
            ShowActivityIndicator = true;
            // Assigning a new collection raises a change for Sites, so the list is empty while the
            // request runs; the later adds notify through the collection itself.
            Sites = new ObservableCollection<SitesResponse.SiteResponse>();
            SitesResponse crres = await CRACMethods.SiteRequest(Security.CurrentUser);
            // When the response has no Sites, the list stays empty and the indicator is still
            // switched off.
            if (crres.Sites != null)
            {
                // For example, sites named "B" then "A" are shown as "A", "B".
                List<SitesResponse.SiteResponse> sites = crres.Sites.OrderBy(x => x.Name).ToList();
                if (sites != null)
                {
                    foreach (var site in sites)
                    {
                        Sites.Add(site);
                    }
                }
            }
            ShowActivityIndicator = false;
        }

        private async void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var site = e.SelectedItem as SitesResponse.SiteResponse;
            // The selection can be null, for example when it is cleared, and then nothing is
            // stored or navigated.
            if (site == null)
                return;
            Security.CurrentSiteID = site.SiteID;
            Security.CurrentSitename = site.Name;
            await Navigation.PushAsync(new SelectPatientPage());
        }
    }
}

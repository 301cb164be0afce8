/*
 * Lets the user edit a server URL: the entry shows Security.SOEURL whenever the page appears, Save
 * writes the entry text into the stored settings, and Cancel puts Security.SOEURL back into the
 * entry.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RALNEVEX.SettingPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangeEnterpriseServerPage : ContentPage
    {
        public ChangeEnterpriseServerPage()
        {
            InitializeComponent();
            BindingContext = this;
        }

        protected override async void OnAppearing()
        {
            BindingContext = this;
            // Refilled on every appearance, so unsaved edits are dropped.
            urlEntry.Text = Security.SOEURL;
            base.OnAppearing();
        }

        private void Save_Tapped(object sender, EventArgs e)
        {
            DataModels.Models.Settings settings = Dal.SettingsStore.GetSettings();
            // With no stored settings yet, a new object is saved instead.
            if (settings == null)
            {
                settings = new DataModels.Models.Settings();
            }
            settings.SOEURL = urlEntry.Text;
            Dal.SettingsStore.SaveChanges(settings);
        }

        private void Cancel_Tapped(object sender, EventArgs e)
        {
            // Reverts only the entry text; stored settings stay unchanged.
            urlEntry.Text = Security.SOEURL;
        }
    }
}

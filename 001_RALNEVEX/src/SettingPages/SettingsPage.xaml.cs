/*
 * Settings screen whose buttons each push a freshly created page onto the navigation stack, with
 * the server-address button hidden until ShowSecretButtons is called. Each time it appears, it
 * resets the listener and disposes the last stacked page if that is a PairDevicesPage.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using System.Linq;


namespace RALNEVEX.SettingPages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
		public SettingsPage()
		{
			InitializeComponent();
			// Nothing in this class hides the button again once shown.
			ChangeServerAddressButton.IsVisible = false;
		}

		protected override void OnAppearing()
		{
			//Stop listening to generators
			RALNEVEX.Listener.Reset();
			// The cast gives null for any other page type, so disposal is skipped.
			var ScanDevicesPage = Navigation.NavigationStack.Last() as PairDevicesPage;

			//Kill device listeners bc we aren't assigning devices right now
			if(ScanDevicesPage != null)
                ScanDevicesPage.Dispose();

			base.OnAppearing();
		}
		public void ShowSecretButtons(){ 
			ChangeServerAddressButton.IsVisible = true;
		}
		async void PairDevices(object sender, EventArgs e)
		{   
			// A new page instance is made per tap, so no page state carries over between visits.
			await Navigation.PushAsync(new PairDevicesPage());
		}
		async void AssignDevices(object sender, EventArgs e)
		{   
			await Navigation.PushAsync(new LoginPage());
		}
		async void ChangeEnterpriseServer(object sender, EventArgs e)
		{   
			await Navigation.PushAsync(new ChangeEnterpriseServerPage());
		}

		async void ViewDeviceSerialNumbers(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ViewDeviceSerialNumbersPage());
        }
    }
}

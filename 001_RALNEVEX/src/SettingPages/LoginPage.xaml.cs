using System;
using RALNEVEX.RestAPI.CRACRequest;
using RALNEVEX.RestAPI.CRACResponse;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RALNEVEX.SettingPages
{
    /// <summary>
    /// Staff log in to pick a site and a patient; a patient logs in to assign meters to their own
    /// record.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        public LoginPage()
        {
            InitializeComponent();
        }

        private async void Login_Tapped(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(userNameEntry.Text) || string.IsNullOrEmpty(passwordEntry.Text))
            {
                Refuse("Enter your user name and password.");
                return;
            }

            LoginResponse response = await CRACMethods.Login(new LoginRequest { UserName = userNameEntry.Text, Password = passwordEntry.Text });
            if (!response.IsSuccess)
            {
                Refuse(response.Message);
                return;
            }

            messageLabel.Text = "";
            Security.CurrentUser = response.Session;
            Security.CurrentUserIsPatient = response.IsPatient;
            if (response.IsPatient)
            {
                Security.CurrentPatientID = response.PatientId;
                Security.ChangeCurrentPatient(response.Firstname, response.Lastname, response.VisibleId);
                await Navigation.PushAsync(new AssignDevicesPage());
            }
            else
            {
                await Navigation.PushAsync(new SelectSitePage());
            }
        }

        /// <summary>The entries turn red until they are edited (ResetEntryColorBehavior).</summary>
        private void Refuse(string message)
        {
            userNameEntry.TextColor = Color.Red;
            passwordEntry.TextColor = Color.Red;
            messageLabel.Text = message;
        }
    }
}

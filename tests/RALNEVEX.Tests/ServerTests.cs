using System.Linq;
using Microsoft.AspNetCore.Builder;
using RALNEVEX.RestAPI.CRACRequest;
using Xamarin.Forms;
using Xunit;

namespace RALNEVEX.Tests
{
    public class ServerTests
    {
        [Fact]
        public void AnUploadedReadingIsAcceptedAndOneWithoutSerialNumberIsRefused()
        {
            World.Fresh();
            World.Start();
            var state = World.Server(out WebApplication server);
            using (server)
            {
                var accepted = CRACMethods.SubmitOneTouch(new OneTouchRequest { CaptureDateTime = "05-17-2024 07:30", Glucose = 112, SerialNumber = "XFW2345DK" }, Security.SOEURL).Result;
                var refused = CRACMethods.SubmitOneTouch(new OneTouchRequest { CaptureDateTime = "05-17-2024 07:31", Glucose = 113 }, Security.SOEURL).Result;

                Assert.True(accepted.IsSuccess);
                Assert.False(refused.IsSuccess);
                var (kind, reading) = Assert.Single(state.Readings);
                Assert.Equal("OneTouch", kind);
                Assert.Equal(112, (int)reading["Glucose"]);
            }
        }

        [Fact]
        public void AServerThatCannotBeReachedGivesAFailedResponse()
        {
            World.Fresh();
            World.Start();
            var response = CRACMethods.SubmitForaPremiumV10(new ForaPremiumV10Request { CaptureDateTime = "05-17-2024 07:30", SerialNumber = "S" }, "http://127.0.0.1:9").Result;
            Assert.False(response.IsSuccess);
        }

        [Fact]
        public void LogInIsRefusedForAWrongPasswordAndAnEmptyField()
        {
            World.Fresh();
            World.Start();
            World.Server(out WebApplication server);
            using (server)
            {
                var page = new SettingPages.LoginPage();
                Application.Current.MainPage.Navigation.PushAsync(page).Wait();
                var user = page.FindByName<Entry>("userNameEntry");
                var password = page.FindByName<Entry>("passwordEntry");
                var message = page.FindByName<Label>("messageLabel");

                user.Text = "nurse";
                World.Handler(page, "Login_Tapped", null);
                Assert.Equal(Color.Red, password.TextColor);
                Assert.Contains("password", message.Text);

                password.Text = "wrong";
                Assert.Equal(Color.Black, password.TextColor);
                World.Handler(page, "Login_Tapped", null);
                World.Until(() => message.Text == "Wrong user name or password.");
                Assert.Null(Security.CurrentUser);

                password.Text = "care2024";
                World.Handler(page, "Login_Tapped", null);
                World.Until(() => ((NavigationPage)Application.Current.MainPage).CurrentPage is SettingPages.SelectSitePage);
            }
        }

        [Fact]
        public void AssigningAndUnassigningThroughTheAssignPageChangesTheRowAndTheServerNamesThePatient()
        {
            World.Fresh();
            World.Start();
            World.Server(out WebApplication server);
            using (server)
            {
                var login = CRACMethods.Login(new LoginRequest { UserName = "nurse", Password = "care2024" }).Result;
                Security.CurrentUser = login.Session;
                Security.CurrentPatientID = 101;
                Security.ChangeCurrentPatient("Ann", "Smith", "A-17");
                var page = new SettingPages.AssignDevicesPage();
                var row = new SettingPages.AssignDevicesPage.ViewData { Name = "FORA PREMIUM V10", SerialNumber = "1234567890ABCDEF" };
                page.FillViewDataItems(row, CRACMethods.DeviceRequest(new DeviceRequest { SerialNumber = row.SerialNumber }, login.Session).Result).Wait();
                page.AddViewData(row);
                var button = new Button { BindingContext = row };
                Assert.Equal("Assign", row.AssignText);

                World.Handler(page, "AssignTapped", button);
                World.Until(() => row.AssignText == "Un-Assign");
                var device = CRACMethods.DeviceRequest(new DeviceRequest { SerialNumber = row.SerialNumber }, login.Session).Result;
                Assert.Equal(101, device.PatientId);
                Assert.Equal("Smith, Ann (A-17)", row.AssignedTo);

                World.Handler(page, "AssignTapped", button);
                World.Until(() => row.AssignText == "Assign");
                Assert.True(CRACMethods.DeviceRequest(new DeviceRequest { SerialNumber = row.SerialNumber }, login.Session).Result.PatientId <= 0);
            }
        }
    }
}

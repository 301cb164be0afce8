using System.Linq;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using RALNEVEX.SettingPages;
using Xamarin.Forms;
using Xunit;

namespace RALNEVEX.Tests
{
    /// <summary>The settings pages that talk to the server stand-in, reached as a user reaches them.</summary>
    public class ServerTests
    {
        static Page Current => ((NavigationPage)Application.Current.MainPage).CurrentPage;

        /// <summary>A meter the system has paired (bonded), so pages list it by its Bluetooth name.</summary>
        static JObject Bonded(string name)
        {
            var meter = World.Meter(name);
            meter["Paired"] = true;
            return meter;
        }

        /// <summary>The app with the server stand-in at its saved address, on the log-in page that Settings' assign button opens.</summary>
        static Phone.PhoneHost AtLogIn(out WebApplication server, params JObject[] meters)
        {
            World.Fresh(meters);
            World.Server(out server);
            var phone = World.Start();
            World.Tap(phone, "(tap area");
            World.Tap(phone, "Assign Paired Device(s) to Patient(s)");
            return phone;
        }

        /// <summary>The app with the server stand-in at its saved address, on the View Device Serial Number page; output is what the server prints.</summary>
        static Phone.PhoneHost AtSerialNumbers(out WebApplication server, out System.IO.StringWriter output, params JObject[] meters)
        {
            World.Fresh(meters);
            output = World.Output();
            World.Server(out server);
            var phone = World.Start();
            World.Tap(phone, "(tap area");
            World.Tap(phone, "View Device Serial Number");
            return phone;
        }

        static void LogIn(Phone.PhoneHost phone, string user, string password)
        {
            World.Type(phone, "(User name)", user);
            World.Type(phone, "(Password)", password);
            World.Tap(phone, "Log In");
        }

        [Fact]
        public void LogInIsRefusedForAWrongPasswordAndAnEmptyField()
        {
            var phone = AtLogIn(out WebApplication server);
            using (server)
            {
                var page = Assert.IsType<LoginPage>(Current);
                var password = page.FindByName<Entry>("passwordEntry");
                var message = page.FindByName<Label>("messageLabel");

                World.Type(phone, "(User name)", "nurse");
                World.Tap(phone, "Log In");
                Assert.Equal(Color.Red, password.TextColor);
                Assert.Equal("Enter your user name and password.", message.Text);

                World.Type(phone, "(Password)", "wrong");
                Assert.Equal(Color.Black, password.TextColor);
                World.Tap(phone, "Log In");
                World.Until(() => message.Text == "Wrong user name or password.");
                Assert.Null(Security.CurrentUser);

                World.Type(phone, "*****", "care2024");
                World.Tap(phone, "Log In");
                World.Until(() => Current is SelectSitePage);
            }
        }

        [Fact]
        public void StaffPickASiteThenAPatientSortedByNameOrVisibleIdToAssignTo()
        {
            var phone = AtLogIn(out WebApplication server);
            using (server)
            {
                LogIn(phone, "nurse", "care2024");
                World.Until(() => Current is SelectSitePage sites && sites.Sites.Count == 2);
                Assert.Equal(new[] { "Harbor Health Center", "North Clinic" }, ((SelectSitePage)Current).Sites.Select(s => s.Name));

                World.Tap(phone, "North Clinic");
                World.Until(() => Current is SelectPatientPage patients && patients.Patients.Count == 3);
                var page = (SelectPatientPage)Current;
                Assert.Equal(new[] { "Baker", "Doe, John", "Smith, Ann" }, page.Patients.Select(p => p.LastAndFirstname));
                World.Tap(phone, "Visible ID");
                Assert.Equal(new[] { "A-03", "A-17", "B-20" }, page.Patients.Select(p => p.VisibleId));
                World.Tap(phone, "Lastname, Firstname");
                Assert.Equal(new[] { "Baker", "Doe, John", "Smith, Ann" }, page.Patients.Select(p => p.LastAndFirstname));

                World.Tap(phone, "Smith, Ann");
                World.Until(() => Current is AssignDevicesPage);
                Assert.Equal("Assign Devices to Smith, Ann (A-17)", Current.Title);
                Assert.Equal(101, Security.CurrentPatientID);
            }
        }

        /// <summary>A bonded Fora whose serial comes in two replies, 3 s each.</summary>
        static JObject SlowFora()
        {
            var slow = Bonded("FORA PREMIUM V10");
            slow["NotifyDelayMs"] = 3000;
            slow["DisconnectAfterMs"] = 0;
            return slow;
        }

        /// <summary>Once the Fora's serial has come, a search still running has had a poll to register it.</summary>
        static void ForaSerialCame()
        {
            var fora = Devices.listOfDevices.OfType<BLEDevices.ForaPremiumV10.DeviceView>().Single();
            World.Until(() => fora.GetSerialNumber() != null);
            System.Threading.Thread.Sleep(1500);
        }

        [Fact]
        public void APatientAssignsAPairedMeterToThemselvesAndUnassignsIt()
        {
            var phone = AtLogIn(out WebApplication server, World.Meter("TRUEAIR 7731"), SlowFora());
            var output = World.Output();
            using (server)
            {
                LogIn(phone, "jdoe", "walk4health");
                World.Until(() => Current is AssignDevicesPage assign && assign.LVViewData.Count == 1, 30);
                var page = (AssignDevicesPage)Current;
                var row = page.LVViewData.Single();
                Assert.Equal("Assign Devices to Doe, John (A-03)", page.Title);
                Assert.Equal("TRUEAIR 7731 TMA7731402 No Assign", $"{row.Name} {row.SerialNumber} {row.IsAssignedToCurrentPatient} {row.AssignText}");

                // The row changes by what the server answers.
                World.Tap(phone, "(Button) Assign");
                World.Until(() => row.AssignText == "Un-Assign");
                Assert.Equal("Yes Doe, John (A-03)", row.IsAssignedToCurrentPatient + " " + row.AssignedTo);

                World.Tap(phone, "(Button) Un-Assign");
                World.Until(() => row.AssignText == "Assign");
                Assert.Equal("No", row.IsAssignedToCurrentPatient);

                // Leaving the page ends its search: the Fora's serial, come later, is not registered.
                phone.Run("back");
                ForaSerialCame();
                Assert.DoesNotContain("device registered 1234567890ABCDEF", output.ToString());
            }
        }

        [Fact]
        public void SerialNumbersOfPairedMetersAreListedAndRegisteredWithTheServer()
        {
            AtSerialNumbers(out WebApplication server, out var output, Bonded("FORA PREMIUM V10"), Bonded("ReliOn 0C21"));
            using (server)
            {
                World.Until(() => Current is ViewDeviceSerialNumbersPage serials && serials.LVViewData.Count == 2, 30);

                Assert.Equal(new[] { "FORA PREMIUM V10 1234567890ABCDEF", "ReliOn 0C21 ROP1234567" },
                    ((ViewDeviceSerialNumbersPage)Current).LVViewData.Select(r => r.Name + " " + r.SerialNumber).OrderBy(x => x));
                Assert.Contains("device registered 1234567890ABCDEF", output.ToString());
                Assert.Contains("device registered ROP1234567", output.ToString());
            }
        }

        [Fact]
        public void LeavingTheSerialNumberPageEndsItsSearch()
        {
            var phone = AtSerialNumbers(out WebApplication server, out var output, SlowFora(), Bonded("ReliOn 0C21"));
            using (server)
            {
                World.Until(() => Current is ViewDeviceSerialNumbersPage serials && serials.LVViewData.Count == 1, 30);
                phone.Run("back");

                ForaSerialCame();
                Assert.DoesNotContain("device registered 1234567890ABCDEF", output.ToString());
            }
        }
    }
}

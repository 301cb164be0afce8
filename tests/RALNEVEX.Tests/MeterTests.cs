using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using RALNEVEX.BLEDevices;
using RALNEVEX.DataModels.Models;
using Xunit;

namespace RALNEVEX.Tests
{
    /// <summary>From a simulated meter's readings to rows in its view's list and the store, as the capture page joins them.</summary>
    public class MeterTests
    {
        static T Capturing<T>(string deviceType, params Newtonsoft.Json.Linq.JObject[] meters)
        {
            World.Fresh(meters);
            // Uploads go to a port of this machine where nothing listens, so the rows stay.
            Dal.SettingsStore.SaveChanges(new Settings { SOEURL = "http://127.0.0.1:9" });
            if (deviceType != null)
                Dal.BLEPairedDeviceStore.SaveChanges(new BLEPairedDevice { bleDeviceType = deviceType });
            World.Start();
            World.Until(() => Devices.listOfDevices.OfType<T>().Any());
            return Devices.listOfDevices.OfType<T>().Single();
        }

        [Fact]
        public void ForaReadingsStayListedAndPendingUntilTheServerAtTheSavedAddressAcceptsThem()
        {
            var view = Capturing<BLEDevices.ForaPremiumV10.DeviceView>("ForaPremiumV10", World.Meter("FORA PREMIUM V10"));
            var output = World.Output();
            World.Until(() => view.LVViewData.Count == 2);

            Assert.Equal(new[] { "105 mg/dl 05-17-2024 07:15", "140 mg/dl 05-18-2024 12:40" }, view.LVViewData.Select(x => x.dGlucose + " " + x.CaptureDateTime));
            Assert.All(view.LVViewData, x => Assert.Equal("1234567890ABCDEF", x.SerialNumber));
            // An upload failed: the server cannot be reached yet.
            World.Until(() => output.ToString().Contains("route=api/readings/ForaPremiumV10"));
            Assert.Equal(2, view.LVViewData.Count);
            Assert.Equal(2, Dal.ForaPremiumV10Store.GetAllPendingUploads().Count);
            // The download's gate lets the next connection in without a fault.
            World.Until(() => view.statusHandler.Status == StatusHandler.Strings.Searching.Value);
            Assert.DoesNotContain(World.Lost(), e => e is System.Threading.SemaphoreFullException);

            var state = World.Server(out WebApplication server);
            using (server)
            {
                World.Until(() => view.LVViewData.Count == 0);
                Assert.Equal(new[] { 105, 140 }, state.Readings.Select(r => (int)r.reading["Glucose"]).OrderBy(g => g));
                Assert.Empty(Dal.ForaPremiumV10Store.GetAllPendingUploads());
            }
        }

        [Fact]
        public void AForaHolding258RecordsGivesThemAll()
        {
            // Each message ends with the low byte of the sum of the others; a record's number goes low byte first.
            static string Message(params int[] bytes) => string.Join(" ", bytes.Append(bytes.Sum() & 0xFF).Select(b => (b & 0xFF).ToString("X2")));
            var meter = World.Meter("FORA PREMIUM V10");
            meter["NotifyDelayMs"] = 1;
            var script = (Newtonsoft.Json.Linq.JObject)meter.SelectToken("Services[0].Characteristics[0].OnWrite");
            string uuid = "00001524-1212-efde-1523-785feabcd123";
            Newtonsoft.Json.Linq.JArray Reply(params int[] bytes) => Newtonsoft.Json.Linq.JArray.FromObject(new[] { new { Characteristic = uuid, Value = Message(bytes) } });
            script[Message(0x51, 0x2B, 0, 0, 0, 0, 0xA3)] = Reply(0x51, 0x2B, 258 & 0xFF, 258 >> 8, 0, 0, 0xA5);
            for (int i = 0; i < 258; i++)
            {
                script[Message(0x51, 0x26, i & 0xFF, i >> 8, 0, 0, 0xA3)] = Reply(0x51, 0x26, 100 + i % 50, 0, 0, 0, 0xA5);
                // 2024-05-17, at i / 60 hours and i % 60 minutes.
                script[Message(0x51, 0x25, i & 0xFF, i >> 8, 0, 0, 0xA3)] = Reply(0x51, 0x25, 0xB1, 0x30, i % 60, i / 60, 0xA5);
            }
            var view = Capturing<BLEDevices.ForaPremiumV10.DeviceView>("ForaPremiumV10", meter);
            World.Until(() => view.LVViewData.Count == 258, 40);

            Assert.Equal("107 mg/dl 05-17-2024 04:17", view.LVViewData[257].dGlucose + " " + view.LVViewData[257].CaptureDateTime);
            Assert.Equal(258, Dal.ForaPremiumV10Store.GetAllPendingUploads().Count);
        }

        [Fact]
        public void PairDevicesPairsARowsMeterAndRefusesTheWrongMeterPicked()
        {
            World.Fresh(World.Meter("FORA PREMIUM V10"), World.Meter("51-1490-BT 0042"));
            var phone = World.Start();
            World.Tap(phone, "(tap area");
            World.Tap(phone, "Pair Devices");
            var bloodPressure = Devices.listOfDevices.OfType<BLEDevices.IndieHealth51_1490.DeviceView>().Single();
            var fora = Devices.listOfDevices.OfType<BLEDevices.ForaPremiumV10.DeviceView>().Single();

            World.Tap(phone, "(Button) Pair Device", "Indie Health BP 51-1490");
            World.Tap(phone, "FORA PREMIUM V10");
            World.Until(() => bloodPressure.statusHandler.Status == StatusHandler.Strings.WrongDeviceSelected.Value);

            World.Tap(phone, "(Button) Pair Device", "Fora Premium V10");
            World.Until(() => fora.statusHandler.Status == StatusHandler.Strings.PairSuccess.Value, 30);
            Assert.True(Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType("ForaPremiumV10"));
            Assert.False(Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType("IndieHealth51_1490"));
        }

        [Fact]
        public void ReliOnReadingsReachTheListAndTheStore()
        {
            var view = Capturing<BLEDevices.ReliOnPremierBLU.DeviceView>("ReliOnPremierBLU", World.Meter("ReliOn 0C21"));
            World.Until(() => view.LVViewData.Count == 2);

            Assert.Equal(new[] { "105 05-17-2024 09:00", "140 05-17-2024 19:45" }, view.LVViewData.Select(x => x.Glucose + " " + x.CaptureDateTime));
            Assert.All(view.LVViewData, x => Assert.Equal("ROP1234567", x.SerialNumber));
            Assert.Equal(17, Dal.ReliOnPremierBLUStore.GetAllPendingUploads()[0].RawData.Length);
            World.Until(() => view.statusHandler.Status == StatusHandler.Strings.Searching.Value);
            Assert.DoesNotContain(World.Lost(), e => e is System.Threading.SemaphoreFullException);
        }

        [Fact]
        public void TrueMetrixAirReadingsReachTheListAndTheStore()
        {
            var view = Capturing<BLEDevices.TrueMetrixAir.DeviceView>("TrueMetrixAir", World.Meter("TRUEAIR 7731"));
            World.Until(() => view.LVViewData.Count == 2);

            Assert.Equal(new[] { "95 05-16-2024 07:45", "376 05-16-2024 18:00" }, view.LVViewData.Select(x => x.Glucose + " " + x.CaptureDateTime));
            Assert.All(view.LVViewData, x => Assert.Equal("TMA7731402", x.SerialNumber));
            Assert.Equal(2, Dal.TrueMetrixAirStore.GetAllPendingUploads().Count);
            World.Until(() => view.statusHandler.Status == StatusHandler.Strings.Searching.Value);
            Assert.DoesNotContain(World.Lost(), e => e is System.Threading.SemaphoreFullException);
        }

        [Fact]
        public void AMeterThatDropsTheLinkMidTransferKeepsWhatArrived()
        {
            var meter = World.Meter("TRUEAIR 7731");
            // The first reading comes 2 s after the request, the link drops at 3 s, the second would come at 4 s.
            meter["NotifyDelayMs"] = 2000;
            meter["DisconnectAfterMs"] = 3000;
            var view = Capturing<BLEDevices.TrueMetrixAir.DeviceView>("TrueMetrixAir", meter);
            World.Until(() => view.LVViewData.Count == 1);
            World.Until(() => view.statusHandler.Status == StatusHandler.Strings.Searching.Value);

            Assert.Equal(95, Assert.Single(view.LVViewData).Glucose);
            Assert.Single(Dal.TrueMetrixAirStore.GetAllPendingUploads());
        }

        [Fact]
        public void PairedMetersOutOfRangeAtStartAreConnectedOnceInRange()
        {
            var bloodPressure = World.Meter("51-1490-BT 0042");
            var oneTouch = World.Meter("OneTouch 3A4B");
            bloodPressure["Paired"] = oneTouch["Paired"] = true;
            bloodPressure["InRange"] = oneTouch["InRange"] = false;
            var view = Capturing<BLEDevices.IndieHealth51_1490.DeviceView>("IndieHealth51_1490", bloodPressure, oneTouch);
            var verio = Devices.listOfDevices.OfType<BLEDevices.OneTouchVerioFlex.DeviceView>().Single();
            World.Until(() => view.statusHandler.Status == StatusHandler.Strings.Searching.Value && verio.statusHandler.Status == StatusHandler.Strings.Searching.Value);

            foreach (var meter in World.Loaded)
                meter.InRange = true;
            World.Until(() => view.LVViewData.Count == 2 && verio.LVViewData.Count == 2, 40);
            Assert.Equal("IH1490A042", view.LVViewData[0].SerialNumber);
        }

        [Fact]
        public void IndieHealth51_1490ReadingsReachTheListAndTheStore()
        {
            var view = Capturing<BLEDevices.IndieHealth51_1490.DeviceView>("IndieHealth51_1490", World.Meter("51-1490-BT 0042"));
            World.Until(() => view.LVViewData.Count == 2);

            Assert.Equal(new[] { "118/78 65 05-17-2024 07:45", "124/80 69 05-17-2024 19:15" }, view.LVViewData.Select(x => $"{x.Systolic}/{x.Diastolic} {x.PulseRate} {x.CaptureDateTime}"));
            Assert.All(view.LVViewData, x => Assert.Equal("IH1490A042", x.SerialNumber));
            Assert.Equal(2, Dal.IndieHealth51_1490Store.GetAllPendingUploads().Count);
        }

        [Fact]
        public void OneTouchReadingsReachTheListAndTheStoreInPhoneTime()
        {
            var meter = World.Meter("OneTouch 3A4B");
            meter["Paired"] = true;
            var view = Capturing<BLEDevices.OneTouchVerioFlex.DeviceView>(null, meter);
            World.Until(() => view.LVViewData.Count == 2, 30);

            // The meter's clock says 2024-05-17 12:00; its records are 4.5 and 16.83 hours older.
            DateTime now = DateTime.Now;
            Assert.Equal(new[] { 112, 131 }, view.LVViewData.Select(x => x.mgdl));
            Assert.InRange(DateTime.ParseExact(view.LVViewData[0].CaptureDateTime, MainPageOriginal.DateTimeDisplayFormat, CultureInfo.InvariantCulture), now.AddHours(-4.5).AddMinutes(-2), now.AddHours(-4.5).AddMinutes(1));
            Assert.InRange(DateTime.ParseExact(view.LVViewData[1].CaptureDateTime, MainPageOriginal.DateTimeDisplayFormat, CultureInfo.InvariantCulture), now.AddMinutes(-16 * 60 - 50 - 2), now.AddMinutes(-16 * 60 - 50 + 1));
            Assert.All(view.LVViewData, x => Assert.Equal("XFW2345DK", x.SerialNumber));
            Assert.Equal(2, Dal.OneTouchStore.GetAllPendingUploads().Count);
        }

        [Fact]
        public void OmronReadingsReachTheListAndAnImpossibleDateIsKeptWithThePhonesTime()
        {
            var meter = World.Meter("BLEsmart_00000116");
            var second = meter.SelectToken("Services[3].Characteristics[0].OnSubscribe[1]");
            second["Value"] = "1E 87 00 58 00 68 00 E8 07 00 11 14 05 00 48 00 01 00 00";
            // Values are SFLOATs: a systolic of 260 is 04 01.
            var high = second.DeepClone();
            high["Value"] = "1E 04 01 96 00 BB 00 E8 07 05 12 06 00 00 6E 00 01 00 00";
            second.AddAfterSelf(high);
            var view = Capturing<BLEDevices.OmronBP7450.DeviceView>("OmronBP7450", meter);
            World.Until(() => view.LVViewData.Count == 3);

            var good = view.LVViewData[0];
            Assert.Equal("128/82 97 68 05-17-2024 08:30 False", $"{good.Systolic}/{good.Diastolic} {good.MeanArterialPressure} {good.PulseRate} {good.CaptureDateTime} {good.ErroredDate}");
            var errored = view.LVViewData[1];
            Assert.True(errored.ErroredDate);
            Assert.Equal(135, errored.Systolic);
            var over255 = view.LVViewData[2];
            Assert.Equal("260/150 187 110 05-18-2024 06:00", $"{over255.Systolic}/{over255.Diastolic} {over255.MeanArterialPressure} {over255.PulseRate} {over255.CaptureDateTime}");
            Assert.InRange(DateTime.ParseExact(errored.CaptureDateTime, MainPageOriginal.DateTimeDisplayFormat, CultureInfo.InvariantCulture), DateTime.Now.AddMinutes(-2), DateTime.Now);
            Assert.All(view.LVViewData, x => Assert.Equal("28-FF-9A-00-00-E1-A4-C3", x.SerialNumber));
            Assert.Single(Dal.OmronStore.GetAllPendingUploads(), o => o.ErroredDate);
        }

        [Fact]
        public void PulseOximeterReadingsReachTheListAndTheStore()
        {
            var view = Capturing<BLEDevices.ChoiceMMedMD300CI218.DeviceView>("ChoiceMMedMD300CI218", World.Meter("MD300CI218 2201"));
            World.Until(() => view.LVViewData.Count == 2);

            Assert.Equal(new[] { "98 72 05-17-2024 09:15", "97 79 05-17-2024 21:00" }, view.LVViewData.Select(x => $"{x.SPo2} {x.Pulse} {x.CaptureDateTime}"));
            Assert.All(view.LVViewData, x => Assert.Equal("CMD218X2201", x.SerialNumber));
            Assert.Equal(2, Dal.ChoiceMMedMD300CI218Store.GetAllPendingUploads().Count);
        }

        [Fact]
        public void ScaleReadingsReachTheListInKilogramsOrPoundsByTheirFlag()
        {
            var view = Capturing<BLEDevices.IndieHealth51_102.DeviceView>("IndieHealth51_102", World.Meter("51-102 S3"));
            World.Until(() => view.LVViewData.Count == 2);

            Assert.Equal(new[] { "72.5 False 05-17-2024 07:00", "160.4 True 05-18-2024 07:10" }, view.LVViewData.Select(x => $"{x.Weight.ToString(CultureInfo.InvariantCulture)} {x.isLBS} {x.CaptureDateTime}"));
            Assert.All(view.LVViewData, x => Assert.Equal("IHS102B311", x.SerialNumber));
            Assert.Equal(2, Dal.IndieHealth51_102Store.GetAllPendingUploads().Count);
        }

        [Fact]
        public void ThermometerReadingsReachTheListWithUnitAndSource()
        {
            var view = Capturing<BLEDevices.IndieHealthTS42B.DeviceView>("IndieHealthTS42B", World.Meter("TS42B 1188"));
            World.Until(() => view.LVViewData.Count == 2);

            Assert.Equal(new[] { "36.6°C Mouth 05-17-2024 08:00", "98.9°F Ear 05-17-2024 20:30" }, view.LVViewData.Select(x => $"{x.dTemperature} {x.Source} {x.CaptureDateTime}"));
            Assert.All(view.LVViewData, x => Assert.Equal("IHT42B1188", x.SerialNumber));
            Assert.Equal(2, Dal.IndieHealthTS42BStore.GetAllPendingUploads().Count);
        }

        [Fact]
        public async Task PairingAProfileMeterRecordsItsTypeOnceTheSystemHasPairedIt()
        {
            var view = Capturing<BLEDevices.IndieHealth51_102.DeviceView>(null, World.Meter("51-102 S3"));
            await view.SwitchViewMode(BLEDevice.ViewMode.Pairing);
            World.Handler(view, "PairTapped", null);
            World.Until(() => view.statusHandler.Status == StatusHandler.Strings.PairSuccess.Value);

            Assert.True(Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType("IndieHealth51_102"));
            Assert.Empty(view.LVViewData);
        }
    }
}

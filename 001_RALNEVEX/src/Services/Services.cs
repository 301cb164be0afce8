using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InTheHand.Bluetooth;
using Microsoft.AppCenter.Crashes;
using RALNEVEX.BLEDevices;
using RALNEVEX.DataModels;
using RALNEVEX.DataModels.ModelMethods;
using SQLite;
using Xamarin.Forms;

namespace RALNEVEX.Services
{
    /// <summary>The app's settings (RALNEVEX.Settings); the saved server address is read through Security.</summary>
    public class RALNEVEXSettings
    {
    }

    /// <summary>
    /// Who is logged in and whom devices are being assigned to, and where the enterprise server
    /// is.
    /// </summary>
    public class RALNEVEXSecurity
    {
        /// <summary>The saved address of the enterprise server, else the default one.</summary>
        public string SOEURL
        {
            get
            {
                string saved = Dal.SettingsStore.GetSettings()?.SOEURL;
                return string.IsNullOrEmpty(saved) ? MainPageOriginal.SOEURL : saved;
            }
        }

        /// <summary>The session the log-in returned; later server calls carry it.</summary>
        public string CurrentUser { get; set; }
        public bool CurrentUserIsPatient { get; set; }
        public int CurrentSiteID { get; set; }
        public string CurrentSitename { get; set; }
        public int CurrentPatientID { get; set; }
        /// <summary>"Last, First (VisibleId)", as AssignDevicesPage shows an assignment.</summary>
        public string CurrentPatientInfoDisplay { get; private set; }

        public void ChangeCurrentPatient(string firstname, string lastname, string visibleId)
        {
            CurrentPatientInfoDisplay = lastname + (string.IsNullOrEmpty(firstname) ? "" : ", " + firstname) + " (" + visibleId + ")";
        }
    }

    /// <summary>The local store: one SQLite file in the phone's documents folder.</summary>
    public class SOBLEDAL : ISOBLEDBContext
    {
        public SOBLEDAL()
        {
            var db = new SQLiteConnection(Path.Combine(RALNEVEX.Device.GetDocumentsPath(), "RALNEVEX.db3"));
            OmronStore = new OmronMethods(db);
            OneTouchStore = new OneTouchMethods(db);
            IndieHealth51_1490Store = new IndieHealth51_1490Methods(db);
            BLEPairedDeviceStore = new BLEPairedDeviceMethods(db);
            IndieHealthTS42BStore = new IndieHealthTS42BMethods(db);
            IndieHealth51_102Store = new IndieHealth51_102Methods(db);
            ChoiceMMedMD300CI218Store = new ChoiceMMedMD300CI218Methods(db);
            OhCareLiteIGM_1003FStore = new OhCareLiteIGM_1003FMethods(db);
            ReliOnPremierBLUStore = new ReliOnPremierBLUMethods(db);
            TrueMetrixAirStore = new TrueMetrixAirMethods(db);
            ForaPremiumV10Store = new ForaPremiumV10Methods(db);
            SettingsStore = new SettingsMethods(db);
        }

        public OmronMethods OmronStore { get; }
        public OneTouchMethods OneTouchStore { get; }
        public IndieHealth51_1490Methods IndieHealth51_1490Store { get; }
        public BLEPairedDeviceMethods BLEPairedDeviceStore { get; }
        public IndieHealthTS42BMethods IndieHealthTS42BStore { get; }
        public IndieHealth51_102Methods IndieHealth51_102Store { get; }
        public ChoiceMMedMD300CI218Methods ChoiceMMedMD300CI218Store { get; }
        public OhCareLiteIGM_1003FMethods OhCareLiteIGM_1003FStore { get; }
        public ReliOnPremierBLUMethods ReliOnPremierBLUStore { get; }
        public TrueMetrixAirMethods TrueMetrixAirStore { get; }
        public ForaPremiumV10Methods ForaPremiumV10Store { get; }
        public SettingsMethods SettingsStore { get; }
    }

    /// <summary>One view of each meter kind, made once and shared by every page that lists meters.</summary>
    public class RALNEVEXDevices
    {
        public List<ContentView> listOfDevices { get; } = new List<ContentView>
        {
            new BLEDevices.OmronBP7450.DeviceView(BLEDevice.ViewMode.Connecting),
            new BLEDevices.OneTouchVerioFlex.DeviceView(BLEDevice.ViewMode.Connecting),
            new BLEDevices.ForaPremiumV10.DeviceView(BLEDevice.ViewMode.Connecting),
            new BLEDevices.ReliOnPremierBLU.DeviceView(BLEDevice.ViewMode.Connecting),
            new BLEDevices.TrueMetrixAir.DeviceView(BLEDevice.ViewMode.Connecting),
            new BLEDevices.IndieHealth51_1490.DeviceView(BLEDevice.ViewMode.Connecting),
            new BLEDevices.IndieHealth51_102.DeviceView(BLEDevice.ViewMode.Connecting),
            new BLEDevices.IndieHealthTS42B.DeviceView(BLEDevice.ViewMode.Connecting),
            new BLEDevices.ChoiceMMedMD300CI218.DeviceView(BLEDevice.ViewMode.Connecting),
        };
    }

    /// <summary>
    /// Finds meters for the devices that listen: scans, and hands each meter whose name starts
    /// with one of a device's prefixes to that device's ConnectBLE, once.
    /// </summary>
    public class RALNEVEXListener
    {
        readonly List<BLEDevice> devices = new List<BLEDevice>();
        readonly HashSet<(BLEDevice, string)> handed = new HashSet<(BLEDevice, string)>();
        bool scanning;

        public async void TryAddDevice(BLEDevice device)
        {
            lock (devices)
            {
                if (!devices.Contains(device))
                    devices.Add(device);
                if (!scanning)
                {
                    scanning = true;
                    Bluetooth.AdvertisementReceived += (sender, e) => Offer(e.Device);
                    Bluetooth.RequestLEScanAsync();
                }
            }
            foreach (BluetoothDevice meter in await Bluetooth.GetPairedDevicesAsync())
                Offer(meter);
        }

        void Offer(BluetoothDevice meter)
        {
            List<BLEDevice> takers;
            lock (devices)
            {
                takers = devices.Where(d => d.SupportedPrefixes().Any(p => meter.Name?.ToLower().StartsWith(p) == true) && handed.Add((d, meter.Id))).ToList();
            }
            foreach (BLEDevice d in takers)
                d.ConnectBLE(meter);
        }

        /// <summary>Forgets every device, so no meter is handed on until one listens again.</summary>
        public void Reset()
        {
            lock (devices)
            {
                devices.Clear();
                handed.Clear();
            }
        }
    }

    public class SOBLEVSAppCenter
    {
        public void TrackError(Exception exception, Dictionary<string, string> properties)
        {
            Crashes.TrackError(exception, properties);
        }
    }
}

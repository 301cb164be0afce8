using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using InTheHand.Bluetooth;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("RALNEVEX.Tests.World+LastCollection", "RALNEVEX.Tests")]

namespace RALNEVEX.Tests
{
    /// <summary>Each test starts with a fresh phone: an empty documents folder, the app's shared parts made anew, its own meters.</summary>
    static class World
    {
        static readonly string root = FindRoot(AppContext.BaseDirectory);

        static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "RALNEVEX.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir));

        /// <summary>A meter of stubs/devices.json, to change before the test loads it.</summary>
        public static JObject Meter(string name)
        {
            var devices = JObject.Parse(File.ReadAllText(Path.Combine(root, "stubs", "devices.json")));
            return (JObject)devices["Meters"].First(m => (string)m["Name"] == name);
        }

        static IReadOnlyList<BluetoothDevice> loaded = new List<BluetoothDevice>();
        static readonly TextWriter stdout = Console.Out, stderr = Console.Error;

        /// <summary>The simulated meters of the current test.</summary>
        public static IReadOnlyList<BluetoothDevice> Loaded => loaded;

        static readonly List<Exception> lost = new List<Exception>();

        static World() => System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) => { lock (lost) lost.AddRange(e.Exception.InnerExceptions); };

        /// <summary>The exceptions of background tasks that nothing observed since the test began (the app's fire-and-forget tasks).</summary>
        public static List<Exception> Lost()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            lock (lost) return lost.ToList();
        }

        public static string Fresh(params JObject[] meters)
        {
            // The last test's views stop uploading, its devices stop listening and its meters let go.
            var views = (Services.RALNEVEXDevices)typeof(RALNEVEX).GetField("_devices", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            foreach (BLEDevices.IBLEDevice view in views?.listOfDevices ?? new List<Xamarin.Forms.ContentView>())
                view.Dispose();
            RALNEVEX._listener?.Reset();
            foreach (BluetoothDevice meter in loaded)
                meter.Gatt.Disconnect();
            lock (lost) lost.Clear();
            VerioHelper.last_request_record = 0;
            VerioHelper.last_received_record = 0;
            VerioHelper.highest_record_number = -1;
            VerioHelper.number_of_records = -1;
            // The platform as MainActivity initialises it, with the app's assembly loaded.
            Xamarin.Forms.Forms.Init(new Droid.MainActivity(), null);
            string documents = Directory.CreateTempSubdirectory("ralnevex").FullName;
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", documents);
            foreach (string field in new[] { "_dal", "_devices", "_security", "_listener", "_cRACMethods" })
                typeof(RALNEVEX).GetField(field, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, null);
            string devices = Path.Combine(documents, "devices.json");
            File.WriteAllText(devices, new JObject { ["Meters"] = new JArray(meters) }.ToString());
            loaded = Bluetooth.Load(devices);
            Bluetooth.IsAvailable = true;
            AndroidX.Core.App.ActivityCompat.Granted.Clear();
            // What the system and the store kept from the last test.
            Xamarin.Google.Android.Play.Core.AppUpdate.AppUpdateManagerFactory.UpdateAvailable = false;
            lock (Xamarin.Google.Android.Play.Core.AppUpdate.AppUpdateManagerFactory.StartedFlows)
                Xamarin.Google.Android.Play.Core.AppUpdate.AppUpdateManagerFactory.StartedFlows.Clear();
            lock (Android.Widget.Toast.Shown)
                Android.Widget.Toast.Shown.Clear();
            foreach (var dialog in Android.App.AlertDialog.Open.ToList())
                dialog.Dismiss();
            Console.SetOut(stdout);
            Console.SetError(stderr);
            ((Android.Bluetooth.BluetoothManager)new Android.App.Application().GetSystemService(Android.Content.Context.BluetoothService)).Adapter.IsEnabled = false;
            return documents;
        }

        /// <summary>The app started on the phone stand-in, as the README's start command does.</summary>
        public static Phone.PhoneHost Start()
        {
            var phone = new Phone.PhoneHost();
            phone.Start(typeof(Droid.MainActivity).Assembly);
            AndroidX.Core.App.ActivityCompat.Answer(true);
            return phone;
        }

        /// <summary>The server stand-in on 127.0.0.1, its address saved in the app as the server page saves it.</summary>
        public static EnterpriseServer.ServerState Server(out WebApplication server)
        {
            server = EnterpriseServer.Server.Build(new[] { "--urls", "http://127.0.0.1:0" }, Path.Combine(root, "stubs", "EnterpriseServer", "server-data.json"), out var state);
            server.StartAsync().Wait();
            var settings = Dal.SettingsStore.GetSettings() ?? new DataModels.Models.Settings();
            settings.SOEURL = server.Urls.First();
            Dal.SettingsStore.SaveChanges(settings);
            return state;
        }

        /// <summary>Waits until the condition holds (the app works on background tasks).</summary>
        public static void Until(Func<bool> condition, double seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting");
                Thread.Sleep(50);
            }
        }

        /// <summary>Taps what the phone draws holding the text (or the row or tap area around it), the first below the line holding after.</summary>
        public static void Tap(Phone.PhoneHost phone, string text, string after = "") => Act(phone, "tap", text, after, "");

        /// <summary>Types into the entry the phone draws holding the text (its placeholder or its text).</summary>
        public static void Type(Phone.PhoneHost phone, string entry, string text) => Act(phone, "type", entry, "", " " + text);

        static void Act(Phone.PhoneHost phone, string command, string text, string after, string typed)
        {
            int number = 0;
            Until(() => (number = Number(phone.Draw().Split('\n'), text, after)) > 0);
            phone.Run(command + " " + number + typed);
        }

        static int Number(string[] lines, string text, string after)
        {
            int from = Array.FindIndex(lines, l => l.Contains(after));
            for (int at = from; at >= 0 && at < lines.Length; at++)
            {
                if (!lines[at].Contains(text))
                    continue;
                for (int i = at; i >= from; i--)
                {
                    Match number = Regex.Match(lines[i], @"^\s*\[(\d+)\]");
                    if (number.Success)
                        return int.Parse(number.Groups[1].Value);
                }
            }
            return 0;
        }

        /// <summary>What is written to standard output and error from now on: the server stand-in's lines, AppCenter's errors.</summary>
        public static StringWriter Output()
        {
            var output = new Lines();
            Console.SetOut(output);
            Console.SetError(output);
            return output;
        }

        /// <summary>Whole lines from several threads, read while they are written.</summary>
        class Lines : StringWriter
        {
            public override void Write(char value) { lock (this) base.Write(value); }
            public override void Write(string value) { lock (this) base.Write(value); }
            public override void WriteLine(string value) { lock (this) base.WriteLine(value); }
            public override string ToString() { lock (this) return base.ToString(); }
        }

        /// <summary>Runs MainPageOriginal's test after every other: nothing ends the loops that page starts.</summary>
        public class LastCollection : ITestCollectionOrderer
        {
            public IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(IEnumerable<Xunit.Abstractions.ITestCollection> testCollections)
                => testCollections.OrderBy(c => c.DisplayName.EndsWith(nameof(MainPageOriginalTests)));
        }

        /// <summary>Calls an event handler of the first commit's pages, as a tap would.</summary>
        public static void Handler(object page, string name, object sender)
        {
            page.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(page, new[] { sender, EventArgs.Empty });
        }
    }
}

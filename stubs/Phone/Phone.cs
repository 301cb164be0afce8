// The phone stand-in: plays Android for the app. It launches the activity marked MainLauncher
// (OnCreate, then OnResume, as Android does), answers what the app asks of the system (permission
// requests, the device picker, the store's update flow, pairing broadcasts) and draws the current
// page as text, with a number before everything that can be tapped or typed into.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Widget;
using AndroidX.Core.App;
using InTheHand.Bluetooth;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Xamarin.Google.Android.Play.Core.AppUpdate;

namespace Phone
{
    public class PhoneHost
    {
        public Activity Activity { get; private set; }
        readonly List<(string text, Action<string> act)> targets = new List<(string, Action<string>)>();
        readonly ConditionalWeakTable<VisualElement, object> renderers = new ConditionalWeakTable<VisualElement, object>();
        readonly List<Android.Bluetooth.BluetoothDevice> broadcastMeters = new List<Android.Bluetooth.BluetoothDevice>();
        (IReadOnlyList<BluetoothDevice> meters, TaskCompletionSource<BluetoothDevice> choice)? picker;

        /// <summary>Launches the app: the MainLauncher activity of the app's assembly, created and resumed.</summary>
        public void Start(Assembly app)
        {
            var radio = ((Android.Bluetooth.BluetoothManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.BluetoothService)).Adapter;
            Bluetooth.IsAvailable = radio.IsEnabled;
            Android.Bluetooth.BluetoothAdapter.StateChanged += on => Bluetooth.IsAvailable = on;
            Bluetooth.DevicePicker = meters =>
            {
                var choice = new TaskCompletionSource<BluetoothDevice>();
                picker = (meters, choice);
                return choice.Task;
            };
            Type launcher = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Activity = (Activity)Activator.CreateInstance(launcher);
            Android.App.Application.Context = Activity;
            Activity.PerformCreate(null);
            Activity.PerformResume();
        }

        /// <summary>Runs one command; returns false for quit.</summary>
        public bool Run(string line)
        {
            string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return true;
            switch (words[0])
            {
                case "quit":
                    return false;
                case "screen":
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)));
                    break;
                case "tap":
                case "type":
                    int n = int.Parse(words[1]);
                    if (n < 1 || n > targets.Count)
                        Console.WriteLine("(no " + n + " on the screen)");
                    else
                        targets[n - 1].act(words.Length > 2 ? words[2] : null);
                    break;
                case "back":
                    Back();
                    break;
                case "broadcast" when words.Length == 3 && words[1] == "pairing":
                    Pairing(words[2]);
                    break;
                default:
                    Console.WriteLine("(commands: screen, tap N, type N TEXT, back, wait SECONDS, broadcast pairing NAME, quit)");
                    break;
            }
            return true;
        }

        void Back()
        {
            if (picker is var (_, choice))
            {
                picker = null;
                choice.TrySetResult(null);
            }
            else if (AlertDialog.Open.Count > 0)
            {
                AlertDialog.Open.Last().Dismiss();
            }
            else if (Navigation.NavigationStack.Count > 1)
            {
                Navigation.PopAsync();
            }
            else
            {
                Console.WriteLine("(the app goes to the background)");
            }
        }

        /// <summary>The system's PAIRING_REQUEST broadcast for a meter, as when it asks for a PIN.</summary>
        void Pairing(string name)
        {
            var meter = new Android.Bluetooth.BluetoothDevice(name);
            broadcastMeters.Add(meter);
            var intent = new Android.Content.Intent("android.bluetooth.device.action.PAIRING_REQUEST")
                .PutExtra("android.bluetooth.device.extra.DEVICE", meter)
                .PutExtra("android.bluetooth.device.extra.PAIRING_VARIANT", 0);
            int receivers = Android.App.Application.Context.SendOrderedBroadcast(intent);
            Console.WriteLine("(pairing request for " + name + " delivered to " + receivers + " receiver(s))");
        }

        INavigation Navigation => (Xamarin.Forms.Application.Current.MainPage as NavigationPage)?.Navigation ?? Xamarin.Forms.Application.Current.MainPage.Navigation;

        /// <summary>The screen as text; it also numbers what can be tapped.</summary>
        public string Draw()
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    targets.Clear();
                    var screen = new StringBuilder();
                    DrawScreen(screen);
                    DrawNotices(screen);
                    return screen.ToString();
                }
                catch (Exception) when (attempt < 5)
                {
                    Thread.Sleep(50);
                }
            }
        }

        void Target(StringBuilder screen, string indent, string text, Action<string> act)
        {
            targets.Add((text, act));
            screen.AppendLine(indent + "[" + targets.Count + "] " + text);
        }

        void DrawScreen(StringBuilder screen)
        {
            if (ActivityCompat.PendingRequest is var (_, permissions, _))
            {
                screen.AppendLine("== Permission request ==");
                screen.AppendLine("Allow the app to use: " + string.Join(", ", permissions.Select(p => p.Substring(p.LastIndexOf('.') + 1))));
                Target(screen, "", "Allow", _ => ActivityCompat.Answer(true));
                Target(screen, "", "Deny", _ => ActivityCompat.Answer(false));
                return;
            }
            lock (AppUpdateManagerFactory.StartedFlows)
            {
                if (AppUpdateManagerFactory.StartedFlows.Count > 0)
                {
                    var (activity, requestCode) = AppUpdateManagerFactory.StartedFlows[0];
                    void Finish(Result result)
                    {
                        lock (AppUpdateManagerFactory.StartedFlows) AppUpdateManagerFactory.StartedFlows.RemoveAt(0);
                        activity.DispatchActivityResult(requestCode, result, null);
                    }
                    screen.AppendLine("== Google Play: update available ==");
                    Target(screen, "", "Update", _ => Finish(Result.Ok));
                    Target(screen, "", "No thanks", _ => Finish(Result.Canceled));
                    Target(screen, "", "Update (the install fails)", _ => Finish(Result.FirstUser));
                    return;
                }
            }
            if (picker is var (meters, choice))
            {
                screen.AppendLine("== Choose a device ==");
                foreach (BluetoothDevice meter in meters)
                    Target(screen, "", meter.Name, _ => { picker = null; choice.TrySetResult(meter); });
                Target(screen, "", "Cancel", _ => { picker = null; choice.TrySetResult(null); });
                return;
            }
            AlertDialog dialog = AlertDialog.Open.LastOrDefault();
            if (dialog != null)
            {
                screen.AppendLine("== " + dialog.Title + " ==");
                foreach (EditText edit in Views(dialog.View).OfType<EditText>())
                    Target(screen, "", "EditText: " + (edit.Text == "" ? "(empty)" : edit.Text), text => edit.Text = text ?? "");
                for (int i = 0; i < dialog.Buttons.Count; i++)
                {
                    int button = i;
                    Target(screen, "", "(Button) " + dialog.Buttons[i].text, _ => dialog.Press(button));
                }
                return;
            }

            Page page = Xamarin.Forms.Application.Current.MainPage;
            if (page is NavigationPage navigation)
                page = navigation.CurrentPage;
            screen.AppendLine("== " + (string.IsNullOrEmpty(page.Title) ? "ACTIVATE BLE" : page.Title) + " ==   (Bluetooth " + (Bluetooth.IsAvailable ? "on" : "off") + ")");
            DrawElement(screen, page, "");
        }

        /// <summary>What the system shows over any screen: toasts, and the PIN a meter was given.</summary>
        void DrawNotices(StringBuilder screen)
        {
            lock (Toast.Shown)
            {
                foreach (string toast in Toast.Shown)
                    screen.AppendLine("Toast: " + toast);
                Toast.Shown.Clear();
            }
            foreach (var meter in broadcastMeters.Where(m => m.Pin != null))
                screen.AppendLine("Meter " + meter.Name + " got PIN " + Encoding.UTF8.GetString(meter.Pin) + " (bytes " + BitConverter.ToString(meter.Pin) + ")");
            broadcastMeters.RemoveAll(m => m.Pin != null);
        }

        static IEnumerable<Android.Views.View> Views(Android.Views.View view)
        {
            if (view == null)
                yield break;
            yield return view;
            if (view is Android.Views.ViewGroup group)
                foreach (var child in group.Children.SelectMany(Views))
                    yield return child;
        }

        /// <summary>The native view of the element's registered renderer, made once as Android does.</summary>
        object Native(VisualElement element)
        {
            if (!renderers.TryGetValue(element, out object renderer))
            {
                Type type = Registrar.Registered.GetHandlerTypeForObject(element);
                renderer = type == null ? null : Activator.CreateInstance(type, (Android.Content.Context)Activity);
                renderers.Add(element, renderer);
                (renderer as ViewRenderer<Label, TextView>)?.SetElement(element);
                (renderer as ViewRenderer<Entry, EditText>)?.SetElement(element);
            }
            return (renderer as ViewRenderer<Label, TextView>)?.Control ?? (object)(renderer as ViewRenderer<Entry, EditText>)?.Control;
        }

        static string Shown(string text)
        {
            if (text == null)
                return "";
            return string.Concat(text.Select(c => c >= '\ue000' && c <= '\uf8ff' ? "<U+" + ((int)c).ToString("X4") + ">" : c.ToString()));
        }

        void DrawElement(StringBuilder screen, Element element, string indent)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                Target(screen, indent, "(tap area " + element.GetType().Name + ")", _ =>
                {
                    foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                        tap.SendTapped(view);
                });

            switch (element)
            {
                case Label label:
                    var text = Native(label) as TextView;
                    screen.AppendLine(indent + "Label: " + Shown(label.Text) + (label.Opacity < 1 ? "  (opacity " + label.Opacity + ")" : "") + (text != null ? "  {" + text.Typeface.Name + "}" : ""));
                    return;
                case Button button:
                    Target(screen, indent, "(Button) " + button.Text, _ => button.SendClicked());
                    return;
                case Entry entry:
                    var edit = Native(entry) as EditText;
                    string shown = string.IsNullOrEmpty(entry.Text) ? "(" + entry.Placeholder + ")" : entry.IsPassword ? new string('*', entry.Text.Length) : entry.Text;
                    Target(screen, indent, "Entry: " + shown + (entry.TextColor == Color.Red ? "  (red)" : "") + (edit?.Background.ColorFilter is Android.Graphics.Color line ? "  {line " + line + "}" : ""), t => entry.Text = t ?? "");
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                        screen.AppendLine(indent + "(busy...)");
                    return;
                case ListView list:
                    DrawList(screen, list, indent);
                    return;
            }
            foreach (Element child in ((IElementController)element).LogicalChildren.ToList())
                DrawElement(screen, child, indent + (element is Page ? "" : "  "));
        }

        void DrawList(StringBuilder screen, ListView list, string indent)
        {
            if (list.Header is View header)
                DrawElement(screen, header, indent);
            var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            for (int i = 0; i < cells.Count; i++)
            {
                int row = i;
                if (!(cells[i] is ViewCell cell))
                    continue;
                if (list.SelectionMode != ListViewSelectionMode.None)
                    Target(screen, indent + "  ", "(row)", _ => list.NotifyRowTapped(row, cell));
                DrawElement(screen, cell.View, indent + "  ");
            }
            if (cells.Count == 0)
                screen.AppendLine(indent + "  (no rows)");
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--devices": Bluetooth.Load(args[++i], System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ".bluetooth-bonds")); break;
                    case "--manufacturer": Xamarin.Essentials.DeviceInfo.Manufacturer = args[++i]; break;
                    case "--update-available": AppUpdateManagerFactory.UpdateAvailable = true; break;
                    default:
                        Console.Error.WriteLine("usage: Phone [--devices FILE] [--manufacturer NAME] [--update-available]");
                        return;
                }
            }
            var phone = new PhoneHost();
            phone.Start(typeof(RALNEVEX.Droid.MainActivity).Assembly);
            Thread.Sleep(1000);
            Console.WriteLine(phone.Draw());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                if (!phone.Run(line))
                    break;
                Thread.Sleep(500);
                Console.WriteLine(phone.Draw());
            }
            Environment.Exit(0);
        }
    }
}

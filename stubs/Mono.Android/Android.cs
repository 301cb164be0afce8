// Stand-in for Mono.Android and AndroidX: only the members the app's Android head calls. It keeps
// what the app asks of the system (permission requests, receivers, dialogs, toasts) where the
// phone stand-in (stubs/Phone) can show and answer it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Java.Lang
{
    public class Object
    {
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Bluetooth = "android.permission.BLUETOOTH";
            public const string BluetoothAdmin = "android.permission.BLUETOOTH_ADMIN";
            public const string BluetoothPrivileged = "android.permission.BLUETOOTH_PRIVILEGED";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string LocationHardware = "android.permission.LOCATION_HARDWARE";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum ConfigChanges
    {
        Locale = 0x4,
        Orientation = 0x80,
        ScreenLayout = 0x100,
        ScreenSize = 0x400
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string BluetoothService = "bluetooth";

        readonly List<(BroadcastReceiver receiver, IntentFilter filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();

        public Android.Content.Res.AssetManager Assets { get; } = new Android.Content.Res.AssetManager();

        public virtual object GetSystemService(string name)
        {
            return name == BluetoothService ? Android.Bluetooth.BluetoothManager.Instance : null;
        }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers) receivers.Add((receiver, filter));
            return null;
        }

        /// <summary>The system's ordered broadcast: the receivers of the action, highest priority first, until one aborts it.</summary>
        public int SendOrderedBroadcast(Intent intent)
        {
            List<(BroadcastReceiver receiver, IntentFilter filter)> matching;
            lock (receivers) matching = receivers.Where(r => r.filter.Actions.Contains(intent.Action)).OrderByDescending(r => r.filter.Priority).ToList();
            int delivered = 0;
            foreach (var r in matching)
            {
                r.receiver.Aborted = false;
                r.receiver.OnReceive(this, intent);
                delivered++;
                if (r.receiver.Aborted)
                    break;
            }
            return delivered;
        }
    }

    public class Intent : Java.Lang.Object
    {
        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; set; }

        public Intent PutExtra(string name, object value)
        {
            extras[name] = value;
            return this;
        }

        public object GetParcelableExtra(string name) => extras.TryGetValue(name, out var v) ? v : null;

        public int GetIntExtra(string name, int defaultValue) => extras.TryGetValue(name, out var v) ? (int)v : defaultValue;
    }

    public enum IntentFilterPriority
    {
        LowPriority = -1000,
        HighPriority = 1000
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        public List<string> Actions { get; } = new List<string>();
        public int Priority { get; set; }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        internal bool Aborted;

        public abstract void OnReceive(Context context, Intent intent);

        public void InvokeAbortBroadcast()
        {
            Aborted = true;
        }
    }

    public interface IDialogInterface
    {
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }
}

namespace Android.Content.Res
{
    /// <summary>The app's assets: the files of Assets/ beside the app.</summary>
    public class AssetManager
    {
        public static string Folder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Assets");

        public Stream Open(string fileName) => File.OpenRead(Path.Combine(Folder, fileName));
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b) { R = (byte)r; G = (byte)g; B = (byte)b; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public static Color Black => new Color(0, 0, 0);
        public override string ToString() => R == 0 && G == 0 && B == 0 ? "Black" : $"#{R:X2}{G:X2}{B:X2}";
    }

    public static class PorterDuff
    {
        public enum Mode
        {
            SrcIn
        }
    }

    public class Typeface : Java.Lang.Object
    {
        Typeface(string name) { Name = name; }

        public string Name { get; }

        public static Typeface Default { get; } = new Typeface("Roboto");

        /// <summary>As on Android, a font the assets do not hold (or that is no font) cannot be made.</summary>
        public static Typeface CreateFromAsset(Android.Content.Res.AssetManager assets, string path)
        {
            byte[] head = new byte[4];
            try
            {
                using (var s = assets.Open(path))
                {
                    if (s.Read(head, 0, 4) < 4 || !(head.SequenceEqual(new byte[] { 0, 1, 0, 0 }) || head.SequenceEqual(new byte[] { (byte)'O', (byte)'T', (byte)'T', (byte)'O' })))
                        throw new InvalidDataException();
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException)
            {
                throw new InvalidOperationException("native typeface cannot be made: " + path, e);
            }
            return new Typeface(path);
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public Android.Graphics.Color? ColorFilter { get; private set; }

        public void SetColorFilter(Android.Graphics.Color color, Android.Graphics.PorterDuff.Mode mode)
        {
            ColorFilter = color;
        }
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        ClassText = 1,
        ClassNumber = 2
    }
}


namespace Android.Views
{
    public enum WindowFeatures
    {
        ActionBar = 8
    }

    [Flags]
    public enum GravityFlags
    {
        Left = 3,
        Top = 48
    }

    public class Window
    {
        public List<WindowFeatures> Features { get; } = new List<WindowFeatures>();

        public bool RequestFeature(WindowFeatures feature)
        {
            Features.Add(feature);
            return true;
        }
    }

    public class View : Java.Lang.Object
    {
        public View(Android.Content.Context context) { }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Android.Content.Context context) : base(context) { }

        public List<View> Children { get; } = new List<View>();

        public void AddView(View child, LayoutParams layoutParams)
        {
            child.LayoutParameters = layoutParams;
            Children.Add(child);
        }

        public class LayoutParams
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; }
            public int Height { get; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }

            public void SetMargins(int left, int top, int right, int bottom)
            {
            }
        }
    }
}

namespace Android.Widget
{
    using Android.Content;
    using Android.Views;

    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context) { }
        public string Text { get; set; } = "";
        public Android.Graphics.Typeface Typeface { get; set; } = Android.Graphics.Typeface.Default;
        public Android.Graphics.Drawables.Drawable Background { get; } = new Android.Graphics.Drawables.Drawable();
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
        public GravityFlags Gravity { get; set; }
        public Android.Text.InputTypes InputType { get; set; }
        public int Lines { get; private set; }
        public int MaxLines { get; private set; }
        public void SetLines(int lines) { Lines = lines; }
        public void SetMaxLines(int maxLines) { MaxLines = maxLines; }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public Orientation Orientation { get; set; }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class Toast
    {
        /// <summary>Toasts shown and not yet drawn by the phone.</summary>
        public static List<string> Shown { get; } = new List<string>();

        readonly string text;
        Toast(string text) { this.text = text; }

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public void Show()
        {
            lock (Shown) Shown.Add(text);
        }
    }
}

namespace Android.App
{
    using Android.Content;
    using Android.OS;

    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public int Priority { get; set; }
    }

    public class Application : Context
    {
        /// <summary>The running app's context.</summary>
        public static Context Context { get; set; } = new Application();
    }

    public class Activity : Context
    {
        public Android.Views.Window Window { get; } = new Android.Views.Window();
        public Intent Intent { get; set; } = new Intent("android.intent.action.MAIN");
        public int Theme { get; private set; }

        public void SetTheme(int resId)
        {
            Theme = resId;
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }

        // What the system does to an activity; the phone stand-in calls these.
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformResume() => OnResume();
        public void DispatchActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }

    /// <summary>A dialog the app shows; the phone draws the open ones and presses their buttons.</summary>
    public class AlertDialog : Java.Lang.Object, IDialogInterface
    {
        public static List<AlertDialog> Open { get; } = new List<AlertDialog>();

        public string Title { get; private set; }
        public Android.Views.View View { get; private set; }
        public List<(string text, EventHandler<DialogClickEventArgs> handler)> Buttons { get; } = new List<(string, EventHandler<DialogClickEventArgs>)>();

        public void SetTitle(string title) { Title = title; }
        public void SetView(Android.Views.View view) { View = view; }
        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler) { Buttons.Add((text, handler)); }

        public void Show()
        {
            lock (Open) Open.Add(this);
        }

        public void Dismiss()
        {
            lock (Open) Open.Remove(this);
        }

        /// <summary>Presses a button: the dialog closes and its handler runs.</summary>
        public void Press(int index)
        {
            Dismiss();
            Buttons[index].handler?.Invoke(this, new DialogClickEventArgs(-1 - index));
        }

        public class Builder
        {
            public Builder(Context context) { }
            public AlertDialog Create() => new AlertDialog();
        }
    }
}

namespace Android.Bluetooth
{
    public class BluetoothManager : Java.Lang.Object
    {
        internal static BluetoothManager Instance { get; } = new BluetoothManager();
        public BluetoothAdapter Adapter { get; } = new BluetoothAdapter();
    }

    public class BluetoothAdapter : Java.Lang.Object
    {
        /// <summary>Whether the radio is on; the phone links it to the simulated meters.</summary>
        public bool IsEnabled { get; set; }
        public static event Action<bool> StateChanged;

        public bool Enable()
        {
            IsEnabled = true;
            StateChanged?.Invoke(true);
            return true;
        }
    }

    /// <summary>A remote device as Android's pairing broadcast names it.</summary>
    public class BluetoothDevice : Java.Lang.Object
    {
        public BluetoothDevice(string name) { Name = name; }
        public string Name { get; }
        /// <summary>The PIN the app set for pairing, as UTF-8 bytes.</summary>
        public byte[] Pin { get; private set; }

        public bool SetPin(byte[] pin)
        {
            Pin = pin;
            return true;
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Android.Content.PM.Permission CheckSelfPermission(Android.Content.Context context, string permission)
        {
            return AndroidX.Core.App.ActivityCompat.Granted.Contains(permission) ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied;
        }
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        /// <summary>Permissions the user has granted.</summary>
        public static HashSet<string> Granted { get; } = new HashSet<string>();

        /// <summary>The last request the app made and the user has not answered yet.</summary>
        public static (Android.App.Activity activity, string[] permissions, int requestCode)? PendingRequest { get; set; }

        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode)
        {
            PendingRequest = (activity, permissions, requestCode);
        }

        /// <summary>The user's answer to the pending request, handed back to the activity as Android does.</summary>
        public static void Answer(bool allow)
        {
            if (PendingRequest is not var (activity, permissions, requestCode))
                return;
            PendingRequest = null;
            if (allow)
                Granted.UnionWith(permissions);
            activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => allow ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied).ToArray());
        }
    }
}

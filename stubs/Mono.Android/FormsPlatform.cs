// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init gives Xamarin.Forms a headless platform
// (IPlatformServices, system resources, the registered renderers), FormsAppCompatActivity loads
// the Application and does what the Android platform does for navigation (a page appears when it
// comes on top), and LabelRenderer and EntryRenderer make the native views their subclasses style.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new Xamarin.Forms.Platform.Android.HeadlessPlatformServices();
            Device.Info = new Xamarin.Forms.Platform.Android.HeadlessDeviceInfo();
            DependencyService.Register<ISystemResourcesProvider, Xamarin.Forms.Platform.Android.HeadlessSystemResources>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    class HeadlessPlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => false;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => action();
        public Ticker CreateTicker() => new HeadlessTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        public string GetMD5Hash(string input) => GetHash(input);
        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) { }
        public void QuitApplication() { }
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Large: return 22;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return 16;
            }
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ =>
            {
                if (!callback())
                    timer.Dispose();
            }, null, interval, interval);
        }
    }

    class HeadlessTicker : Ticker
    {
        Timer timer;
        protected override void EnableTimer() => timer = new Timer(_ => SendSignals(), null, 0, 16);
        protected override void DisableTimer() => timer?.Dispose();
    }

    class HeadlessDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    class HeadlessSystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;
        bool started;

        protected override void OnCreate(Bundle savedInstanceState)
        {
        }

        protected void LoadApplication(Application application)
        {
            this.application = application;
            Application.Current = application;
            if (application.MainPage is NavigationPage navigation)
            {
                INavigationPageController controller = navigation;
                controller.PushRequested += (s, e) =>
                {
                    controller.Peek(1)?.SendDisappearing();
                    e.Page.SendAppearing();
                };
                // The revealed page appears while the popped one is still on the stack, as on Android.
                controller.PopRequested += (s, e) =>
                {
                    e.Page.SendDisappearing();
                    controller.Peek(1)?.SendAppearing();
                };
            }
        }

        /// <summary>On first resume the application starts and its page appears.</summary>
        protected override void OnResume()
        {
            if (!started && application != null)
            {
                started = true;
                application.SendStart();
                application.MainPage?.SendAppearing();
            }
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    /// <summary>A renderer gives an element its native view; the phone creates one per element it draws.</summary>
    public abstract class ViewRenderer<TElement, TNativeView> : IRegisterable where TElement : View
    {
        protected ViewRenderer(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        public TElement Element { get; private set; }
        public TNativeView Control { get; protected set; }

        public void SetElement(VisualElement element)
        {
            TElement old = Element;
            Element = (TElement)element;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }
    }

    public class LabelRenderer : ViewRenderer<Label, global::Android.Widget.TextView>
    {
        public LabelRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            if (Control == null && e.NewElement != null)
                Control = new global::Android.Widget.TextView(Context);
        }
    }

    public class EntryRenderer : ViewRenderer<Entry, global::Android.Widget.EditText>
    {
        public EntryRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            if (Control == null && e.NewElement != null)
                Control = new global::Android.Widget.EditText(Context);
        }
    }
}

namespace Xamarin.Google.Android.Play.Core.Tasks
{
    public interface IOnSuccessListener
    {
        void OnSuccess(Java.Lang.Object result);
    }

    /// <summary>Play Core's task: already complete here, so a success listener is called at once.</summary>
    public class Task : Java.Lang.Object
    {
        readonly Java.Lang.Object result;
        public Task(Java.Lang.Object result) { this.result = result; }

        public Task AddOnSuccessListener(IOnSuccessListener listener)
        {
            listener.OnSuccess(result);
            return this;
        }
    }
}

namespace Xamarin.Google.Android.Play.Core.Install.Model
{
    public static class UpdateAvailability
    {
        public const int UpdateNotAvailable = 1;
        public const int UpdateAvailable = 2;
    }

    public static class AppUpdateType
    {
        public const int Flexible = 0;
        public const int Immediate = 1;
    }
}

namespace Xamarin.Google.Android.Play.Core.AppUpdate
{
    using Xamarin.Google.Android.Play.Core.Install.Model;

    public class AppUpdateInfo : Java.Lang.Object
    {
        readonly bool available;
        internal AppUpdateInfo(bool available) { this.available = available; }

        public int UpdateAvailability() => available ? Install.Model.UpdateAvailability.UpdateAvailable : Install.Model.UpdateAvailability.UpdateNotAvailable;

        public bool IsUpdateTypeAllowed(int appUpdateType) => available;
    }

    public interface IAppUpdateManager
    {
        Xamarin.Google.Android.Play.Core.Tasks.Task AppUpdateInfo { get; }
        bool StartUpdateFlowForResult(AppUpdateInfo appUpdateInfo, int appUpdateType, global::Android.App.Activity activity, int requestCode);
    }

    /// <summary>The store's answer: no update, unless the phone was started with one on offer.</summary>
    public static class AppUpdateManagerFactory
    {
        public static bool UpdateAvailable { get; set; }

        /// <summary>Update flows started and not yet answered by the phone.</summary>
        public static List<(global::Android.App.Activity activity, int requestCode)> StartedFlows { get; } = new List<(global::Android.App.Activity, int)>();

        public static IAppUpdateManager Create(global::Android.Content.Context context) => new StoreUpdateManager();

        class StoreUpdateManager : IAppUpdateManager
        {
            public Xamarin.Google.Android.Play.Core.Tasks.Task AppUpdateInfo => new Xamarin.Google.Android.Play.Core.Tasks.Task(new AppUpdateInfo(UpdateAvailable));

            public bool StartUpdateFlowForResult(AppUpdateInfo appUpdateInfo, int appUpdateType, global::Android.App.Activity activity, int requestCode)
            {
                lock (StartedFlows) StartedFlows.Add((activity, requestCode));
                return true;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Android;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using RALNEVEX;
using Xamarin.Essentials;
using Task = System.Threading.Tasks.Task;

namespace RALNEVEX.Droid
{
    /// <summary>
    /// SingleTask keeps one instance, and the listed configuration changes are handled in place
    /// rather than by recreating the activity.
    /// </summary>
    [Activity(Label = "ACTIVATE BLE", Icon = "@drawable/icon", Theme = "@style/screen", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.Locale | ConfigChanges.ScreenLayout, LaunchMode = LaunchMode.SingleTask)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        internal static MainActivity Instance { get; private set; }

        DateTime lastUpdateCheck = DateTime.Now.AddYears(-1);
        private const int _Request_Update = 99999;
        private const int APP_UPDATE_TYPE_SUPPORTED = 1;
        private Xamarin.Google.Android.Play.Core.AppUpdate.IAppUpdateManager appUpdateManager;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Instance = this;

            // A window feature must be requested before any content is added, so this comes before
            // base.OnCreate.
            Window.RequestFeature(WindowFeatures.ActionBar);

            // Replaces the launch theme before base.OnCreate builds the views.
            SetTheme(Resource.Style.MainTheme);

            base.OnCreate(savedInstanceState);

            // The request is asynchronous, so on first launch the Bluetooth code below runs before
            // the user has answered.
            InitPermissions();

            // Essentials is initialised before Forms and before App, so both can use it.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);

            // StartUpdateCheck relies on this field, so it must not be called before OnCreate
            // reaches this line.
            appUpdateManager = Xamarin.Google.Android.Play.Core.AppUpdate.AppUpdateManagerFactory.Create((Context)Instance);
            LoadApplication(new App());

            // AppCenter initialization
            AppCenter.Start("APPCENTER_APP_SECRET", typeof(Analytics), typeof(Crashes));
        }

        public void StartUpdateCheck()
        {
            lastUpdateCheck = DateTime.Now;

            Analytics.TrackEvent("StartUpdateCheck", new Dictionary<string, string> { });

            // AppUpdateInfo completes asynchronously. Only the success path has a listener.
            Xamarin.Google.Android.Play.Core.Tasks.Task t = appUpdateManager.AppUpdateInfo;

            // The listener gets _Request_Update so that OnActivityResult can recognise the update
            // flow's result.
            t.AddOnSuccessListener(
                new AppUpdateSuccessListener(appUpdateManager, this, _Request_Update, this.Intent)
            );
        }
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Passes results to Essentials so its pending permission requests can complete.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
        void InitPermissions()
        {
            // If any one permission is missing, the whole set is requested again under request
            // code 1.
            if (CheckPermissionGranted(Manifest.Permission.Bluetooth) == false ||
                CheckPermissionGranted(Manifest.Permission.BluetoothAdmin) == false ||
                CheckPermissionGranted(Manifest.Permission.BluetoothPrivileged) == false ||
                CheckPermissionGranted(Manifest.Permission.LocationHardware) == false ||
                CheckPermissionGranted(Manifest.Permission.AccessCoarseLocation) == false ||
                CheckPermissionGranted(Manifest.Permission.AccessFineLocation) == false ||
                CheckPermissionGranted(Manifest.Permission.BluetoothConnect) == false)
            {
                ActivityCompat.RequestPermissions(this, new[]
                {
                    Manifest.Permission.Bluetooth,
                    Manifest.Permission.BluetoothAdmin,
                    Manifest.Permission.BluetoothPrivileged,
                    Manifest.Permission.LocationHardware,
                    Manifest.Permission.AccessFineLocation,
                    Manifest.Permission.AccessCoarseLocation,
                    Manifest.Permission.BluetoothConnect
                }, 1);
            }

            var BluetoothManager = (BluetoothManager)Android.App.Application.Context.GetSystemService(Context.BluetoothService);
            // Adapter is null on devices without Bluetooth.
            if (BluetoothManager.Adapter != null)
            {
                if (!BluetoothManager.Adapter.IsEnabled)
                {
                    BluetoothManager.Adapter.Enable();
                }
            }
        }

        public bool CheckPermissionGranted(string Permissions)
        {
            if (ContextCompat.CheckSelfPermission(this, Permissions) != Permission.Granted)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Android.App.Result resultCode, Android.Content.Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            Analytics.TrackEvent("OnActivityResult", new Dictionary<string, string>()
            {
                {"requestCode", requestCode.ToString()},
                {"resultCode", resultCode.ToString()}
            });

            // Only results from the update flow are handled here.
            if (_Request_Update.Equals(requestCode) == true)
            {
                switch ((int)resultCode)
                {
                    case (int)Android.App.Result.Ok:
                        Toast.MakeText(this, "App updated", ToastLength.Short).Show();
                        break;
                    case (int)Android.App.Result.Canceled: // user said no to update
                        Toast.MakeText(this, "This is a required update.", ToastLength.Short).Show();

                        // Declining starts a new check, so the user is prompted again for as long
                        // as they decline.
                        StartUpdateCheck();
                        break;
                    // Play Core reports an in-app update failure with the FirstUser result code.
                    case (int)Android.App.Result.FirstUser: // in-app update failed
                        Toast.MakeText(this, "In app update failed", ToastLength.Short).Show();
                        StartUpdateCheck();
                        break;
                    default:
                        break;
                }
            }
        }
    }
}

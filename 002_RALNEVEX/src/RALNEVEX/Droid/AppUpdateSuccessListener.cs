using Android.App;
using Android.Content;
using Xamarin.Google.Android.Play.Core.AppUpdate;
using Xamarin.Google.Android.Play.Core.Install.Model;
using Xamarin.Google.Android.Play.Core.Tasks;

namespace RALNEVEX.Droid
{
    /// <summary>
    /// Told the store's update info: when an update is available and may be installed
    /// immediately, it starts the immediate update flow, whose result comes back to the activity's
    /// OnActivityResult under the request code.
    /// </summary>
    public class AppUpdateSuccessListener : Java.Lang.Object, IOnSuccessListener
    {
        private readonly IAppUpdateManager appUpdateManager;
        private readonly Activity activity;
        private readonly int updateRequest;

        public AppUpdateSuccessListener(IAppUpdateManager appUpdateManager, Activity activity, int updateRequest, Intent intent)
        {
            this.appUpdateManager = appUpdateManager;
            this.activity = activity;
            this.updateRequest = updateRequest;
        }

        public void OnSuccess(Java.Lang.Object result)
        {
            var info = (AppUpdateInfo)result;
            if (info.UpdateAvailability() == UpdateAvailability.UpdateAvailable && info.IsUpdateTypeAllowed(AppUpdateType.Immediate))
            {
                appUpdateManager.StartUpdateFlowForResult(info, AppUpdateType.Immediate, activity, updateRequest);
            }
        }
    }
}

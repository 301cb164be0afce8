// Stand-in for Xamarin.Essentials: only the members the app calls. DeviceInfo.Manufacturer is
// what the phone stand-in was started with; Platform.Init takes the Android activity as an object,
// since this library does not see the Android stand-in.
using System;

namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        /// <summary>The phone's maker, as the phone stand-in sets it (default Google).</summary>
        public static string Manufacturer { get; set; } = "Google";
    }

    public static class Platform
    {
        public static void Init(object activity, object bundle)
        {
        }

        public static void OnRequestPermissionsResult<TPermission>(int requestCode, string[] permissions, TPermission[] grantResults) where TPermission : struct, Enum
        {
        }
    }
}

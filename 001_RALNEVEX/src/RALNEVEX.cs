using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;
using RALNEVEX.Services;
using SQLite;
using System;
using System.Reflection;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;

namespace RALNEVEX
{
    /// <summary>
    /// The RALNEVEX class contains all core functionality for all RALNEVEX applications.
    /// The class name is RALNEVEX so that it can be referenced from code throughout the application as RALNEVEX.Method, RALNEVEX.Property, etc.
    /// </summary>
    public static class RALNEVEX
    {
        private static string _version;
        /// <summary>
        /// RALNEVEX.Version is the version of the application.  It is stored in the project's version properties.
        /// </summary>
        public static string Version
        {
            get
            {
                if (string.IsNullOrEmpty(_version))
                {
                    _version = "v" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
                return _version;
            }
        }

        private static IDevice _device;
        /// <summary>
        /// RALNEVEX.Device is an interface to the device features
        /// </summary>
        public static IDevice Device
        {
            get
            {
                // The platform service is looked up on first use; if Get returns null, the lookup
                // is repeated on the next access.
                if (_device == null)
                {
                    _device = DependencyService.Get<IDevice>();
                }
                return _device;
            }
        }

        private static RALNEVEXSettings _settings;
        /// <summary>
        /// RALNEVEX.Settings is an interface to the RALNEVEX settings
        /// </summary>
        public static RALNEVEXSettings Settings
        {
            get
            {
                // These lazy getters have no lock, so two threads reaching them at once can each
                // create an instance, and one replaces the other.
                if (_settings == null)
                {
                    _settings = new RALNEVEXSettings();
                }
                return _settings;
            }
        }
        private static RALNEVEXSecurity _security;
        /// <summary>
        /// RALNEVEX.Security is an interface to the RALNEVEXSecurity settings
        /// </summary>
        public static RALNEVEXSecurity Security
        {
            get
            {
                if (_security == null)
                {
                    _security = new RALNEVEXSecurity();
                }
                return _security;
            }
        }

        private static SOBLEDAL _dal;
        /// <summary>
        /// RALNEVEX.SOBLEDAL is an interface to the SOBLEDAL.
        /// </summary>
        public static SOBLEDAL Dal
        {
            get
            {
                if (_dal == null)
                {
                    _dal = new SOBLEDAL();
                }
                return _dal;
            }
        }

        /// <summary>
        /// This field is public, so code outside the getter can replace or clear the listener, and
        /// the next access then makes a new one.
        /// </summary>
        public static RALNEVEXListener _listener;
        /// <summary>
        /// RALNEVEX.RALNEVEXListener is an interface to the RALNEVEXListener.
        /// </summary>
        public static RALNEVEXListener Listener
        {
            get
            {
                if (_listener == null)
                {
                    _listener = new RALNEVEXListener();
                }
                return _listener;
            }
        }

        private static RALNEVEXDevices _devices;

        public static RALNEVEXDevices Devices
        {
            get
            {
                if (_devices == null)
                {
                    _devices = new RALNEVEXDevices();
                }
                return _devices;
            }
        }

        /// <summary>
        /// The global:: prefix is needed because inside this class the name RALNEVEX refers to the
        /// class itself, not to the namespace.
        /// </summary>
        private static global::RALNEVEX.RestAPI.CRACMethods _cRACMethods;

        public static global::RALNEVEX.RestAPI.CRACMethods CRACMethods
        {
            get
            {
                if (_cRACMethods == null)
                {
                    _cRACMethods = new global::RALNEVEX.RestAPI.CRACMethods();
                }
                return _cRACMethods;
            }
        }

        private static SOBLEVSAppCenter _vsAppCenter;

        public static SOBLEVSAppCenter VSAppCenter
        {
            get 
            {
                if (_vsAppCenter == null) 
                {
                    _vsAppCenter = new SOBLEVSAppCenter();
                }
                return _vsAppCenter;
            }
        }
    }
}

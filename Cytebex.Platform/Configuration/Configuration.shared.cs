using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;

using Cytebex.Platform.Common;
using Cytebex.Platform.Common.Extensions;
using Cytebex.Platform.Common.ServiceLocator;
using Cytebex.Platform.Event;
using Cytebex.Platform.Logging;
using Cytebex.Platform.Web;

namespace Cytebex.Platform.Configuration
{
    public class Configuration : IConfiguration
    {
        private volatile bool _isInBackground;
        //Connectivity
        public const string DefaultConnectivityCheckURI = "https://connectivity-check.example/web/en-US/demo/index.html";
        public const int DefaultConnectivityCheckTimeout = 20;
        private bool _internetCheckInProgress;
        private volatile CancellationTokenSource cancelationTokenSource;

        // Singleton instance of Configuration object
        private static Lazy<IConfiguration> instance = new Lazy<IConfiguration>(() => new Configuration(), System.Threading.LazyThreadSafetyMode.PublicationOnly);
        public static IConfiguration SharedInstance
        {
            get { return instance.Value; }
        }

        public string AppLocale { get; set; } = Java.Util.Locale.Default.ToString();

        public Configuration()
        {
            Connectivity.ConnectivityChanged += OnMAUIEssentialsConnectivityChangedEvent;
        }

        private volatile ConnectivityStatus _lastKnownConnectivityStatus = InitialConnectivityStatus(Connectivity.NetworkAccess);
        public string ApplicationName
        {
            get { return Microsoft.Maui.ApplicationModel.AppInfo.Name; }
        }

        public Version ApplicationVersion
        {
            get { return Microsoft.Maui.ApplicationModel.AppInfo.Version; }
        }

        public string ApplicationVersionString
        {
            get { return Microsoft.Maui.ApplicationModel.AppInfo.VersionString; }
        }

        public string ApplicationPackageName
        {
            get { return Microsoft.Maui.ApplicationModel.AppInfo.PackageName; }
        }

        public string ApplicationBuild
        {
            get { return Microsoft.Maui.ApplicationModel.AppInfo.BuildString; }
        }

        public bool VersionTrackingIsFirstLaunchEver
        {
            get { return Microsoft.Maui.ApplicationModel.VersionTracking.IsFirstLaunchEver; }
        }

        public bool VersionTrackingIsFirstLaunchForCurrentVersion
        {
            get { return Microsoft.Maui.ApplicationModel.VersionTracking.IsFirstLaunchForCurrentVersion; }
        }

        public bool VersionTrackingIsFirstLaunchForCurrentBuild
        {
            get { return Microsoft.Maui.ApplicationModel.VersionTracking.IsFirstLaunchForCurrentBuild; }
        }

        public string VersionTrackingCurrentVersion
        {
            get { return Microsoft.Maui.ApplicationModel.VersionTracking.CurrentVersion; }
        }

        public string VersionTrackingCurrentBuild
        {
            get { return Microsoft.Maui.ApplicationModel.VersionTracking.CurrentBuild; }
        }

        public string VersionTrackingPreviousVersion
        {
            get { return Microsoft.Maui.ApplicationModel.VersionTracking.PreviousVersion; }
        }

        public string VersionTrackingPreviousBuild
        {
            get { return Microsoft.Maui.ApplicationModel.VersionTracking.PreviousBuild; }
        }

        public string VersionTrackingFirstInstalledVersion
        {
            get { return Microsoft.Maui.ApplicationModel.VersionTracking.FirstInstalledVersion; }
        }

        public string VersionTrackingFirstInstalledBuild
        {
            get { return Microsoft.Maui.ApplicationModel.VersionTracking.FirstInstalledBuild; }
        }

        public string VersionTrackingVersionHistory
        {
            get { return string.Join(",", Microsoft.Maui.ApplicationModel.VersionTracking.VersionHistory); }
        }

        public string VersionTrackingBuildHistory
        {
            get { return string.Join(",", Microsoft.Maui.ApplicationModel.VersionTracking.BuildHistory); }
        }

        public bool IsWifiActive
        {
            get { return Connectivity.ConnectionProfiles.Contains(ConnectionProfile.WiFi); }
        }

        public bool IsCellularActive
        {
            get { return Connectivity.ConnectionProfiles.Contains(ConnectionProfile.Cellular); }
        }

        public string MobileDeviceOSName
        {
            get { return Microsoft.Maui.Devices.DeviceInfo.Platform.ToString(); }
        }

        public string MobileDeviceOSVersion
        {
            get { return Microsoft.Maui.Devices.DeviceInfo.VersionString; }
        }

        public string MobileDeviceManufacturer
        {
            get { return Microsoft.Maui.Devices.DeviceInfo.Manufacturer; }
        }

        public string MobileDeviceModelShared
        {
            get { return Microsoft.Maui.Devices.DeviceInfo.Model; }
        }

        public string MobileDeviceIdiom
        {
            get { return Microsoft.Maui.Devices.DeviceInfo.Idiom.ToString(); }
        }

        public IEnumerable<ConnectionProfile> ConnectionProfiles
        {
            get { return Microsoft.Maui.Networking.Connectivity.ConnectionProfiles; }
        }

        public bool IsDebug
        {
            get
            {
#if DEBUG
                    return true;
#else
                return false;
#endif
            }
        }

        public void PreventScreenLocking()
        {
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                Microsoft.Maui.Devices.DeviceDisplay.KeepScreenOn = true;
            });
        }

        public void AllowScreenLocking()
        {
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                Microsoft.Maui.Devices.DeviceDisplay.KeepScreenOn = false;
            });
        }

        public void UpdateApplicationState(bool isInBackground)
        {
            _isInBackground = isInBackground;
        }


        public bool IsiOS
        {
            get { return Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS; }
        }
        public bool IsAndroid
        {
            get { return Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android; }
        }

        /* Connectivity
         */
        public event EventHandler<ConnectivityStatusChangedEventArgs> ConnectivityStatusChanged;
        private static ConnectivityStatus InitialConnectivityStatus(NetworkAccess networkAccess)
        {
            switch (networkAccess)
            {
                case NetworkAccess.Unknown:
                case NetworkAccess.None:
                case NetworkAccess.Local:
                case NetworkAccess.ConstrainedInternet:
                    return ConnectivityStatus.None;
                case NetworkAccess.Internet:
                    return ConnectivityStatus.Connected;
            }

            return ConnectivityStatus.None;
        }

        public ConnectivityStatus GetConnectivityStatus(bool recheckReachability = false)
        {
            if (recheckReachability)
            {
                if (_lastKnownConnectivityStatus == ConnectivityStatus.Connected || _lastKnownConnectivityStatus == ConnectivityStatus.ConnectedReachable)
                {
                    CheckInternetReachable();
                }
            }

            return _lastKnownConnectivityStatus;
        }

        /// <summary>
        /// Sync our cache with the actual connectivity status, fire change event if needed
        /// </summary>
        public void SynchronizeConnectivityStatus()
        {
            NetworkAccess networkAccess = Connectivity.NetworkAccess;
            IEnumerable<ConnectionProfile> connectionProfiles = Connectivity.ConnectionProfiles;
            ConnectivityStatus newConnectionStatus = InitialConnectivityStatus(networkAccess);

            // Spoof a change event for this mismatch
            if (newConnectionStatus == ConnectivityStatus.None && _lastKnownConnectivityStatus != ConnectivityStatus.None)
            {
                OnMAUIEssentialsConnectivityChangedEvent(this, new ConnectivityChangedEventArgs(networkAccess, connectionProfiles));
            }
            else if (newConnectionStatus == ConnectivityStatus.Connected && _lastKnownConnectivityStatus == ConnectivityStatus.None)
            {
                OnMAUIEssentialsConnectivityChangedEvent(this, new ConnectivityChangedEventArgs(networkAccess, connectionProfiles));
            }
        }
        /// <summary>
        /// Triggers the connectivity changes event for Android 14.
        /// This method is called when there is a change in network connectivity on Android 14.
        /// It retrieves the current network access status and connection profiles, and invokes
        /// the MAUI Essentials connectivity changed event with the updated information.
        /// </summary>
        public void TriggerConnectivityChangesEventForAndroid14()
        {
            NetworkAccess networkAccess = Connectivity.NetworkAccess;
            IEnumerable<ConnectionProfile> connectionProfiles = Connectivity.ConnectionProfiles;

            OnMAUIEssentialsConnectivityChangedEvent(this, new ConnectivityChangedEventArgs(networkAccess, connectionProfiles));
        }

        private void OnMAUIEssentialsConnectivityChangedEvent(object sender, ConnectivityChangedEventArgs args)
        {
            if (args == null)
            {
                return;
            }
            Log.Info(LogEnum.P0258, args.NetworkAccess);

            ConnectivityStatus tmpConnectivityStatus;

            switch (args.NetworkAccess)
            {
                case NetworkAccess.Unknown:
                case NetworkAccess.None:
                case NetworkAccess.Local:
                case NetworkAccess.ConstrainedInternet:
                default:
                    tmpConnectivityStatus = ConnectivityStatus.None;
                    lock (this)
                    {
                        cancelationTokenSource?.Cancel();      //reset and stop the destinationReachablity process forcefully
                    }
                    break;
                case NetworkAccess.Internet:
                    if (CheckInternetReachable() == false)
                    {
                        tmpConnectivityStatus = ConnectivityStatus.Connected;
                    }
                    else
                    {
                        return;     //we will update the connectivity status when the destinationReachablity task has the result
                    }
                    break;
            }
            OnConnectivityStatusChangedEvent(new ConnectivityStatusChangedEventArgs(tmpConnectivityStatus, args.ConnectionProfiles));
        }

        //Generic implementation of how we will respond to the event when the Connectivity status has been determined
        private void OnConnectivityStatusChangedEvent(ConnectivityStatusChangedEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            //don't fire the event if our status hasn't changed
            if (_lastKnownConnectivityStatus != args.ConnectivityStatus)
            {
                _lastKnownConnectivityStatus = args.ConnectivityStatus;
                ConnectivityStatusChanged.SafeInvoke(this, new ConnectivityStatusChangedEventArgs(_lastKnownConnectivityStatus, args.ConnectionProfiles));
            }
        }

        private bool CheckInternetReachable()
        {
            bool wasCheckInProgress = false;
            CancellationTokenSource cts = null;

            lock (this)
            {
                wasCheckInProgress = _internetCheckInProgress;
                if (_internetCheckInProgress)
                {
                    Log.Info(LogEnum.P0281);
                }
                else
                {
                    _internetCheckInProgress = true;
                    cancelationTokenSource = cts = new CancellationTokenSource();
                }
            }

            // Only one of these tasks will be allowed to run at any one time, and others skipped.
            if (wasCheckInProgress == false)
            {
                TaskUtil.FireAndForget(() =>
                {
                    try
                    {
                        Log.Info(LogEnum.P0256);

                        //just in case we have missed the connactivity change event since the InitialConnectionStatus
                        ServiceUtil.Get<IEvent>().Subscribe<ConnectivityStatusChangedEvent, ConnectivityStatusChangedEventArgs>(OnConnectivityStatusChangedEvent);
                        var result = ServiceUtil.Get<IWeb>().PingAsync(HttpMethod.Get, cts.Token).GetAwaiter().GetResult();
                        //we still need to check since we could've heard back from the Internetreachability call (or a connectivity change) at this point
                        if (!cts.IsCancellationRequested)
                        {
                            //check if you have internet reachability
                            ConnectivityStatus reachabilityStatus = ConnectivityStatus.None;
                            if (result != null)
                            {
                                reachabilityStatus = result.IsSuccessStatusCode ? ConnectivityStatus.ConnectedReachable : ConnectivityStatus.Connected;
                            }

                            Log.Info(LogEnum.P0257, reachabilityStatus);

                            //don't fire the event if our status hasn't changed
                            bool statusChanged = false;
                            lock (this)
                            {
                                if (!cts.IsCancellationRequested && reachabilityStatus != _lastKnownConnectivityStatus)
                                {
                                    _lastKnownConnectivityStatus = reachabilityStatus;
                                    statusChanged = true;
                                }
                            }
                            if (statusChanged)
                            {
                                ConnectivityStatusChanged.SafeInvoke(this, new ConnectivityStatusChangedEventArgs(reachabilityStatus, ConnectionProfiles));
                            }
                        }
                    }
                    finally
                    {
                        ServiceUtil.Get<IEvent>().Unsubscribe<ConnectivityStatusChangedEvent, ConnectivityStatusChangedEventArgs>(OnConnectivityStatusChangedEvent);
                        lock (this)
                        {
                            cancelationTokenSource = null;
                            _internetCheckInProgress = false;
                        }
                        cts.Dispose();
                    }

                }, null, nameof(CheckInternetReachable));
            }

            return wasCheckInProgress;
        }


        public bool IsWifiOffAndMobileDataDisabled()
        {
            bool isWifiOffCheck = true;
            bool isCellularDisabledCheck = true;
            if (IsWifiCapable && IsWifiEnabled)
            {
                isWifiOffCheck = false;
            }

            if (IsCellularCapable && IsCellularEnabled)
            {
                isCellularDisabledCheck = false;
            }

            if (!IsCellularCapable)     //if its not cellular capable, we need to care about wifi enabled status
            {
                return isWifiOffCheck;
            }

            return isWifiOffCheck && isCellularDisabledCheck;
        }

        /// Each of our build has the App region in - so we are extracting it and returning it.
        /// However for generic pa_config, this wont be added
        public string BuildRegionString
        {
            get
            {
                string region = "USA"; //Default for generic pa_config (which doesn't get the region in the bundle id)
                string[] splitBundleId = ApplicationPackageName.Split(".");
                if (!(splitBundleId is not null) || !splitBundleId.Any())
                {
                    Log.Error(LogEnum.C0951, ApplicationPackageName);
                    return null;
                }

                string regionCandidate = splitBundleId[splitBundleId.Length - 1];   //Region will be in the last part of the bundle id

                if (regionCandidate.Length == 3)
                {
                    return regionCandidate.ToUpper(CultureInfo.InvariantCulture);
                }
                else
                {
                    Log.Info(LogEnum.C0952, regionCandidate);
                    return region;

                }
            }
        }

        /// <summary>
        /// Returns the Build string
        /// Using this because maui essentials app info has different string because of how the calculated at separately
        /// for android and iOS
        /// </summary>
        public string BuildVersionString { get { return Microsoft.Maui.ApplicationModel.AppInfo.BuildString; } }

        public bool AllowDisplaySleep { get; set; }

        public string MobileDeviceModel { get { return Android.OS.Build.Model; } }

        public bool IsCellularEnabled
        {
            get
            {
                return ((Android.Telephony.TelephonyManager)Android.App.Application.Context.GetSystemService(Android.App.Application.TelephonyService))?.DataEnabled ?? false;
            }
        }

        public bool IsEmulator
        {
            get
            {
                //Emulator fingerprints - vbox, generic, vsemu
                return (Android.OS.Build.Fingerprint?.Contains("vbox") ?? false)
                     || (Android.OS.Build.Fingerprint?.Contains("generic") ?? false)
                     || (Android.OS.Build.Fingerprint?.Contains("vsemu") ?? false);
            }
        }

        public bool IsCellularCapable
        {
            get
            {
                var isCellular = false;
                var connMgr = (Android.Net.ConnectivityManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.ConnectivityService);
                var networkList = connMgr?.GetAllNetworks();
                if (networkList != null)
                {
                    foreach (var nw in networkList)
                    {
                        if (nw != null)
                        {
                            isCellular = connMgr.GetNetworkCapabilities(nw)?.HasTransport(Android.Net.TransportType.Cellular) ?? false;
                            if (isCellular)
                                break;
                        }
                    }
                }
                return isCellular;
            }
        }

        /// <summary>
        /// Registers network connectivity changes on Android 14 or later.
        /// This method creates a network request with transport types Cellular and Wifi,
        /// and registers a network callback to listen for network changes.
        /// </summary>
        public void RegisterConnectivityChangeOnAndroid14()
        {
            var  sdkInt = Android.OS.Build.VERSION.SdkInt;
            if (sdkInt >= Android.OS.BuildVersionCodes.UpsideDownCake)
            {
                Android.Net.ConnectivityManager connectivityManager = (Android.Net.ConnectivityManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.ConnectivityService);
                using Android.Net.NetworkRequest.Builder builder = new Android.Net.NetworkRequest.Builder();
                builder.AddTransportType(Android.Net.TransportType.Cellular);
                builder.AddTransportType(Android.Net.TransportType.Wifi);

                var networkRequest = builder.Build();
                connectivityManager.RegisterNetworkCallback(networkRequest, new Android14NetworkCallback());
                Log.Info(LogEnum.A0183);
            }
        }

        public bool IsInBackground
        {
            get
            {
                bool isInBackground = false;
                Android.App.ActivityManager.RunningAppProcessInfo runningAppProcessInfo = new Android.App.ActivityManager.RunningAppProcessInfo();
                Android.App.ActivityManager.GetMyMemoryState(runningAppProcessInfo);
                isInBackground = (runningAppProcessInfo.Importance != Android.App.Importance.Foreground);
                if (isInBackground)
                {
                    Log.Info(LogEnum.C0406, runningAppProcessInfo.Importance);
                }
                else
                {
                    Log.Info(LogEnum.C0407, runningAppProcessInfo.Importance);
                }
                return isInBackground;
            }
        }

        public bool IsMainThread { get { return (Android.OS.Looper.MyLooper() == Android.OS.Looper.MainLooper);} }

        /// <summary>
        /// Returns whether phone call feature is available in the phone.
        /// </summary>
        public bool IsPhoneCallCapable
        {
            get
            {
                return Android.App.Application.Context.PackageManager.HasSystemFeature(Android.Content.PM.PackageManager.FeatureTelephony);
            }
        }

        /// <summary>
        /// Returns can this device can have a WiFi connection
        /// </summary>
        public bool IsWifiCapable => Android.App.Application.Context.PackageManager.HasSystemFeature(Android.Content.PM.PackageManager.FeatureWifi);

        /// <summary>
        /// Returns whether Wifi is enabled.
        /// </summary>
        public bool IsWifiEnabled
        {
            get
            {
                return ((Android.Net.Wifi.WifiManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.WifiService))?.IsWifiEnabled ?? false;
            }
        }

        public bool IsNotificationsEnabled
        {
            get
            {
                return IsNotificationEnabled(Android.App.Application.Context);
            }
        }

        public string PlatformLocale
        {
            get
            {
                return Java.Util.Locale.Default.ToString();
            }
        }

        /// <summary>
        /// This method return whether the push notification toggle is enabled
        /// </summary>
        /// <param name="context">Current Context</param>
        /// <returns> Whether Notifications Permission is Granted</returns>
        public bool IsNotificationEnabled(Android.Content.Context context)
        {
            Android.App.AppOpsManager mAppOps = (Android.App.AppOpsManager)context.GetSystemService(Android.Content.Context.AppOpsService);
            Android.Content.PM.ApplicationInfo appInfo = context.ApplicationInfo;
            var pkg = context.ApplicationContext.PackageName;
            var uid = appInfo.Uid;
            try
            {
                Java.Lang.Class appOpsClass = Java.Lang.Class.ForName("android.app.AppOpsManager");
                Java.Lang.Reflect.Method checkOpNoThrowMethod = appOpsClass.GetMethod("checkOpNoThrow", Java.Lang.Integer.Type, Java.Lang.Integer.Type, new Java.Lang.String().Class);
                var opPostNotificationValue = appOpsClass.GetDeclaredField("OP_POST_NOTIFICATION").GetInt(Java.Lang.Integer.Type);

                var res = checkOpNoThrowMethod.Invoke(mAppOps, opPostNotificationValue, uid, pkg);
                return (int)res == (int)Android.App.AppOpsManagerMode.Allowed;
            }
            catch (System.Exception)
            {
            }
            return true;
        }

        public bool IsCytebexPhone
        {
            get
            {
                var dataCaptureFileName = "CzYgp99cuXlrdSu0bcIe.png";
                var filePath = System.IO.Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).AbsolutePath, dataCaptureFileName);

                var exists = System.IO.File.Exists(filePath);

                return (exists);
            }
        }

        public string UniqueDeviceIdentifier
        {
            get
            {
                var deviceId = Android.Provider.Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);

                if (IsCytebexPhone) //billing logic dictates an cytebex phone can get this extra part
                {
                    var telephonyManager = (Android.Telephony.TelephonyManager)Android.App.Application.Context.GetSystemService(Android.App.Application.TelephonyService);
                    try
                    {
                        if (Android.App.Application.Context.CheckSelfPermission(Android.Manifest.Permission.ReadPhoneState) == Android.Content.PM.Permission.Granted)
                        {
                            return (telephonyManager.GetImei(0) + "_" + deviceId);
                        }
                        else
                        {
                            return deviceId;
                        }
                    }
                    catch (Java.Lang.SecurityException e)
                    {
                        Log.Error(LogEnum.A0182, Android.OS.Build.VERSION.SdkInt, e.Message);
                    }
                    catch (Exception e)
                    {
                        Log.Error(LogEnum.A0182, Android.OS.Build.VERSION.SdkInt, e.Message);
                    }
                }

                return deviceId;
            }
        }

        public bool IsBackgroundAppRefreshEnabled { get { return true; } }
        public bool IsRestrictBackgroundDataEnabled
        {
            get
            {
                try
                {
                    if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.N)
                    {
                        Android.Net.ConnectivityManager connectivityManager = (Android.Net.ConnectivityManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.ConnectivityService);
                        if (connectivityManager.RestrictBackgroundStatus == Android.Net.RestrictBackgroundStatus.Enabled)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    Log.Error(LogEnum.P0092, e);
                    return false;
                }
            }
        }

        public bool IsLocationServicesEnabled
        {
            get
            {
                var permission = ServiceUtil.Get<Permissions.IPermissions>().CheckStatus(Permissions.AppPermission.LocationAlways);
                var isPermissionGranted = permission == Permissions.PermissionStatus.Granted;
                Log.Debug(LogEnum.P0037, permission);
                var isLocationTurnedOn = false;
                if (isPermissionGranted)
                {
                    var location_manager = (Android.Locations.LocationManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.LocationService);
                    if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.P)
                    {
                        isLocationTurnedOn = location_manager.IsLocationEnabled;
                    }
                    else
                    {
                        var mode = Android.Provider.Settings.Secure.GetInt(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.LocationMode);
                        isLocationTurnedOn = mode != (int)Android.Provider.LocationMode.Off;
                    }
                    Log.Debug(LogEnum.P0289, isLocationTurnedOn);
                }

                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.S)        //android 12 has no location in backgroud. All we care is the cellular to location service
                {
                    return true;
                }

                return isPermissionGranted && isLocationTurnedOn;
            }
        }

        public void PreventCloudBackup(string dirPath, bool preventBackup)        //not supported by android
        {

        }

        public bool Is24HourFormat()
        {
            if (Android.Text.Format.DateFormat.Is24HourFormat(Android.App.Application.Context))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public AutoTimeSettingType AutoTimeSetting()
        {
            if (Android.Provider.Settings.Global.GetInt(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Global.AutoTime, 0) == 1)
            {
                return AutoTimeSettingType.Enabled;
            }
            else
            {
                return AutoTimeSettingType.Disabled;
            }
        }


        public DisplayInfo MobileDeviceScreenMetrics
        {
            get
            {
                return DeviceDisplay.MainDisplayInfo;
            }
        }


        public void RunOnMainThread(Action action)
        {
            MainThread.BeginInvokeOnMainThread(action);
        }

        /// <summary>
        /// Callback notifying when the device connectivity status changes without app interference.
        /// Example: Android 14 connectivity status change when the app is in suspended (background) state.
        /// </summary>
        /// <remarks>
        /// Android 14 doesn't trigger the event registered as part of MAUI Essentials API when app is in suspended state (in background). 
        /// So, overriding the OnAvailable and OnLost callbacks with Android specific callbacks
        /// https://developer.android.com/training/basics/network-ops/connecting#listen
        /// https://developer.android.com/about/versions/14/behavior-changes-14#network-connectivity-broadcast
        /// https://issuetracker.google.com/issues/290189790?pli=1
        /// </remarks>
        private class Android14NetworkCallback : Android.Net.ConnectivityManager.NetworkCallback
        {
            /// <summary>
            /// Callback invoked when Android device connectivity becomes available on Android 14
            /// </summary>
            /// <param name="network">The android network object defining the connectivity.</param>
            public override void OnAvailable(Android.Net.Network network)
            {
                base.OnAvailable(network);
                Log.Debug(LogEnum.A0184, network.ToString());
                ServiceUtil.Get<IConfiguration>().TriggerConnectivityChangesEventForAndroid14();
            }

            /// <summary>
            /// Callback invoked when Android device connectivity lost on Android 14
            /// </summary>
            /// <param name="network">The android network object defining the connectivity.</param>
            public override void OnLost(Android.Net.Network network)
            {
                base.OnLost(network);
                Log.Debug(LogEnum.A0185, network.ToString());
                ServiceUtil.Get<IConfiguration>().TriggerConnectivityChangesEventForAndroid14();
            }

            /// <summary>
            /// Callback invoked when connectivity becomes unavailable on Android 14
            /// </summary>
            public override void OnUnavailable()
            {
                base.OnUnavailable();
                Log.Debug(LogEnum.A0186);
                ServiceUtil.Get<IConfiguration>().TriggerConnectivityChangesEventForAndroid14();
            }
        }
    }
}

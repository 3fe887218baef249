/*
 * Implements IConfiguration for Android. App, version-tracking, device and display values come
 * from Xamarin.Essentials, and radio, notification, location and identity values come from Android
 * system services and settings. The stateful part tracks connectivity: a cached status, seeded
 * from the current network access, is updated by Essentials connectivity events and by a
 * background HTTP probe of a configured check URI, which sets ConnectedReachable, Connected or
 * None. ConnectivityStatusChanged is raised only when the cached status changes. The probe's
 * in-progress flag and cancellation source are shared with the event handler under lock(this), so
 * at most one probe runs and a network loss cancels it.
 */
using Android.App;
using Android.Content;
using Android.Locations;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Provider;
using Android.Telephony;
using Android.Views;
using Android.Content.PM;
using Java.Lang.Reflect;
using Cytebex.Services.Platform.Logging;
using System;
using Android.Text.Format;
using Xamarin.Essentials;
using System.IO;
using Android.Security.Keystore;
using Android.App.AppSearch;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.Permissions;
using Cytebex.Services.Platform.Web;
using Prism.Events;
using PermissionStatus = Cytebex.Services.Platform.Permissions.PermissionStatus;

namespace Cytebex.Services.Platform.Configuration
{
    public class Configuration : IConfiguration
    {
        /// <summary>
        /// Used when the remote config gives no check URI; the probe sends a GET request to it.
        /// </summary>
        public const string DefaultConnectivityCheckURI = "https://connectivity-check.example/web/en-US/demo/index.html";
        /// <summary>
        /// Seconds; used when the remote config gives no timeout.
        /// </summary>
        public const int DefaultConnectivityCheckTimeout = 20;

        /// <summary>
        /// Backs SharedInstance; the Configuration is created on the first read.
        /// </summary>
        private static Lazy<IConfiguration> instance = new Lazy<IConfiguration>(() => new Configuration(), LazyThreadSafetyMode.PublicationOnly);

        private volatile bool _isInBackground;
        /// <summary>
        /// Created for each reachability probe and set to null when the probe ends. It is cancelled
        /// when the network drops, so the probe's result is discarded. It is replaced and disposed
        /// under lock(this).
        /// </summary>
        private volatile CancellationTokenSource cancelationTokenSource;
        /// <summary>
        /// Cached status returned by GetConnectivityStatus. Only the Essentials handler path and
        /// the probe change it, and each raises ConnectivityStatusChanged when the value differs.
        /// </summary>
        private volatile ConnectivityStatus _lastKnownConnectivityStatus = InitialConnectivityStatus(Connectivity.NetworkAccess);
        /// <summary>
        /// True while a probe runs, so at most one probe is in flight; guarded by lock(this).
        /// </summary>
        private bool _internetCheckInProgress = false;

        public static IConfiguration SharedInstance
        {
            get { return instance.Value; }
        }

        public Configuration()
        {
            // Essentials connectivity changes drive the cached status through
            // OnXamarinEssentialsConnectivityChangedEvent.
            Connectivity.ConnectivityChanged += OnXamarinEssentialsConnectivityChangedEvent;
        }

        public event EventHandler<ConnectivityStatusChangedEventArgs> ConnectivityStatusChanged;

        public string ApplicationName
        {
            get { return AppInfo.Name; }
        }

        public Version ApplicationVersion
        {
            get { return AppInfo.Version; }
        }

        public string ApplicationVersionString
        {
            get { return AppInfo.VersionString; }
        }

        public string ApplicationPackageName
        {
            get { return AppInfo.PackageName; }
        }

        public string ApplicationBuild
        {
            get { return AppInfo.BuildString; }
        }

        public bool VersionTrackingIsFirstLaunchEver
        {
            get { return VersionTracking.IsFirstLaunchEver; }
        }

        public bool VersionTrackingIsFirstLaunchForCurrentVersion
        {
            get { return VersionTracking.IsFirstLaunchForCurrentVersion; }
        }

        public bool VersionTrackingIsFirstLaunchForCurrentBuild
        {
            get { return VersionTracking.IsFirstLaunchForCurrentBuild; }
        }

        public string VersionTrackingCurrentVersion
        {
            get { return VersionTracking.CurrentVersion; }
        }

        public string VersionTrackingCurrentBuild
        {
            get { return VersionTracking.CurrentBuild; }
        }

        public string VersionTrackingPreviousVersion
        {
            get { return VersionTracking.PreviousVersion; }
        }

        public string VersionTrackingPreviousBuild
        {
            get { return VersionTracking.PreviousBuild; }
        }

        public string VersionTrackingFirstInstalledVersion
        {
            get { return VersionTracking.FirstInstalledVersion; }
        }

        public string VersionTrackingFirstInstalledBuild
        {
            get { return VersionTracking.FirstInstalledBuild; }
        }

        public string VersionTrackingVersionHistory
        {
            // Joins the history with commas; for example, versions 1.0 and 1.1 give "1.0,1.1".
            get { return string.Join(",", VersionTracking.VersionHistory); }
        }

        public string VersionTrackingBuildHistory
        {
            get { return string.Join(",", VersionTracking.BuildHistory); }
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
            get { return DeviceInfo.Platform.ToString(); }
        }

        public string MobileDeviceOSVersion
        {
            get { return DeviceInfo.VersionString; }
        }

        public string MobileDeviceManufacturer
        {
            get { return DeviceInfo.Manufacturer; }
        }

        public string MobileDeviceModelShared
        {
            get { return DeviceInfo.Model; }
        }

        public string MobileDeviceIdiom
        {
            get { return DeviceInfo.Idiom.ToString(); }
        }

        public IEnumerable<ConnectionProfile> ConnectionProfiles
        {
            get { return Connectivity.ConnectionProfiles; }
        }

        public bool IsDebug
        {
            // Fixed to false in this implementation.
            get { return false; }
        }

        public void PreventScreenLocking()
        {
            // Posted to the main thread, so the setting may take effect after this call returns.
            MainThread.BeginInvokeOnMainThread(() => DeviceDisplay.KeepScreenOn = true);
        }

        public void AllowScreenLocking()
        {
            MainThread.BeginInvokeOnMainThread(() => DeviceDisplay.KeepScreenOn = false);
        }

        public void UpdateApplicationState(bool isInBackground)
        {
            _isInBackground = isInBackground;
        }

        public bool IsiOS
        {
            get { return DeviceInfo.Platform == DevicePlatform.iOS; }
        }

        public bool IsAndroid
        {
            get { return DeviceInfo.Platform == DevicePlatform.Android; }
        }

        /// <summary>
        /// Maps only Internet access to Connected; every other level, including
        /// ConstrainedInternet, becomes None. Reachability stays unknown until a probe runs.
        /// </summary>
        private static ConnectivityStatus InitialConnectivityStatus(NetworkAccess networkAccess)
        {
            switch (networkAccess)
            {
                case NetworkAccess.Internet:
                    return ConnectivityStatus.Connected;
                default:
                    return ConnectivityStatus.None;
            }
        }

        /// <summary>
        /// Returns the cached status immediately. When recheckReachability is true and the status
        /// is Connected or ConnectedReachable, it also starts a background probe. That probe's
        /// outcome shows up only in later calls and in the ConnectivityStatusChanged event. A None
        /// status is never rechecked.
        /// </summary>
        public ConnectivityStatus GetConnectivityStatus(bool recheckReachability = false)
        {
            if (recheckReachability && (_lastKnownConnectivityStatus == ConnectivityStatus.Connected || _lastKnownConnectivityStatus == ConnectivityStatus.ConnectedReachable))
            {
                CheckInternetReachable();
            }
            return _lastKnownConnectivityStatus;
        }

        /// <summary>
        /// With Internet access this starts a probe. If a probe was already running, it returns and
        /// lets that probe publish. Otherwise it publishes Connected at once, and the probe may
        /// later change it to ConnectedReachable. Any other access level publishes None and cancels
        /// a running probe, so the probe's late result cannot overwrite None.
        /// </summary>
        private void OnXamarinEssentialsConnectivityChangedEvent(object sender, ConnectivityChangedEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            Log.Info(LogEnum.P0258, null, nameof(OnXamarinEssentialsConnectivityChangedEvent), args: new object[] { args.NetworkAccess });

            ConnectivityStatus status;
            switch (args.NetworkAccess)
            {
                case NetworkAccess.Internet:
                    if (CheckInternetReachable())
                    {
                        return;
                    }
                    status = ConnectivityStatus.Connected;
                    break;
                default:
                    status = ConnectivityStatus.None;
                    // CheckInternetReachable creates and disposes the source under the same lock,
                    // so Cancel never meets a source that is already disposed; by then the field
                    // has been set to null.
                    lock (this)
                    {
                        cancelationTokenSource?.Cancel();
                    }
                    break;
            }

            OnConnectivityStatusChangedEvent(new ConnectivityStatusChangedEventArgs(status, args.ConnectionProfiles));
        }

        /// <summary>
        /// Raises the event only when the status differs from the cached one; for example,
        /// Connected followed by Connected raises a single event. It is also subscribed to the app
        /// event aggregator while a probe runs, so statuses published there during that window
        /// update the cache too.
        /// </summary>
        private void OnConnectivityStatusChangedEvent(ConnectivityStatusChangedEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            if (_lastKnownConnectivityStatus != args.ConnectivityStatus)
            {
                _lastKnownConnectivityStatus = args.ConnectivityStatus;
                ConnectivityStatusChanged.SafeInvoke(this, new ConnectivityStatusChangedEventArgs(_lastKnownConnectivityStatus, args.ConnectionProfiles));
            }
        }

        /// <summary>
        /// Starts a reachability probe unless one is already running, and returns whether one was.
        /// False means a new probe was started; true means this call did nothing. The probe runs
        /// fire-and-forget, so the return value never reflects the probe's outcome.
        /// </summary>
        private bool CheckInternetReachable()
        {
            var checkInProgress = false;
            // Reading and setting the flag in one locked step stops two callers from both starting
            // probes.
            lock (this)
            {
                checkInProgress = _internetCheckInProgress;
                if (_internetCheckInProgress)
                {
                    Log.Info(LogEnum.P0281, null, nameof(CheckInternetReachable));
                }
                else
                {
                    _internetCheckInProgress = true;
                    cancelationTokenSource = new CancellationTokenSource();
                }
            }

            if (!checkInProgress)
            {
                TaskUtil.FireAndForget(() =>
                {
                    try
                    {
                        Log.Info(LogEnum.P0256, null, nameof(CheckInternetReachable));
                        // Subscribed on the publisher's thread only for the duration of the probe;
                        // the finally block removes it.
                        ServiceUtil.Get<IEvent>().Subscribe<ConnectivityStatusChangedEvent, ConnectivityStatusChangedEventArgs>(OnConnectivityStatusChangedEvent, ThreadOption.PublisherThread, false, null);

                        var configData = Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData;
                        var checkUri = configData.ConnectivityCheckURI ?? DefaultConnectivityCheckURI;
                        var timeout = configData.ConnectivityCheckTimeout ?? DefaultConnectivityCheckTimeout;
                        // -1 is passed when the remote config sets no retry count.
                        var retryCount = configData.ConnectivityCheckRetryCount ?? -1;

                        // Blocks this background worker until the ping completes, times out, or is
                        // cancelled by a network loss.
                        var response = ServiceUtil.Get<IWeb>().PingAsync(HttpMethod.Get, new System.Uri(checkUri), cancelationTokenSource.Token, TimeSpan.FromSeconds(timeout), retryCount, null).GetAwaiter().GetResult();

                        // A network loss during the ping cancels the source. The result is then
                        // dropped, so it cannot overwrite the None already published.
                        if (!cancelationTokenSource.IsCancellationRequested)
                        {
                            // A null response gives None. A success status code gives
                            // ConnectedReachable. Any other status code gives Connected: a network
                            // is present, but the check URI did not answer successfully.
                            var status = ConnectivityStatus.None;
                            if (response != null)
                            {
                                status = response.IsSuccessStatusCode ? ConnectivityStatus.ConnectedReachable : ConnectivityStatus.Connected;
                            }

                            Log.Info(LogEnum.P0257, null, nameof(CheckInternetReachable), args: new object[] { status });

                            // Uses the same change-only rule as OnConnectivityStatusChangedEvent,
                            // but reports the current ConnectionProfiles.
                            if (status != _lastKnownConnectivityStatus)
                            {
                                _lastKnownConnectivityStatus = status;
                                ConnectivityStatusChanged.SafeInvoke(this, new ConnectivityStatusChangedEventArgs(_lastKnownConnectivityStatus, ConnectionProfiles));
                            }
                        }
                    }
                    finally
                    {
                        // Runs even if the config lookup or the ping throws, so the subscription
                        // is removed and the flag is cleared. Without this, no later probe could
                        // start.
                        ServiceUtil.Get<IEvent>().Unsubscribe<ConnectivityStatusChangedEvent, ConnectivityStatusChangedEventArgs>(OnConnectivityStatusChangedEvent);
                        // Clearing the source and the flag under the lock pairs with the cancel in
                        // the Essentials handler.
                        lock (this)
                        {
                            cancelationTokenSource.Dispose();
                            cancelationTokenSource = null;
                            _internetCheckInProgress = false;
                        }
                    }
                }, null, nameof(CheckInternetReachable));
            }

            return checkInProgress;
        }

        public bool AllowDisplaySleep { get; set; }

        public string MobileDeviceModel
        {
            // Reads android.os.Build directly, unlike MobileDeviceModelShared, which goes through
            // Xamarin.Essentials.
            get { return Build.Model; }
        }

        public bool IsCellularCapable
        {
            get
            {
                var connMgr = (ConnectivityManager)Application.Context.GetSystemService(Context.ConnectivityService);
                // Capable means the system returns network info for the mobile type, whether or
                // not that network is connected. A missing ConnectivityManager gives false.
                return connMgr?.GetNetworkInfo(ConnectivityType.Mobile) != null;
            }
        }

        public bool IsCellularEnabled
        {
            get
            {
                var connMgr = (ConnectivityManager)Application.Context.GetSystemService(Context.ConnectivityService);
                if (connMgr == null)
                {
                    return false;
                }
                // True only when the active network is of mobile type; it is false when another
                // type is active or no network is active.
                return connMgr.ActiveNetworkInfo?.Type == ConnectivityType.Mobile;
            }
        }

        public bool IsEmulator
        {
            get
            {
                // True if the build fingerprint contains any of the three substrings; a null
                // fingerprint gives false.
                return (Build.Fingerprint?.Contains("vbox") ?? false)
                    || (Build.Fingerprint?.Contains("generic") ?? false)
                    || (Build.Fingerprint?.Contains("vsemu") ?? false);
            }
        }

        public bool IsInBackground
        {
            get
            {
                // Fills in the info for this process. Any importance other than Foreground, such
                // as Visible, counts as background.
                var processInfo = new ActivityManager.RunningAppProcessInfo();
                ActivityManager.GetMyMemoryState(processInfo);
                var isInBackground = processInfo.Importance != Importance.Foreground;
                if (isInBackground)
                {
                    Log.Info(LogEnum.C0406, null, nameof(IsInBackground), args: new object[] { processInfo.Importance });
                }
                else
                {
                    Log.Info(LogEnum.C0407, null, nameof(IsInBackground), args: new object[] { processInfo.Importance });
                }
                return isInBackground;
            }
        }

        public bool IsMainThread
        {
            // Compares this thread's looper with the main looper; a thread without a looper gets
            // null, so the result is false.
            get { return Looper.MyLooper() == Looper.MainLooper; }
        }

        public bool IsPhoneCallCapable
        {
            get { return Application.Context.PackageManager.HasSystemFeature(PackageManager.FeatureTelephony); }
        }

        public bool IsWifiCapable
        {
            get { return Application.Context.PackageManager.HasSystemFeature(PackageManager.FeatureWifi); }
        }

        public bool IsWifiEnabled
        {
            get
            {
                var wifiManager = (WifiManager)Application.Context.GetSystemService(Context.WifiService);
                return wifiManager?.IsWifiEnabled ?? false;
            }
        }

        public bool IsNotificationsEnabled
        {
            get { return IsNotificationEnabled(Application.Context); }
        }

        public string PlatformLocale
        {
            get { return Java.Util.Locale.Default.ToString(); }
        }

        /// <summary>
        /// Uses Java reflection to ask AppOpsManager.checkOpNoThrow whether the post-notification
        /// op is allowed for this app's uid and package; mode 0 means allowed. Any failure in the
        /// reflection or the call returns true.
        /// </summary>
        public bool IsNotificationEnabled(Context context)
        {
            var appOps = (AppOpsManager)context.GetSystemService(Context.AppOpsService);
            var appInfo = context.ApplicationInfo;
            var packageName = context.ApplicationContext.PackageName;
            var uid = appInfo.Uid;

            try
            {
                var appOpsClass = Java.Lang.Class.ForName("android.app.AppOpsManager");
                Method checkOpNoThrowMethod = appOpsClass.GetMethod("checkOpNoThrow", Java.Lang.Integer.Type, Java.Lang.Integer.Type, new Java.Lang.String().Class);
                Field opPostNotificationField = appOpsClass.GetDeclaredField("OP_POST_NOTIFICATION");
                var opPostNotification = opPostNotificationField.GetInt(Java.Lang.Integer.Type);
                var mode = (int)checkOpNoThrowMethod.Invoke(appOps, opPostNotification, uid, packageName);
                return mode == 0;
            }
            catch (Exception)
            {
                return true;
            }
        }

        public bool IsCytebexPhone
        {
            get
            {
                // The whole test is whether a file with this fixed name exists in the public
                // Downloads directory.
                var markerFileName = "CzYgp99cuXlrdSu0bcIe.png";
                var downloadsPath = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).AbsolutePath;
                return System.IO.File.Exists(Path.Combine(downloadsPath, markerFileName));
            }
        }

        public string UniqueDeviceIdentifier
        {
            get
            {
                // Usually the result is the ANDROID_ID alone. On a marker-file device below API 29
                // with READ_PHONE_STATE granted, it is the slot-0 IMEI, an underscore, then the
                // ANDROID_ID. Without the permission it falls back to the ANDROID_ID.
                var androidId = Settings.Secure.GetString(Application.Context.ContentResolver, Settings.Secure.AndroidId);
                if (IsCytebexPhone && (int)Build.VERSION.SdkInt < 29)
                {
                    var telephonyManager = (TelephonyManager)Application.Context.GetSystemService(Context.TelephonyService);
                    if (Application.Context.CheckSelfPermission(Android.Manifest.Permission.ReadPhoneState) == Permission.Granted)
                    {
                        return telephonyManager.GetImei(0) + "_" + androidId;
                    }
                    return androidId;
                }
                return androidId;
            }
        }

        public bool IsBackgroundAppRefreshEnabled
        {
            get
            {
                // Fixed to true in this implementation.
                return true;
            }
        }

        public bool IsRestrictBackgroundDataEnabled
        {
            get
            {
                try
                {
                    // RestrictBackgroundStatus exists from API 24 onward; older versions report
                    // false.
                    if ((int)Build.VERSION.SdkInt >= 24)
                    {
                        var connMgr = (ConnectivityManager)Application.Context.GetSystemService(Context.ConnectivityService);
                        // Only Enabled counts; Whitelisted and Disabled give false.
                        var status = connMgr.RestrictBackgroundStatus;
                        if (status == RestrictBackgroundStatus.Enabled)
                        {
                            return true;
                        }
                        return false;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a missing ConnectivityManager, is logged and treated
                    // as false.
                    Log.Error(LogEnum.P0092, ex, nameof(IsRestrictBackgroundDataEnabled));
                    return false;
                }
            }
        }

        public bool IsLocationServicesEnabled
        {
            get
            {
                // Below API 31, location services count as enabled only when the LocationAlways
                // permission is granted and location is switched on.
                var appPermissionStatus = ServiceUtil.Get<IPermissions>().CheckStatus(AppPermission.LocationAlways);
                var isPermissionGranted = appPermissionStatus == PermissionStatus.Granted;
                Log.Debug(LogEnum.P0037, null, nameof(IsLocationServicesEnabled), args: new object[] { appPermissionStatus });
                var isEnabled = false;
                if (isPermissionGranted)
                {
                    var manager = (LocationManager)Application.Context.GetSystemService(Context.LocationService);
                    // LocationManager.IsLocationEnabled exists from API 28; earlier versions read
                    // the secure LocationMode setting, where 0 means off.
                    if ((int)Build.VERSION.SdkInt >= 28)
                    {
                        isEnabled = manager.IsLocationEnabled;
                    }
                    else
                    {

                        isEnabled = Settings.Secure.GetInt(Application.Context.ContentResolver, Settings.Secure.LocationMode) != 0;
                    }
                    Log.Debug(LogEnum.P0289, null, nameof(IsLocationServicesEnabled), args: new object[] { isEnabled });
                }

                //with sdk 31 Android moved this to Bluetooth Permissions
                if ((int)Build.VERSION.SdkInt >= 31)
                {
                    // From API 31 the result is true whatever the checks above found; those checks
                    // still run and log.
                    return true;
                }else
                {
                    return isPermissionGranted && isEnabled;
                }
            }
        }

        public void PreventCloudBackup(string dirPath, bool preventBackup)
        {
        }


        public bool Is24HourFormat()
        {
            return DateFormat.Is24HourFormat(Application.Context);
        }

        public AutoTimeSettingType AutoTimeSetting()
        {
            // A missing setting defaults to 0; only the value 1 maps to Enabled.
            var result = Settings.Global.GetInt(Application.Context.ContentResolver, Settings.Global.AutoTime, 0);
            var isEnabled = result == 1;
            return isEnabled ? AutoTimeSettingType.Enabled : AutoTimeSettingType.Disabled;
        }

        public DisplayInfo MobileDeviceScreenMetrics
        {
            get { return DeviceDisplay.MainDisplayInfo; }
        }

        public void RunOnMainThread(System.Action action)
        {
            // Always posts, even when already on the main thread, unlike MainThreadUtil.RunOnMain,
            // which runs the action inline there.
            MainThread.BeginInvokeOnMainThread(action);
        }

        public bool IsBluetoothPermissionGranted
        {
            get
            {
                // Below API 31 the result is false whatever the permission status is.
                var status = ServiceUtil.Get<IPermissions>().CheckStatus(AppPermission.BluetoothScan);
                if ((int)Build.VERSION.SdkInt >= 31)
                {
                    return status == PermissionStatus.Granted;
                }
                else
                {
                    return false;
                }
            }
        }
    }
}

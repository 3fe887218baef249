/*
 * Gathers Android device state for diagnostics and logging, and implements the platform-specific
 * members of BaseMonitor. CheckSystem runs the base checks and then logs power, app standby, Wi-Fi
 * sleep policy, an optional device identifier and accessibility settings. The property getters
 * read a system service each time they are called, log what they read and return one value from
 * it. Storage and network usage come from the data directory and NetworkStatsManager. A single
 * shared instance is built lazily through SharedInstance.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using Android;
using Android.App;
using Android.App.Usage;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Telephony;
using Android.Util;
using Android.Views;
using Android.Views.Accessibility;
using Java.IO;
using Java.Net;
using Java.Util.Concurrent.Atomic;
using Xamarin.Essentials;
using Application = Android.App.Application;
using Build = Android.OS.Build;
using Log = Cytebex.Services.Platform.Logging.Log;

namespace Cytebex.Services.Platform.SystemMonitor
{
    public class SystemMonitor : BaseMonitor
    {
        /// <summary>
        /// Resolves the lazy field declared at the bottom of the class, so the first caller builds
        /// the only instance and later callers get that same object.
        /// </summary>
        public static ISystemMonitor SharedInstance => instance.Value;

        public SystemMonitor()
        { }

        public override DriveInfo SystemDriveInfo
        {
            get
            {
                // The data partition; where no drive has the volume label "/data", the drive that
                // holds the app's files, which is the data partition on a phone.
                var s = DriveInfo.GetDrives ().FirstOrDefault (i => i.VolumeLabel == "/data") ?? new DriveInfo(Application.Context.FilesDir.AbsolutePath);
                return s;
            }
        }

        public override void CheckSystem()
        {
            // Logs the package name before the base checks, so every later entry can be tied to
            // this app.
            Log.Info(LogEnum.P0183, args: Application.Context.PackageName);

            base.CheckSystem();

            var powerManager = (PowerManager)Application.Context.GetSystemService(Context.PowerService);
            Log.Info(LogEnum.P0169, args: powerManager.IsInteractive);
            Log.Info(LogEnum.P0170, args: powerManager.IsPowerSaveMode);

            var usageStatsManager = (UsageStatsManager)Application.Context.GetSystemService(Context.UsageStatsService);
            Log.Info(LogEnum.P0171, args: usageStatsManager.IsAppInactive(Application.Context.PackageName));

            // AppStandbyBucket only exists from Android P (API 28), so older devices skip this
            // entry.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
            {
                Log.Info(LogEnum.P0172, args: usageStatsManager.AppStandbyBucket);
            }

            try
            {
                // Falls back to 0 when the setting is absent. Any exception from the settings
                // provider is caught and logged, so CheckSystem keeps going.
                var sleep = Settings.Global.GetInt(Application.Context.ContentResolver, Settings.Global.WifiSleepPolicy, 0);
                Log.Info(LogEnum.P0173, args: sleep);
            }
            catch (Exception e)
            {
                Log.Info(LogEnum.P0174, args: e.Message);
            }

            // Get the phone's device ID, IMEI, MEID, or ESN.
            if (ServiceUtil.Get<IConfiguration>().IsCytebexPhone)
            {
                // Starts empty so that the log entry below is still written, with an empty value,
                // when the permission is missing or reading the identifier throws.
                var deviceId = string.Empty;

                try
                {
                    var manager = (TelephonyManager) Application.Context.GetSystemService(Context.TelephonyService);

                    // GetImei needs READ_PHONE_STATE at runtime, so it is only called once that
                    // permission has been granted.
                    if (Application.Context.CheckSelfPermission(Manifest.Permission.ReadPhoneState) == Permission.Granted)
                    {
                        deviceId = manager.GetImei(0);
                    }
                    else
                    {
                        deviceId = string.Empty;
                    }
                }
                catch (Exception e)
                {
                    Log.Error(LogEnum.P0199, args: e.Message);
                }

                Log.Info(LogEnum.P0200, args: deviceId);
            }

            // Runs last, after the power and identity checks. It can also be called on its own,
            // since it is public.
            CheckAccessibilitySettings();
        }

        public void CheckAccessibilitySettings()
        {
            // Check if accessibility is enabled.
            var manager = (AccessibilityManager)Application.Context.GetSystemService(Context.AccessibilityService);
            var enabled = manager.IsEnabled;
            var guided = manager.IsTouchExplorationEnabled;

            try
            {
                // Each setting is read in its own try block, so a failure in one is logged as an
                // error and the remaining settings are still logged.
                var enabledService = Settings.Secure.GetInt(Application.Context.ContentResolver, "accessibility_display_inversion_enabled", 0);
                Log.Info(LogEnum.A0071, args: enabledService);
            }
            catch (Exception)
            {
                Log.Error(LogEnum.A0072);
            }

            try
            {
                var enabledServices = Settings.Secure.GetString(Application.Context.ContentResolver, Settings.Secure.EnabledAccessibilityServices);
                // The provider returns null when no accessibility service is enabled. That null is
                // logged as an empty string.
                Log.Info(LogEnum.A0073, args: enabledServices ?? "");
            }
            catch (Exception)
            {
                Log.Error(LogEnum.A0074);
            }

            var options = "accessibility_display_magnification_enabled";

            try
            {
                var enabledOptions = Settings.Secure.GetInt(Application.Context.ContentResolver, options, 0);
                Log.Info(LogEnum.A0075, args: enabledOptions);
            }
            catch (Exception)
            {
                Log.Error(LogEnum.A0076);
            }

            // Log the font scale.
            var fscale = Application.Context.Resources.Configuration.FontScale;
            Log.Info(LogEnum.A0077, args: fscale);

            // Check if the display size is different than 1x
            if (Build.VERSION.SdkInt >= BuildVersionCodes.N)
            {
                var display = Application.Context.Resources.DisplayMetrics;

                var densityDpi = (int)display.DensityDpi;
                // This is the current density divided by the device's stable density, not a font
                // size. For example, 480 dpi against a stable 420 gives about 1.14, which means
                // the user has enlarged the display size. A value of 1.0 means the display size is
                // at its default.
                var fontScale = densityDpi / (float)DisplayMetrics.DensityDeviceStable;
                Log.Info(LogEnum.A0078, args: fontScale);
            }
        }

        public override bool IsIgnoringBatteryOptimizations
        {
            get
            {
                var powerManager = (PowerManager)Application.Context.GetSystemService(Context.PowerService);
                // Asks whether this package is exempt from Doze and app-standby restrictions, and
                // logs the answer before returning it.
                var ignore = powerManager.IsIgnoringBatteryOptimizations(Application.Context.ApplicationContext.PackageName);
                Log.Info(LogEnum.P0157, args: ignore);
                return ignore;
            }
        }

        public override bool IsPasscodeEnabled
        {
            get
            {
                var keyguard = (KeyguardManager)Application.Context.GetSystemService(Context.KeyguardService);
                // Logs four keyguard flags for diagnostics, but only IsDeviceSecure (a PIN,
                // pattern or password is set) decides the result.
                Log.Info(LogEnum.P0175, args: new object[] { keyguard.IsDeviceSecure, keyguard.IsDeviceLocked, keyguard.IsKeyguardSecure, keyguard.IsKeyguardLocked });
                return keyguard.IsDeviceSecure;
            }
        }

        public override bool IsScreenOff
        {
            get
            {
                // GetSystemService returns a plain Java object, so JavaCast is needed to reach the
                // IWindowManager interface.
                var wm = Application.Context.GetSystemService(Context.WindowService).JavaCast<IWindowManager>();
                Log.Info(LogEnum.P0176, args: wm.DefaultDisplay.State);
                // Only DisplayState.Off counts as off. Any other display state returns false.
                return wm.DefaultDisplay.State == DisplayState.Off;
            }
        }

        protected override BaseMonitor.StorageInfo GetStorageInformation()
        {
            var result = new BaseMonitor.StorageInfo();

            try
            {
                // All three figures come from the data directory in bytes. UsableSpace is what
                // this app can actually write, which can be less than FreeSpace.
                result.TotalSpace = Android.OS.Environment.DataDirectory.TotalSpace;
                result.FreeSpace = Android.OS.Environment.DataDirectory.FreeSpace;
                result.AvailableSpace = Android.OS.Environment.DataDirectory.UsableSpace;

                // Dividing by 1024 twice logs mebibytes, for example 3,221,225,472 bytes becomes
                // 3072.
                Log.Verify(LogEnum.P0166, args: new object[] { result.TotalSpace / 1024 / 1024, result.FreeSpace / 1024 / 1024, result.AvailableSpace / 1024 / 1024 });
            }
            catch (Exception e)
            {
                // If reading fails, the result is still returned with whatever fields were set
                // before the exception.
                Log.Info(LogEnum.P0167, args: e.Message);
            }

            return result;
        }

        public override double SystemUptime
        {
            get
            {
                // A missing boot time becomes DateTime.MinValue, which is treated as unknown. The
                // elapsed time computed from it is only logged and has no effect on the returned
                // value.
                var bootDateTime = Repository.Get<ISystemDAO>().SystemData.BootDateTime ?? DateTime.MinValue;
                if (bootDateTime != DateTime.MinValue)
                {
                    var value = DateTime.UtcNow.Subtract(bootDateTime).TotalSeconds;
                    Log.Info(LogEnum.P0179, args: value);
                }
                else
                {
                    Log.Info(LogEnum.P0179, args: "unknown");
                }

                // The returned value comes from SystemClock.UptimeMillis, which does not count
                // time spent in deep sleep, scaled by 1000.
                double uptime = SystemClock.UptimeMillis() * (1000);
                Log.Info(LogEnum.P0178, args: uptime);
                return uptime;
            }
        }

        public override double GetWiFiSignalStrength
        {
            get
            {
                // The getter returns -1 when Wi-Fi is not among the active connection profiles or
                // WifiManager has no connection info.
                var rssi = -1;

                var connectivity = (ConnectivityManager) Application.Context.GetSystemService(Context.ConnectivityService);
                var wifiManager = (WifiManager) Application.Context.GetSystemService(Context.WifiService);

                if (Connectivity.ConnectionProfiles.Contains(ConnectionProfile.WiFi))
                {
                    var info = wifiManager.ConnectionInfo;
                    if (info != null)
                    {
                        var rssi1 = info.Rssi;
                        const int bars = 5;
                        // CalculateSignalLevel maps the RSSI to a level from 0 to 4 for five bars,
                        // and adding 1 shifts it to 1–5. For example, a level of 3 is returned as
                        // 4.
                        rssi = WifiManager.CalculateSignalLevel(rssi1, bars) + 1;
                        Log.Info(LogEnum.P0184, args: new object[] { rssi1, bars, rssi });
                    }
                }

                return rssi;
            }
        }

        public override bool AreNotificationsEnabled => true;

        public override NetworkUsage NetworkDataConsumption
        {
            get
            {
                // This lookup supplies the app's UID, which the per-UID stats queries below need.
                var info = Application.Context.PackageManager.GetApplicationInfo(Application.Context.PackageName, PackageInfoFlags.MatchAll);
                var networkStatsManager = Application.Context.GetSystemService("netstats") as NetworkStatsManager;
                const string subscriberId = "";

                var startTime = DateTimeOffset.Now.Subtract(TimeSpan.FromDays(7)).ToUnixTimeMilliseconds();
                var startTime2 = DateTimeOffset.Now.Subtract(TimeSpan.FromDays(1)).ToUnixTimeMilliseconds();
                var endTime2 = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                // Both windows share one end point, now. The first starts 7 days back and the
                // second 1 day back.
                var endTime = endTime2;

                // The arguments are in this order: mobile over 7 days, mobile over 1 day, Wi-Fi
                // over 7 days, Wi-Fi over 1 day.
                return new NetworkUsage(GetNetworkDataConsumption(networkStatsManager, ConnectivityType.Mobile, subscriberId, startTime, endTime, info.Uid),
                    GetNetworkDataConsumption(networkStatsManager, ConnectivityType.Mobile, subscriberId, startTime2, endTime2, info.Uid),
                    GetNetworkDataConsumption(networkStatsManager, ConnectivityType.Wifi, subscriberId, startTime, endTime, info.Uid),
                    GetNetworkDataConsumption(networkStatsManager, ConnectivityType.Wifi, subscriberId, startTime2, endTime2, info.Uid));
            }
        }

        private long GetNetworkDataConsumption (NetworkStatsManager networkStatsManager, ConnectivityType connectivityType, string subscriberId, long startTime, long endTime, int uid)
        {
            long dataConsumption = 0;

            // One Bucket object is reused for every GetNextBucket call and disposed when the loop
            // ends.
            using (var bucket = new NetworkStats.Bucket())
            {
                var networkStats = networkStatsManager.QueryDetailsForUid(connectivityType, subscriberId, startTime, endTime, uid);

                while (networkStats.HasNextBucket)
                {
                    // A bucket is only added when GetNextBucket reports that it filled it.
                    // Received and transmitted bytes are summed together.
                    if (networkStats.GetNextBucket(bucket))
                    {
                        dataConsumption += bucket.RxBytes;
                        dataConsumption += bucket.TxBytes;
                    }
                }
            }

            // Integer division by 1000 returns kilobytes and drops the remainder, so 2,500,999
            // bytes becomes 2500, and anything under 1000 bytes returns 0.
            return dataConsumption / 1000;
        }

        /// <summary>
        /// ExecutionAndPublication lets only one thread run the factory, even when several threads
        /// read SharedInstance for the first time at once.
        /// </summary>
        private static Lazy<ISystemMonitor> instance = new Lazy<ISystemMonitor>(() => new SystemMonitor(), LazyThreadSafetyMode.ExecutionAndPublication);
    }
}

/*
 * Android implementation of the system monitor, which reads device state from Android system
 * services and settings and writes each reading to the log. CheckSystem first runs the base
 * checks, then power, standby, Wi-Fi sleep, optional IMEI and accessibility readings, each logged
 * in turn. The properties query the device again on every access, and most of them log what they
 * found before returning it. Storage, uptime, Wi-Fi level and per-app network traffic are
 * converted to the units the shared monitor contract expects. One instance is shared through a
 * lazily created singleton.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using Cytebex.Platform.Configuration;
using Cytebex.Platform.Data;
using Cytebex.Platform.Logging;
using Cytebex.Platform.Network;
using Cytebex.Platform.Common.ServiceLocator;
using Android.App;
using Android.OS;
using Android.App.Usage;
using Android.Content;
using Android.Content.PM;
using Android.Accounts;
using Android.Net;
using Android.Net.Wifi;
using Android.Provider;
using Android.Runtime;
using Android.Telephony;
using Android.Views;
using Android.Views.Accessibility;
using Microsoft.Maui.Networking;
using Java.Lang;

namespace Cytebex.Platform.SystemMonitor
{
    public class SystemMonitor : BaseMonitor
    {
        public static ISystemMonitor SharedInstance => instance.Value;

        /// <summary>
        /// PublicationOnly lets racing threads each build a SystemMonitor, but only the first one
        /// finished is stored and returned from then on.
        /// </summary>
        private static readonly Lazy<ISystemMonitor> instance =
               new(() => new SystemMonitor(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        public SystemMonitor()
            : base() { }

        /// <summary>
        /// Picks the first drive whose volume label is exactly "/data", the Android app-data
        /// partition.
        /// </summary>
        public override DriveInfo SystemDriveInfo => DriveInfo.GetDrives().FirstOrDefault(i => i.VolumeLabel == "/data")!;

        /// <summary>
        /// Starts with the package name and the base checks, then adds Android-only readings. Later
        /// steps still run if the Wi-Fi and IMEI reads fail, because those failures are caught and
        /// logged.
        /// </summary>
        public override void CheckSystem()
        {
            Log.Info(LogEnum.P0183, Application.Context.PackageName);

            base.CheckSystem();
            PowerManager? powerManager = Application.Context.GetSystemService(Context.PowerService) as PowerManager;
            Log.Info(LogEnum.P0169, powerManager.IsInteractive);
            Log.Info(LogEnum.P0170, powerManager.IsPowerSaveMode);

            UsageStatsManager? usageStatsManager = Application.Context.GetSystemService(Context.UsageStatsService) as UsageStatsManager;
            Log.Info(LogEnum.P0171, usageStatsManager.IsAppInactive(Application.Context.PackageName));

            // AppStandbyBucket exists only from Android 9 (API 28), so older devices skip this
            // reading.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.P)
            {
                Log.Info(LogEnum.P0172, usageStatsManager.AppStandbyBucket);
            }

            // The global setting is read with a default of 0. A read failure is logged with its
            // message and does not stop the check.
            try
            {
                int wifiSleepPolicy = Settings.Global.GetInt(Application.Context.ContentResolver, "wifi_sleep_policy", 0);
                Log.Info(LogEnum.P0173, wifiSleepPolicy);
            }
            catch (System.Exception ex)
            {
                Log.Info(LogEnum.P0174, ex.Message);
            }

            // The IMEI is read only when the configuration marks this device as a Cytebex phone.
            if (ServiceUtil.Get<IConfiguration>().IsCytebexPhone)
            {
                string imeiVal = string.Empty;

                try
                {
                    TelephonyManager? telephonyManager = Application.Context.GetSystemService(Context.TelephonyService) as TelephonyManager;

                    // Without the READ_PHONE_STATE permission the IMEI stays empty, and GetImei is
                    // never called. Slot 0 is the first SIM slot.
                    if (Application.Context.CheckSelfPermission(Android.Manifest.Permission.ReadPhoneState) == Android.Content.PM.Permission.Granted)
                    {
                        imeiVal = telephonyManager.GetImei(0);
                    }
                    else
                    {
                        imeiVal = string.Empty;
                    }
                }
                catch (System.Exception ex)
                {
                    // After a failure imeiVal keeps its empty value, so the log line below still
                    // runs.
                    Log.Error(LogEnum.P0199, ex.Message);
                }

                Log.Info(LogEnum.P0200, imeiVal);
            }

            // Accessibility readings come last, so they run even after the failures handled above.
            CheckAccessibilitySettings();
        }

        /// <summary>
        /// Logs inversion, enabled services, magnification, font scale and display-size ratio. Each
        /// settings read has its own try, so one failing setting does not hide the others.
        /// </summary>
        public void CheckAccessibilitySettings()
        {
            AccessibilityManager? accessibilityManager = Application.Context.GetSystemService(Context.AccessibilityService) as AccessibilityManager;

            bool isAccessibilityEnabled = accessibilityManager.IsEnabled;
            bool isTalkbackEnabled = accessibilityManager.IsTouchExplorationEnabled;

            string accessibilityProperty = "accessibility_display_inversion_enabled";
            try
            {
                int value = Settings.Secure.GetInt(Application.Context.ContentResolver, accessibilityProperty, 0);
                Log.Info(LogEnum.A0071, value);
            }
            catch (System.Exception)
            {
                Log.Error(LogEnum.A0072);
            }

            try
            {
                // The secure setting holds the enabled services as a single string and can be null
                // when none are set, which is why null is logged as an empty string below.
                string enabledAccessibilities = Settings.Secure.GetString(Application.Context.ContentResolver, Settings.Secure.EnabledAccessibilityServices);

                Log.Info(LogEnum.A0073, enabledAccessibilities ?? "");
            }
            catch (System.Exception)
            {
                Log.Error(LogEnum.A0074);
            }

            // Zoom
            accessibilityProperty = "accessibility_display_magnification_enabled";

            try
            {
                int value = Settings.Secure.GetInt(Application.Context.ContentResolver, accessibilityProperty, 0);

                Log.Info(LogEnum.A0075, value);
            }
            catch (System.Exception)
            {
                Log.Error(LogEnum.A0076);
            }

            // Text size
            float font_size = Application.Context.Resources.Configuration.FontScale;

            Log.Info(LogEnum.A0077, font_size);

            // Display size
            if (OperatingSystem.IsAndroidVersionAtLeast(24))
            {
                // The ratio of current to stable density shows the user's display-size choice. For
                // example, 480 dpi over a stable 420 dpi gives about 1.14. DensityDeviceStable was
                // added in API 24, hence the version guard.
                float display_size = (float)Application.Context.Resources.DisplayMetrics.DensityDpi /
                    Android.Util.DisplayMetrics.DensityDeviceStable;

                Log.Info(LogEnum.A0078, display_size);
            }
        }

        /// <summary>
        /// Asks PowerManager about this app's own package on every access, so the value reflects
        /// changes the user made in settings.
        /// </summary>
        public override bool IsIgnoringBatteryOptimizations
        {
            get
            {
                PowerManager? powerManager = Application.Context.GetSystemService(Context.PowerService) as PowerManager;

                bool isIgnoring = powerManager.IsIgnoringBatteryOptimizations(Application.Context.ApplicationContext.PackageName);

                Log.Info(LogEnum.P0157, isIgnoring);

                return isIgnoring;
            }
        }

        /// <summary>
        /// Logs all four keyguard flags for diagnosis.
        /// </summary>
        public override bool IsPasscodeEnabled
        {
            get
            {
                KeyguardManager? keyguardManager = Application.Context.GetSystemService(Context.KeyguardService) as KeyguardManager;
                Log.Info(LogEnum.P0175, keyguardManager.IsDeviceSecure, keyguardManager.IsDeviceLocked, keyguardManager.IsKeyguardSecure, keyguardManager.IsKeyguardLocked);

                // Only IsDeviceSecure decides the result, which tells whether a PIN, pattern or
                // password is set, regardless of the current lock state.
                return keyguardManager.IsDeviceSecure;
            }
        }

        public override bool IsScreenOff
        {
            get
            {
                // GetSystemService returns a Java object, so JavaCast is needed to reach it
                // through the IWindowManager interface.
                IWindowManager window = Application.Context.GetSystemService(Context.WindowService).JavaCast<IWindowManager>();

                Log.Info(LogEnum.P0176, window.DefaultDisplay.State);

                // Only DisplayState.Off counts as off. Dozing or other states return false.
                return window.DefaultDisplay.State == DisplayState.Off;
            }
        }

        /// <summary>
        /// Reads the data directory's total, free and usable space in bytes. If a read throws, the
        /// fields not yet set keep their defaults.
        /// </summary>
        protected override StorageInfo GetStorageInformation()
        {
            StorageInfo storageInfo = new StorageInfo();

            try
            {
                storageInfo.TotalSpace = Android.OS.Environment.DataDirectory.TotalSpace;
                storageInfo.FreeSpace = Android.OS.Environment.DataDirectory.FreeSpace;
                storageInfo.AvailableSpace = Android.OS.Environment.DataDirectory.UsableSpace;

                // The log shows MiB through integer division. For example, 64,000,000,000 bytes /
                // 1024 / 1024 = 61035.
                Log.Verify(LogEnum.P0166, storageInfo.TotalSpace / 1024 / 1024, storageInfo.FreeSpace / 1024 / 1024, storageInfo.AvailableSpace / 1024 / 1024);
            }
            catch (System.Exception ex)
            {
                Log.Info(LogEnum.P0167, ex.Message);
            }

            return storageInfo;
        }

        // Device Uptime (time since last reboot)
        public override double SystemUptime
        {
            get
            {
                // The stored boot time is used only for this log line. A missing value falls back
                // to MinValue and is logged as "unknown".
                DateTime dateTime = Repository.Get<ISystemDAO>().SystemData.BootDateTime ?? DateTime.MinValue;

                if (dateTime != DateTime.MinValue)
                {
                    // Elapsed seconds since the recorded boot, measured against UTC.
                    double uptime = DateTime.UtcNow.Subtract(dateTime).TotalSeconds;
                    Log.Info(LogEnum.P0179, uptime);
                }
                else
                {
                    Log.Info(LogEnum.P0179, "unknown");
                }

                // Turn into microseconds to match other platforms
                var systemMonitorUptime = (double)SystemClock.UptimeMillis() * 1000;

                Log.Info(LogEnum.P0178, systemMonitorUptime);

                return systemMonitorUptime;
            }
        }

        public override double GetWiFiSignalStrength
        {
            get
            {
                // -1 is returned when Wi-Fi is not among the active connection profiles or has no
                // connection info.
                int level = -1;

                ConnectivityManager? cm = Application.Context.GetSystemService(Context.ConnectivityService) as ConnectivityManager;
                WifiManager? wifiManager = Application.Context.GetSystemService(Context.WifiService) as WifiManager;

                if (Connectivity.ConnectionProfiles.Contains(ConnectionProfile.WiFi))
                {
                    WifiInfo? info = wifiManager.ConnectionInfo;
                    if (info != null)
                    {
                        int rssi = info.Rssi;
                        // CalculateSignalLevel maps the RSSI to a bucket from 0 to numLevels - 1.
                        // Adding 1 shifts this to 1–5, keeping -1 apart as "no Wi-Fi".
                        int numLevels = 5;

                        // Calculates the level of the signal.
                        level = Android.Net.Wifi.WifiManager.CalculateSignalLevel(rssi, numLevels) + 1;

                        Log.Info(LogEnum.P0184, rssi, numLevels, level);
                    }
                }

                return level;
            }
        }

        public override bool AreNotificationsEnabled
        {
            get
            {
                // This platform always reports notifications as enabled.
                return true;
            }
        }

        /// <summary>
        /// Returns data consumption in Kb.  Data values are for mobile data and WiFi respectively.
        /// </summary>
        public override NetworkUsage NetworkDataConsumption
        {
            get
            {
                // The app's Uid selects this app's own traffic in the stats queries below.
                ApplicationInfo appInfo = Android.App.Application.Context.PackageManager.GetApplicationInfo(Android.App.Application.Context.PackageName, PackageInfoFlags.MatchAll)!;

                NetworkStatsManager networkStatsManager = Android.App.Application.Context.GetSystemService(Context.NetworkStatsService) as NetworkStatsManager;

                // The same empty subscriber ID is passed to every query, for both mobile and
                // Wi-Fi.
                string subscriberId = "";
                // All windows end at the same "now" and start 7 days or 1 day earlier.
                long sevenDaysMills = System.DateTimeOffset.Now.Subtract(TimeSpan.FromDays(7)).ToUnixTimeMilliseconds();
                long oneDayMills = (long)System.DateTimeOffset.Now.Subtract(TimeSpan.FromDays(1)).ToUnixTimeMilliseconds();
                long currentTimeMills = (long)System.DateTimeOffset.Now.ToUnixTimeMilliseconds();

                // The argument order is mobile 7-day, mobile 1-day, Wi-Fi 7-day, then Wi-Fi 1-day,
                // and NetworkUsage receives the values in that order.
                return new NetworkUsage(GetNetworkDataConsumption(networkStatsManager, ConnectivityType.Mobile, subscriberId, sevenDaysMills, currentTimeMills, appInfo.Uid),
                    GetNetworkDataConsumption(networkStatsManager, ConnectivityType.Mobile, subscriberId, oneDayMills, currentTimeMills, appInfo.Uid),
                    GetNetworkDataConsumption(networkStatsManager, ConnectivityType.Wifi, subscriberId, sevenDaysMills, currentTimeMills, appInfo.Uid),
                    GetNetworkDataConsumption(networkStatsManager, ConnectivityType.Wifi, subscriberId, oneDayMills, currentTimeMills, appInfo.Uid));
            }
        }

        /// <summary>
        /// Walks every stats bucket for the uid in the time window and totals received plus sent
        /// bytes.
        /// </summary>
        private long GetNetworkDataConsumption(NetworkStatsManager networkStatsManager, ConnectivityType connectivityType, string subscriberId, long startTime, long endTime, int uid)
        {
            var networkBytes = 0L;

            // One Bucket object is refilled on every iteration and disposed once the loop ends.
            using (NetworkStats.Bucket bucket = new NetworkStats.Bucket())
            {
                NetworkStats networkStats = networkStatsManager.QueryDetailsForUid(connectivityType, subscriberId, startTime, endTime, uid);
                while (networkStats.HasNextBucket)
                {
                    // Buckets that GetNextBucket reports as not filled are skipped.
                    if (networkStats.GetNextBucket(bucket))
                    {
                        networkBytes += bucket.RxBytes;
                        networkBytes += bucket.TxBytes;
                    }
                }
            }

            // Divides by 1000 with integer truncation. For example, 2,500,999 bytes becomes 2500
            // KB.
            return networkBytes / 1000;
        }
    }
}

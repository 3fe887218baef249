// Stands in for Android: the phone's own side, which no app API reaches. The host program uses this
// class to play the system UI and the radio; the app's code never calls it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;

namespace Android.StandIn
{
    /// <summary>
    /// The phone the app runs on: where its storage lies, who answers the system's dialogs, which
    /// Bluetooth peripherals are in range, and what it shows outside the app.
    /// </summary>
    public static class Phone
    {
        private static string folder;

        /// <summary>
        /// The folder that holds the phone's storage: the app's data under data/data/(package),
        /// the shared storage under storage/emulated/0, the system's settings under data/system.
        /// Set it before the app starts; unset, it is the environment variable ANDROID_DEVICE_DIR,
        /// else android-device under the user's local application data.
        /// </summary>
        public static string Folder
        {
            get
            {
                if (folder == null)
                {
                    var local = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                    folder = System.Environment.GetEnvironmentVariable("ANDROID_DEVICE_DIR")
                        ?? Path.Combine(string.IsNullOrEmpty(local) ? Path.GetTempPath() : local, "android-device");
                }
                return folder;
            }
            set { folder = value; }
        }

        /// <summary>
        /// Answers the system's dialogs, as the user would: each runtime permission that the app
        /// requests (by its name, e.g. android.permission.BLUETOOTH_SCAN) and the prompt that an
        /// app-started system screen shows (by the intent's action). Called off the main thread, so
        /// it may wait for the user. Unset, every dialog is accepted.
        /// </summary>
        public static Func<string, bool> Answer { get; set; }

        /// <summary>The Bluetooth LE peripherals in radio range.</summary>
        public static IList<IBlePeripheral> Peripherals { get; } = new SynchronizedList<IBlePeripheral>();

        /// <summary>Raised when a notification is posted (or updated) in the status bar, with its id.</summary>
        public static event Action<int, Notification> NotificationPosted;

        /// <summary>Raised when a notification is removed from the status bar, with its id.</summary>
        public static event Action<int> NotificationCancelled;

        /// <summary>Raised when the app starts a screen that is not its own (a system settings screen).</summary>
        public static event Action<Intent> SystemScreenStarted;

        internal static bool Ask(string what) => Answer?.Invoke(what) ?? true;

        internal static void OnPosted(int id, Notification n) => NotificationPosted?.Invoke(id, n);

        internal static void OnCancelled(int id) => NotificationCancelled?.Invoke(id);

        internal static void OnSystemScreen(Intent intent) => SystemScreenStarted?.Invoke(intent);

        /// <summary>A list that may be changed from the host's thread while the radio reads it.</summary>
        private sealed class SynchronizedList<T> : System.Collections.ObjectModel.Collection<T>
        {
            protected override void InsertItem(int index, T item) { lock (this) base.InsertItem(index, item); }

            protected override void RemoveItem(int index) { lock (this) base.RemoveItem(index); }

            protected override void SetItem(int index, T item) { lock (this) base.SetItem(index, item); }

            protected override void ClearItems() { lock (this) base.ClearItems(); }
        }

        internal static T[] Snapshot<T>(IList<T> list)
        {
            lock (list) return list.ToArray();
        }

        #region The user's switches

        /// <summary>
        /// Switches Wi-Fi, the phone's one network: its state is broadcast and the network comes or
        /// goes.
        /// </summary>
        public static void SetWifi(bool on)
        {
            SystemStore.Set("global/wifi_on", on ? "1" : "0");
            Broadcast(new Intent(Net.Wifi.WifiManager.WifiStateChangedAction).PutExtra(Net.Wifi.WifiManager.ExtraWifiState, on ? WifiStateEnabled : WifiStateDisabled));
            Xamarin.Essentials.Connectivity.OnChanged();
        }

        /// <summary>Switches location services: the new mode and the GPS provider's state are broadcast.</summary>
        public static void SetLocation(bool on)
        {
            SystemStore.Set("secure/" + Provider.Settings.Secure.LocationMode, ((int)(on ? Provider.LocationMode.HighAccuracy : Provider.LocationMode.Off)).ToString());
            Broadcast(new Intent(Locations.LocationManager.ModeChangedAction).PutExtra("android.location.extra.LOCATION_ENABLED", on));
            Broadcast(new Intent(Locations.LocationManager.ProvidersChangedAction).PutExtra(Locations.LocationManager.ExtraProviderName, "gps").PutExtra("android.location.extra.PROVIDER_ENABLED", on));
        }

        /// <summary>Switches Data Saver, which restricts the app's background data; the change is broadcast.</summary>
        public static void SetDataSaver(bool on)
        {
            SystemStore.Set("global/data_saver", on ? "1" : "0");
            Broadcast(new Intent(Net.ConnectivityManager.ActionRestrictBackgroundChanged));
        }

        /// <summary>Switches battery saver; the change is broadcast.</summary>
        public static void SetPowerSave(bool on)
        {
            SystemStore.Set("global/low_power", on ? "1" : "0");
            Broadcast(new Intent(OS.PowerManager.ActionPowerSaveModeChanged));
        }

        /// <summary>
        /// Sets the phone's time zone (an IANA id such as Europe/Berlin) for this run; the change is
        /// broadcast with the zone.
        /// </summary>
        public static void SetTimeZone(string id)
        {
            TimeZoneInfo.FindSystemTimeZoneById(id);
            System.Environment.SetEnvironmentVariable("TZ", id);
            TimeZoneInfo.ClearCachedData();
            Broadcast(new Intent(ActionTimezoneChanged).PutExtra("time-zone", id));
        }

        /// <summary>
        /// Sets the phone's language and region (a language tag such as fr-FR), which
        /// Java.Util.Locale.Default reads; the change is broadcast.
        /// </summary>
        public static void SetLocale(string tag)
        {
            new System.Globalization.CultureInfo(tag);
            SystemStore.Set(LocaleKey, tag);
            Broadcast(new Intent(ActionLocaleChanged));
        }

        /// <summary>Starts shutting the phone down: the apps are told.</summary>
        public static void ShutDown() => Broadcast(new Intent(Intent.ActionShutdown));

        internal const string LocaleKey = "system/system_locales";
        private const string ActionLocaleChanged = "android.intent.action.LOCALE_CHANGED";
        private const string ActionTimezoneChanged = "android.intent.action.TIMEZONE_CHANGED";
        private const int WifiStateDisabled = 1;
        private const int WifiStateEnabled = 3;

        private static void Broadcast(Intent intent) => ContextImpl.Instance.SendBroadcast(intent);

        #endregion
    }

    /// <summary>
    /// The phone's system store (settings, granted permissions, Bluetooth bonds), kept as name=value
    /// lines under data/system so that they last from one start to the next, as on a phone.
    /// </summary>
    internal static class SystemStore
    {
        private static Dictionary<string, string> values;

        private static string FilePath => Path.Combine(Phone.Folder, "data", "system", "device.txt");

        internal static string Get(string name)
        {
            lock (typeof(SystemStore))
            {
                Load();
                return values.TryGetValue(name, out var v) ? v : null;
            }
        }

        internal static void Set(string name, string value)
        {
            lock (typeof(SystemStore))
            {
                Load();
                if (value == null) values.Remove(name); else values[name] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, values.Select(p => p.Key + "=" + p.Value));
            }
        }

        private static void Load()
        {
            if (values != null) return;
            values = new Dictionary<string, string>();
            if (!File.Exists(FilePath)) return;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var i = line.IndexOf('=');
                if (i > 0) values[line.Substring(0, i)] = line.Substring(i + 1);
            }
        }
    }
}

// Stands in for Android: the smaller platform services the app reads (network, Wi-Fi, location,
// settings, telephony, display, web storage, widgets), answering as a phone on Wi-Fi with its
// screen on would. Settings are kept in the phone's system store, where the user's switches
// (StandIn.Phone) change them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using Android.Content;
using Android.StandIn;

namespace Android.Net
{
    /// <summary>Whether the user limits the app's background data.</summary>
    public enum RestrictBackgroundStatus
    {
        Disabled = 1,
        Whitelisted = 2,
        Enabled = 3,
    }

    /// <summary>Network types.</summary>
    public enum ConnectivityType
    {
        Mobile = 0,
        Wifi = 1,
    }

    /// <summary>A network.</summary>
    public class NetworkInfo : Java.Lang.Object
    {
        internal NetworkInfo(ConnectivityType type) { Type = type; }

        /// <summary>Its type.</summary>
        public ConnectivityType Type { get; }
    }

    /// <summary>
    /// The phone's networks: it can use mobile data and is on Wi-Fi while Wi-Fi is on; background
    /// data is limited while Data Saver is on.
    /// </summary>
    public class ConnectivityManager : Java.Lang.Object
    {
        public const string ActionRestrictBackgroundChanged = "android.net.conn.RESTRICT_BACKGROUND_CHANGED";

        internal ConnectivityManager() { }

        /// <summary>Whether Data Saver limits the app.</summary>
        public RestrictBackgroundStatus RestrictBackgroundStatus =>
            SystemStore.Get("global/data_saver") == "1" ? RestrictBackgroundStatus.Enabled : RestrictBackgroundStatus.Disabled;

        /// <summary>The network of the type, or null when the phone has none.</summary>
        public NetworkInfo GetNetworkInfo(ConnectivityType networkType) => new NetworkInfo(networkType);

        /// <summary>The network in use.</summary>
        public NetworkInfo ActiveNetworkInfo => Wifi.WifiManager.On ? new NetworkInfo(ConnectivityType.Wifi) : null;
    }

    /// <summary>A URI.</summary>
    public class Uri : Java.Lang.Object
    {
        private readonly string text;

        private Uri(string text) { this.text = text; }

        /// <summary>Parses the text.</summary>
        public static Uri Parse(string uriString) => new Uri(uriString);

        /// <summary>What follows the scheme, e.g. the package of package:com.example.</summary>
        public string SchemeSpecificPart => text.Substring(text.IndexOf(':') + 1);

        /// <inheritdoc/>
        public override string ToString() => text;
    }
}

namespace Android.Net.Wifi
{
    /// <summary>Wi-Fi: on and connected unless switched off.</summary>
    public class WifiManager : Java.Lang.Object
    {
        public const string WifiStateChangedAction = "android.net.wifi.WIFI_STATE_CHANGED";
        public const string ExtraWifiState = "wifi_state";

        internal WifiManager() { }

        internal static bool On => SystemStore.Get("global/wifi_on") != "0";

        public bool IsWifiEnabled => On;

        /// <summary>The current connection.</summary>
        public WifiInfo ConnectionInfo => new WifiInfo();

        /// <summary>The signal level from 0 to numLevels - 1, as Android computes it from -100 to -55 dBm.</summary>
        public static int CalculateSignalLevel(int rssi, int numLevels)
        {
            const int min = -100, max = -55;
            if (rssi <= min) return 0;
            if (rssi >= max) return numLevels - 1;
            return (rssi - min) * (numLevels - 1) / (max - min);
        }
    }

    /// <summary>A Wi-Fi connection.</summary>
    public class WifiInfo : Java.Lang.Object
    {
        internal WifiInfo() { }

        /// <summary>Signal strength in dBm.</summary>
        public int Rssi => -50;
    }
}

namespace Android.Net.Wifi.P2p
{
    /// <summary>Wi-Fi Direct; here only so that the namespace a using names exists.</summary>
    public class WifiP2pManager : Java.Lang.Object
    {
        internal WifiP2pManager() { }
    }
}

namespace Android.Locations
{
    /// <summary>Location services: on unless the location_mode setting is off.</summary>
    public class LocationManager : Java.Lang.Object
    {
        public const string ProvidersChangedAction = "android.location.PROVIDERS_CHANGED";
        public const string ModeChangedAction = "android.location.MODE_CHANGED";
        public const string ExtraProviderName = "android.location.extra.PROVIDER_NAME";

        internal LocationManager() { }

        /// <summary>Whether location is on.</summary>
        public bool IsLocationEnabled => Provider.Settings.Secure.GetInt(null, Provider.Settings.Secure.LocationMode, 0) != (int)Provider.LocationMode.Off;
    }
}

namespace Android.Provider
{
    /// <summary>Location modes.</summary>
    public enum LocationMode
    {
        Off = 0,
        SensorsOnly = 1,
        BatterySaving = 2,
        HighAccuracy = 3,
    }

    /// <summary>The phone's settings, as a fresh phone has them until changed (kept in its system store).</summary>
    public sealed class Settings
    {
        public const string ActionRequestIgnoreBatteryOptimizations = "android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS";

        private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>
        {
            ["secure/location_mode"] = "3",
            ["global/auto_time"] = "1",
            ["global/wifi_sleep_policy"] = "2",
        };

        private static string Read(string key)
        {
            var value = SystemStore.Get(key);
            if (value == null && key == "secure/android_id")
            {
                // Made once, at the phone's first start.
                value = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                SystemStore.Set(key, value);
            }
            return value ?? (Defaults.TryGetValue(key, out var d) ? d : null);
        }

        private static int ReadInt(string key, string name) =>
            int.TryParse(Read(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : throw new SettingNotFoundException(name);

        /// <summary>Secure settings.</summary>
        public sealed class Secure
        {
            public const string AndroidId = "android_id";
            public const string EnabledAccessibilityServices = "enabled_accessibility_services";
            public const string LocationMode = "location_mode";

            public static int GetInt(ContentResolver cr, string name) => ReadInt("secure/" + name, name);
            public static int GetInt(ContentResolver cr, string name, int def) => Read("secure/" + name) == null ? def : GetInt(cr, name);
            public static string GetString(ContentResolver cr, string name) => Read("secure/" + name);
        }

        /// <summary>Global settings.</summary>
        public sealed class Global
        {
            public const string AutoTime = "auto_time";
            public const string WifiSleepPolicy = "wifi_sleep_policy";

            public static int GetInt(ContentResolver cr, string name, int def) => Read("global/" + name) == null ? def : ReadInt("global/" + name, name);
        }

        /// <summary>Thrown for a setting that has no value.</summary>
        public class SettingNotFoundException : Exception
        {
            public SettingNotFoundException(string msg) : base(msg) { }
        }
    }
}

namespace Android.Telephony
{
    /// <summary>The phone's radio: one SIM slot with an IMEI made at the phone's first start.</summary>
    public class TelephonyManager : Java.Lang.Object
    {
        private readonly Context context;

        internal TelephonyManager(Context context) { this.context = context; }

        /// <summary>The slot's IMEI; needs READ_PHONE_STATE.</summary>
        public string GetImei(int slotIndex)
        {
            if (context.CheckSelfPermission(Manifest.Permission.ReadPhoneState) != Content.PM.Permission.Granted)
            {
                throw new Java.Lang.SecurityException("getImeiForSlot: The user does not meet the requirements to access device identifiers.");
            }
            var key = "imei/" + slotIndex;
            var imei = SystemStore.Get(key);
            if (imei == null)
            {
                // 14 digits and the Luhn check digit.
                var digits = new int[15];
                for (var i = 0; i < 14; i++) digits[i] = RandomNumberGenerator.GetInt32(10);
                var sum = 0;
                for (var i = 0; i < 14; i++) { var d = i % 2 == 1 ? digits[i] * 2 : digits[i]; sum += d > 9 ? d - 9 : d; }
                digits[14] = (10 - sum % 10) % 10;
                imei = string.Concat(digits);
                SystemStore.Set(key, imei);
            }
            return imei;
        }
    }
}

namespace Java.Lang
{
    /// <summary>java.lang.SecurityException.</summary>
    public class SecurityException : System.Exception
    {
        public SecurityException(string message) : base(message) { }
    }
}

namespace Android.Text.Format
{
    /// <summary>Date formats.</summary>
    public class DateFormat : Java.Lang.Object
    {
        /// <summary>Whether the phone shows 24-hour time: by its language's custom.</summary>
        public static bool Is24HourFormat(Context context) => CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('H');
    }
}

namespace Android.Util
{
    /// <summary>Screen densities in dpi.</summary>
    public enum DisplayMetricsDensity
    {
        Low = 120,
        Medium = 160,
        High = 240,
        Xhigh = 320,
        Xxhigh = 480,
    }

    /// <summary>The display: a 480 dpi screen at its default size.</summary>
    public class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>The display's density now.</summary>
        public DisplayMetricsDensity DensityDpi => DisplayMetricsDensity.Xxhigh;

        /// <summary>The display's own density.</summary>
        public static int DensityDeviceStable => (int)DisplayMetricsDensity.Xxhigh;
    }
}

namespace Android.Views
{
    /// <summary>Display states.</summary>
    public enum DisplayState
    {
        Unknown = 0,
        Off = 1,
        On = 2,
        Doze = 3,
    }

    /// <summary>A display.</summary>
    public class Display : Java.Lang.Object
    {
        internal Display() { }

        /// <summary>On, as the screen is.</summary>
        public DisplayState State => DisplayState.On;
    }

    /// <summary>The window manager.</summary>
    public interface IWindowManager : Runtime.IJavaObject
    {
        /// <summary>The built-in display.</summary>
        Display DefaultDisplay { get; }
    }

    internal sealed class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    /// <summary>An activity's window.</summary>
    public class Window : Java.Lang.Object
    {
        internal Window() { }

        internal Graphics.Drawables.Drawable Background { get; private set; }

        /// <summary>Sets (or with null, removes) the window's background.</summary>
        public void SetBackgroundDrawable(Graphics.Drawables.Drawable drawable) => Background = drawable;
    }

    /// <summary>A view on screen.</summary>
    public class View : Java.Lang.Object
    {
        /// <summary>A view in the context.</summary>
        public View(Context context) { Context = context; }

        /// <summary>Its context.</summary>
        public Context Context { get; }
    }
}

namespace Android.Views.Accessibility
{
    /// <summary>Accessibility services: none is on.</summary>
    public class AccessibilityManager : Java.Lang.Object
    {
        internal AccessibilityManager() { }

        public bool IsEnabled => false;
        public bool IsTouchExplorationEnabled => false;
    }
}

namespace Android.Widget
{
    /// <summary>A view that shows text.</summary>
    public class TextView : Views.View
    {
        public TextView(Context context) : base(context) { }

        /// <summary>The text shown.</summary>
        public string Text { get; set; }
    }

    /// <summary>A text view the user can edit.</summary>
    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }
}

namespace Android.Webkit
{
    /// <summary>Web view cookies. The stand-in has no web view, so none are kept.</summary>
    public class CookieManager : Java.Lang.Object
    {
        private CookieManager() { }

        public static CookieManager Instance { get; } = new CookieManager();

        /// <summary>Removes all cookies.</summary>
        [Obsolete("deprecated")]
        public void RemoveAllCookie()
        {
        }
    }

    /// <summary>Web view storage. The stand-in has no web view, so none is kept.</summary>
    public class WebStorage : Java.Lang.Object
    {
        private WebStorage() { }

        public static WebStorage Instance { get; } = new WebStorage();

        /// <summary>Clears all web storage.</summary>
        public void DeleteAllData()
        {
        }
    }
}

namespace Android.Graphics
{
    /// <summary>android.graphics.Paint; here only so that the namespace a using names exists.</summary>
    public class Paint : Java.Lang.Object
    {
    }
}

namespace Android.Graphics.Drawables
{
    /// <summary>Something that can be drawn.</summary>
    public abstract class Drawable : Java.Lang.Object
    {
    }
}

namespace Android.Media
{
    /// <summary>android.media.RingtoneManager; here only so that the namespace a using names exists.</summary>
    public class RingtoneManager : Java.Lang.Object
    {
    }
}

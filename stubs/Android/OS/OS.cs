// Stands in for Android: Android.OS (Build, Bundle, PowerManager, SystemClock, Environment, ...).
using System;
using System.Collections.Generic;
using System.IO;

namespace Android.OS
{
    /// <summary>The platform versions by API level.</summary>
    public enum BuildVersionCodes
    {
        M = 23,
        N = 24,
        NMr1 = 25,
        O = 26,
        OMr1 = 27,
        P = 28,
        Q = 29,
        R = 30,
        S = 31,
        SV2 = 32,
        Tiramisu = 33,
        UpsideDownCake = 34,
    }

    /// <summary>What the phone is: a recent Android (14, API 34) on a generic handset.</summary>
    public static class Build
    {
        /// <summary>The maker.</summary>
        public static string Manufacturer => "Generic";

        /// <summary>The product name.</summary>
        public static string Product => "standin_phone";

        /// <summary>The model.</summary>
        public static string Model => "Stand-in Phone";

        /// <summary>The build fingerprint.</summary>
        public static string Fingerprint => "Generic/standin_phone/standin:14/UP1A.231005.007/1:user/release-keys";

        /// <summary>The platform version.</summary>
        public static class VERSION
        {
            /// <summary>The API level.</summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;

            /// <summary>The user-visible version.</summary>
            public static string Release => "14";

            /// <summary>The build's incremental number.</summary>
            public static string Incremental => "1";

            /// <summary>The security patch level.</summary>
            public static string SecurityPatch => "2024-01-05";
        }
    }

    /// <summary>Something that can be put in an Intent or a Bundle.</summary>
    public interface IParcelable : Android.Runtime.IJavaObject
    {
    }

    /// <summary>A binder interface; the app binds no service.</summary>
    public interface IBinder : Android.Runtime.IJavaObject
    {
    }

    /// <summary>A UUID that can be parcelled.</summary>
    public sealed class ParcelUuid : Java.Lang.Object, IParcelable
    {
        /// <summary>Wraps the UUID.</summary>
        public ParcelUuid(Java.Util.UUID uuid) { Uuid = uuid; }

        /// <summary>The UUID.</summary>
        public Java.Util.UUID Uuid { get; }
    }

    /// <summary>Named values, as intents carry them.</summary>
    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        /// <summary>True if the key is present, even with a null value.</summary>
        public bool ContainsKey(string key) => Values.ContainsKey(key);

        /// <summary>The int under the key, or 0.</summary>
        public int GetInt(string key) => GetInt(key, 0);

        /// <summary>The int under the key, or the default when absent or not an int.</summary>
        public int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;

        /// <summary>The string under the key, or null.</summary>
        public string GetString(string key) => Values.TryGetValue(key, out var v) ? v as string : null;

        /// <summary>The value under the key as a Java object, or null.</summary>
        public Java.Lang.Object Get(string key)
        {
            if (!Values.TryGetValue(key, out var v) || v == null) return null;
            return v switch
            {
                Java.Lang.Object o => o,
                int i => new Java.Lang.Integer(i),
                string s => new Java.Lang.String(s),
                _ => new Java.Lang.Boxed(v),
            };
        }
    }

    /// <summary>The power state. The stand-in phone's screen is on and power saving off.</summary>
    public sealed class PowerManager : Java.Lang.Object
    {
        /// <summary>Broadcast when power saving is switched.</summary>
        public const string ActionPowerSaveModeChanged = "android.os.action.POWER_SAVE_MODE_CHANGED";

        internal PowerManager() { }

        /// <summary>True while the screen is on.</summary>
        public bool IsInteractive => true;

        /// <summary>True while power saving is on.</summary>
        public bool IsPowerSaveMode => StandIn.SystemStore.Get("global/low_power") == "1";

        /// <summary>True once the user has let the package run unrestricted (the battery-optimization prompt).</summary>
        public bool IsIgnoringBatteryOptimizations(string packageName) =>
            StandIn.SystemStore.Get("battery_optimization_ignored/" + packageName) == "1";
    }

    /// <summary>Clocks.</summary>
    public static class SystemClock
    {
        /// <summary>Milliseconds since the phone started.</summary>
        public static long UptimeMillis() => System.Environment.TickCount64;
    }

    /// <summary>The phone's storage folders, all under StandIn.Phone.Folder.</summary>
    public static class Environment
    {
        /// <summary>The name of the shared downloads folder.</summary>
        public static string DirectoryDownloads => "Download";

        /// <summary>The user data folder.</summary>
        public static Java.IO.File DataDirectory => new Java.IO.File(Path.Combine(StandIn.Phone.Folder, "data"));

        /// <summary>A shared public folder, e.g. Download.</summary>
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) =>
            new Java.IO.File(Path.Combine(StandIn.Phone.Folder, "storage", "emulated", "0", type));
    }
}

// Stands in for Android: Android.Content (Context, Intent, IntentFilter, BroadcastReceiver) and
// Android.Content.PM / Android.Content.Res as the app calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;

namespace Android.Content
{
    /// <summary>
    /// The app's view of the phone. Every context of the app (the Application, its activities and
    /// services) wraps the one context of the app's process, which keeps the receivers, services,
    /// permissions and system services.
    /// </summary>
    public abstract class Context : Java.Lang.Object
    {
        /// <summary>Names of the system services.</summary>
        public const string AccessibilityService = "accessibility";
        public const string AppOpsService = "appops";
        public const string BluetoothService = "bluetooth";
        public const string ConnectivityService = "connectivity";
        public const string KeyguardService = "keyguard";
        public const string LocationService = "location";
        public const string NetworkStatsService = "netstats";
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string TelephonyService = "phone";
        public const string UsageStatsService = "usagestats";
        public const string WifiService = "wifi";
        public const string WindowService = "window";

        /// <summary>The system service of that name, or null.</summary>
        public abstract Java.Lang.Object GetSystemService(string name);

        /// <summary>Access to the phone's settings.</summary>
        public abstract ContentResolver ContentResolver { get; }

        /// <summary>Whether the app holds the permission.</summary>
        public abstract PM.Permission CheckSelfPermission(string permission);

        /// <summary>Delivers broadcasts matching the filter to the receiver, with this context, until unregistered.</summary>
        public abstract Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter);

        /// <summary>Stops all deliveries to the receiver; throws if it was not registered.</summary>
        public abstract void UnregisterReceiver(BroadcastReceiver receiver);

        /// <summary>Sends the broadcast to every receiver whose filter has its action.</summary>
        public abstract void SendBroadcast(Intent intent);

        /// <summary>The app's package description.</summary>
        public abstract PM.ApplicationInfo ApplicationInfo { get; }

        /// <summary>The Application.</summary>
        public abstract Context ApplicationContext { get; }

        /// <summary>The app's package name.</summary>
        public abstract string PackageName { get; }

        /// <summary>The package manager.</summary>
        public abstract PM.PackageManager PackageManager { get; }

        /// <summary>The app's resources.</summary>
        public abstract Res.Resources Resources { get; }

        /// <summary>The app's private files folder.</summary>
        public abstract Java.IO.File FilesDir { get; }

        /// <summary>The app's private cache folder.</summary>
        public abstract Java.IO.File CacheDir { get; }

        /// <summary>Starts (or passes the intent to) the service the intent names.</summary>
        public abstract void StartService(Intent service);

        /// <summary>As StartService, for a service that will call StartForeground.</summary>
        public abstract void StartForegroundService(Intent service);

        /// <summary>Starts the screen the intent names; the app starts only system screens.</summary>
        public abstract void StartActivity(Intent intent);
    }

    /// <summary>A context that passes every call to its base context.</summary>
    public class ContextWrapper : Context
    {
        /// <summary>Wraps the given context.</summary>
        public ContextWrapper(Context @base) { BaseContext = @base; }

        /// <summary>Wraps the app's process context.</summary>
        protected ContextWrapper() : this(ContextImpl.Instance) { }

        /// <summary>The wrapped context.</summary>
        public Context BaseContext { get; }

        private ContextImpl Impl => (ContextImpl)BaseContext;

        /// <inheritdoc/>
        public override Java.Lang.Object GetSystemService(string name) => BaseContext.GetSystemService(name);
        /// <inheritdoc/>
        public override ContentResolver ContentResolver => BaseContext.ContentResolver;
        /// <inheritdoc/>
        public override PM.Permission CheckSelfPermission(string permission) => BaseContext.CheckSelfPermission(permission);
        /// <inheritdoc/>
        public override Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => Impl.Register(receiver, filter, this);
        /// <inheritdoc/>
        public override void UnregisterReceiver(BroadcastReceiver receiver) => BaseContext.UnregisterReceiver(receiver);
        /// <inheritdoc/>
        public override void SendBroadcast(Intent intent) => BaseContext.SendBroadcast(intent);
        /// <inheritdoc/>
        public override PM.ApplicationInfo ApplicationInfo => BaseContext.ApplicationInfo;
        /// <inheritdoc/>
        public override Context ApplicationContext => BaseContext.ApplicationContext;
        /// <inheritdoc/>
        public override string PackageName => BaseContext.PackageName;
        /// <inheritdoc/>
        public override PM.PackageManager PackageManager => BaseContext.PackageManager;
        /// <inheritdoc/>
        public override Res.Resources Resources => BaseContext.Resources;
        /// <inheritdoc/>
        public override Java.IO.File FilesDir => BaseContext.FilesDir;
        /// <inheritdoc/>
        public override Java.IO.File CacheDir => BaseContext.CacheDir;
        /// <inheritdoc/>
        public override void StartService(Intent service) => BaseContext.StartService(service);
        /// <inheritdoc/>
        public override void StartForegroundService(Intent service) => BaseContext.StartForegroundService(service);
        /// <inheritdoc/>
        public override void StartActivity(Intent intent) => BaseContext.StartActivity(intent);
    }

    /// <summary>Flags of an activity start.</summary>
    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 0x04000000,
        NewTask = 0x10000000,
        SingleTop = 0x20000000,
    }

    /// <summary>A message: an action, a target component, data and extras.</summary>
    public class Intent : Java.Lang.Object
    {
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionMyPackageReplaced = "android.intent.action.MY_PACKAGE_REPLACED";
        public const string ActionShutdown = "android.intent.action.ACTION_SHUTDOWN";

        /// <summary>An empty intent.</summary>
        public Intent() { }

        /// <summary>An intent with the action.</summary>
        public Intent(string action) { Action = action; }

        /// <summary>An intent for one of the app's components.</summary>
        public Intent(Context packageContext, Type type) { ComponentType = type; }

        /// <summary>The app's component that the intent names, if any.</summary>
        internal Type ComponentType { get; set; }

        /// <summary>The action.</summary>
        public string Action { get; set; }

        /// <summary>The data URI.</summary>
        public Net.Uri Data { get; private set; }

        internal ActivityFlags Flags { get; private set; }

        /// <summary>The extras, or null when there are none.</summary>
        public Bundle Extras { get; private set; }

        /// <summary>Sets the action.</summary>
        public Intent SetAction(string action) { Action = action; return this; }

        /// <summary>Sets the data URI.</summary>
        public Intent SetData(Net.Uri data) { Data = data; return this; }

        /// <summary>Adds start flags.</summary>
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }

        /// <summary>Adds a string extra.</summary>
        public Intent PutExtra(string name, string value) => Put(name, value);

        /// <summary>Adds an int extra.</summary>
        public Intent PutExtra(string name, int value) => Put(name, value);

        /// <summary>Adds a boolean extra.</summary>
        public Intent PutExtra(string name, bool value) => Put(name, value);

        /// <summary>Adds an object extra, e.g. a BluetoothDevice.</summary>
        public Intent PutExtra(string name, IParcelable value) => Put(name, value);

        private Intent Put(string name, object value)
        {
            (Extras ??= new Bundle()).Values[name] = value;
            return this;
        }

        /// <summary>The int extra, or the default when absent.</summary>
        public int GetIntExtra(string name, int defaultValue) => Extras?.GetInt(name, defaultValue) ?? defaultValue;

        /// <summary>The object extra, or null.</summary>
        public Java.Lang.Object GetParcelableExtra(string name) => Extras != null && Extras.Values.TryGetValue(name, out var v) ? v as Java.Lang.Object : null;

        /// <inheritdoc/>
        public override string ToString() =>
            "Intent { " + (Action != null ? "act=" + Action + " " : "") + (Data != null ? "dat=" + Data + " " : "")
            + (ComponentType != null ? "cmp=" + ComponentType.FullName + " " : "") + (Extras != null ? "(has extras) " : "") + "}";
    }

    /// <summary>The actions a receiver wants.</summary>
    public class IntentFilter : Java.Lang.Object
    {
        private readonly List<string> actions = new List<string>();

        /// <summary>A filter with no action yet.</summary>
        public IntentFilter() { }

        /// <summary>A filter with one action.</summary>
        public IntentFilter(string action) { actions.Add(action); }

        /// <summary>Adds an action.</summary>
        public void AddAction(string action) => actions.Add(action);

        internal bool HasAction(string action) => actions.Contains(action);
    }

    /// <summary>Receives broadcasts, on the main thread.</summary>
    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        /// <summary>Handles one broadcast.</summary>
        public abstract void OnReceive(Context context, Intent intent);
    }

    /// <summary>Declares a receiver in the manifest; with IntentFilter attributes it gets their broadcasts without registering.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        /// <summary>The Java name.</summary>
        public string Name { get; set; }

        /// <summary>False keeps it from receiving anything.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Whether other apps may send to it.</summary>
        public bool Exported { get; set; }
    }

    /// <summary>Access to the phone's settings (see Android.Provider.Settings).</summary>
    public sealed class ContentResolver : Java.Lang.Object
    {
        internal ContentResolver() { }
    }
}

namespace Android.Content.PM
{
    /// <summary>Whether a permission is held.</summary>
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    /// <summary>Flags of package queries.</summary>
    [Flags]
    public enum PackageInfoFlags
    {
        MatchAll = 0x00020000,
    }

    /// <summary>How an activity is launched when one already runs.</summary>
    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3,
    }

    /// <summary>Screen orientations.</summary>
    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
    }

    /// <summary>Configuration changes an activity handles itself.</summary>
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x0080,
        ScreenSize = 0x0400,
    }

    /// <summary>The app's package description.</summary>
    public class ApplicationInfo : Java.Lang.Object
    {
        /// <summary>The app's Linux user id.</summary>
        public int Uid { get; internal set; }

        /// <summary>The app's private data folder.</summary>
        public string DataDir { get; internal set; }

        /// <summary>The app's icon, a drawable id.</summary>
        public int Icon { get; internal set; }
    }

    /// <summary>What the phone has and what is installed on it.</summary>
    public class PackageManager : Java.Lang.Object
    {
        public const string FeatureTelephony = "android.hardware.telephony";
        public const string FeatureWifi = "android.hardware.wifi";

        private readonly ContextImpl context;

        internal PackageManager(ContextImpl context) { this.context = context; }

        /// <summary>The stand-in phone has telephony, Wi-Fi and Bluetooth LE.</summary>
        public bool HasSystemFeature(string name) =>
            name == FeatureTelephony || name == FeatureWifi || name == "android.hardware.bluetooth_le" || name == "android.hardware.bluetooth";

        /// <summary>The package's description; only the app itself is installed.</summary>
        public ApplicationInfo GetApplicationInfo(string packageName, PackageInfoFlags flags) =>
            packageName == context.PackageName ? context.ApplicationInfo : throw new NameNotFoundException(packageName);

        /// <summary>An intent that starts the package's launcher activity, or null.</summary>
        public Intent GetLaunchIntentForPackage(string packageName)
        {
            var launcher = context.Manifest.Launcher;
            if (packageName != context.PackageName || launcher == null) return null;
            return new Intent(Intent.ActionMain) { ComponentType = launcher };
        }

        /// <summary>The label of the "all the time" location choice.</summary>
        public string BackgroundPermissionOptionLabel => "Allow all the time";

        /// <summary>Thrown for a package that is not installed.</summary>
        public class NameNotFoundException : Exception
        {
            /// <summary>Names the package.</summary>
            public NameNotFoundException(string name) : base(name) { }
        }
    }
}

namespace Android.Content.Res
{
    /// <summary>The app's resources and the display's settings.</summary>
    public class Resources : Java.Lang.Object
    {
        private readonly ContextImpl context;

        internal Resources(ContextImpl context) { this.context = context; }

        /// <summary>The current configuration.</summary>
        public Configuration Configuration { get; } = new Configuration();

        /// <summary>The display's metrics.</summary>
        public Util.DisplayMetrics DisplayMetrics { get; } = new Util.DisplayMetrics();

        /// <summary>The color resource's value as ARGB.</summary>
        public int GetColor(int id, Theme theme) => context.Manifest.Color(id);

        /// <summary>A theme.</summary>
        public sealed class Theme : Java.Lang.Object
        {
        }

        /// <summary>Thrown for an id the app does not have.</summary>
        public class NotFoundException : Exception
        {
            /// <summary>Says which id.</summary>
            public NotFoundException(string message) : base(message) { }
        }
    }

    /// <summary>The user's display settings.</summary>
    public class Configuration : Java.Lang.Object
    {
        /// <summary>The user's text size, 1 for normal.</summary>
        public float FontScale { get; } = 1f;
    }
}

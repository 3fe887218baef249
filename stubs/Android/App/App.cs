// Stands in for Android: Android.App (Application, Activity, Service, Instrumentation, the manifest
// attributes) and the Manifest's permission names.
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android
{
    /// <summary>The manifest's names.</summary>
    public static class Manifest
    {
        /// <summary>Permission names.</summary>
        public static class Permission
        {
            public const string AccessBackgroundLocation = "android.permission.ACCESS_BACKGROUND_LOCATION";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
            public const string ReadPhoneState = "android.permission.READ_PHONE_STATE";
            public const string RequestIgnoreBatteryOptimizations = "android.permission.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS";
        }
    }
}

namespace Android.App
{
    /// <summary>
    /// The app's process-wide object. The system (the host) creates the app's subclass once,
    /// before anything else of the app, and calls OnCreate through Instrumentation.
    /// </summary>
    public class Application : ContextWrapper
    {
        /// <summary>Creates the app's Application.</summary>
        public Application()
        {
            ContextImpl.Instance.App ??= this;
        }

        /// <summary>The constructor the runtime uses.</summary>
        public Application(IntPtr javaReference, Runtime.JniHandleOwnership transfer) : this()
        {
        }

        /// <summary>The app's context: its Application, or the process's context before one exists.</summary>
        public static Context Context => ContextImpl.Instance.ApplicationContext;

        /// <summary>Called once when the app starts.</summary>
        public virtual void OnCreate()
        {
        }
    }

    /// <summary>A result of a started activity.</summary>
    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1,
    }

    /// <summary>
    /// A screen. The system calls its lifecycle through Instrumentation, on the main thread.
    /// </summary>
    public class Activity : ContextWrapper
    {
        /// <summary>A new activity of the app.</summary>
        public Activity() { }

        /// <summary>The intent that started it.</summary>
        public Intent Intent { get; set; }

        /// <summary>Its window.</summary>
        public Views.Window Window { get; } = new Views.Window();

        internal bool IsStarted { get; set; }

        internal bool IsResumed { get; set; }

        /// <summary>Shows the system's permission dialog; the results come to OnRequestPermissionsResult.</summary>
        public void RequestPermissions(string[] permissions, int requestCode) =>
            ContextImpl.Instance.RequestPermissions(this, permissions, requestCode);

        /// <summary>The results of RequestPermissions.</summary>
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Runtime.GeneratedEnum] Permission[] grantResults)
        {
        }

        /// <summary>Creation.</summary>
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        /// <summary>A new intent for a running single-top activity.</summary>
        protected virtual void OnNewIntent(Intent intent)
        {
        }

        /// <summary>Becoming visible.</summary>
        protected virtual void OnStart()
        {
        }

        /// <summary>Coming to the front.</summary>
        protected virtual void OnResume()
        {
        }

        /// <summary>Leaving the front.</summary>
        protected virtual void OnPause()
        {
        }

        /// <summary>No longer visible.</summary>
        protected virtual void OnStop()
        {
        }

        /// <summary>Ending.</summary>
        protected virtual void OnDestroy()
        {
        }

        /// <summary>The result of an activity this one started.</summary>
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        internal void PerformCreate(Bundle b) { ContextImpl.Instance.Created(this); OnCreate(b); }
        internal void PerformStart() { OnStart(); IsStarted = true; }
        internal void PerformResume() { if (IsStarted && !IsResumed) { OnResume(); IsResumed = true; } }
        internal void PerformPause() { if (IsResumed) { OnPause(); IsResumed = false; } }
        internal void PerformStop() { OnStop(); IsStarted = false; }
        internal void PerformDestroy() { OnDestroy(); ContextImpl.Instance.Destroyed(this); }
    }

    /// <summary>
    /// How the system drives the app: the host calls these (on the main thread) where Android
    /// would create the app, show or hide its screen.
    /// </summary>
    public class Instrumentation : Java.Lang.Object
    {
        /// <summary>Starts the app; the push service then gives it its token or its pushes.</summary>
        public void CallApplicationOnCreate(Application app)
        {
            app.OnCreate();
            Firebase.Messaging.PushService.AppStarted();
        }

        /// <summary>Creates the activity.</summary>
        public void CallActivityOnCreate(Activity activity, Bundle icicle) => activity.PerformCreate(icicle);

        /// <summary>Makes the activity visible.</summary>
        public void CallActivityOnStart(Activity activity) => activity.PerformStart();

        /// <summary>Brings the activity to the front.</summary>
        public void CallActivityOnResume(Activity activity) => activity.PerformResume();

        /// <summary>Takes the activity from the front.</summary>
        public void CallActivityOnPause(Activity activity) => activity.PerformPause();

        /// <summary>Hides the activity.</summary>
        public void CallActivityOnStop(Activity activity) => activity.PerformStop();

        /// <summary>Ends the activity.</summary>
        public void CallActivityOnDestroy(Activity activity) => activity.PerformDestroy();
    }

    /// <summary>How the system should treat a service after OnStartCommand.</summary>
    public enum StartCommandResult
    {
        StickyCompatibility = 0,
        Sticky = 1,
        NotSticky = 2,
        RedeliverIntent = 3,
    }

    /// <summary>Flags of a service start.</summary>
    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2,
    }

    /// <summary>
    /// A component without a screen. Context.StartService creates it (OnCreate) on the main thread
    /// the first time and hands every start to OnStartCommand; StopSelf ends it (OnDestroy).
    /// </summary>
    public abstract class Service : ContextWrapper
    {
        private int foregroundId;

        /// <summary>A new service of the app.</summary>
        protected Service() { }

        internal bool IsForeground => foregroundId != 0;

        /// <summary>Creation.</summary>
        public virtual void OnCreate()
        {
        }

        /// <summary>One start request.</summary>
        public virtual StartCommandResult OnStartCommand(Intent intent, [Runtime.GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        /// <summary>Binding; null when the service cannot be bound.</summary>
        public abstract IBinder OnBind(Intent intent);

        /// <summary>Ending.</summary>
        public virtual void OnDestroy()
        {
        }

        /// <summary>Runs in the foreground, with the notification shown under the id.</summary>
        public void StartForeground(int id, Notification notification)
        {
            foregroundId = id;
            ((NotificationManager)GetSystemService(NotificationService)).Notify(id, notification);
        }

        /// <summary>Leaves the foreground; true also removes the notification.</summary>
        public void StopForeground(bool removeNotification)
        {
            if (removeNotification && foregroundId != 0)
            {
                ((NotificationManager)GetSystemService(NotificationService)).Cancel(foregroundId);
            }
            foregroundId = 0;
        }

        /// <summary>Ends the service.</summary>
        public void StopSelf() => ContextImpl.Instance.StopService(this);
    }

    /// <summary>Declares the app's Application class.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        /// <summary>The Java name.</summary>
        public string Name { get; set; }

        /// <summary>The app's label.</summary>
        public string Label { get; set; }

        /// <summary>The app's icon, e.g. @drawable/icon.</summary>
        public string Icon { get; set; }
    }

    /// <summary>Declares an activity in the manifest.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Exported { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        /// <summary>True for the activity the launcher starts.</summary>
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; } = ScreenOrientation.Unspecified;
        public ConfigChanges ConfigurationChanges { get; set; }
        public bool ResizeableActivity { get; set; } = true;
    }

    /// <summary>Declares a service in the manifest.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Exported { get; set; }
    }

    /// <summary>The broadcast actions a manifest component receives.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        /// <summary>The actions.</summary>
        public IntentFilterAttribute(string[] actions) { Actions = actions; }

        /// <summary>The actions.</summary>
        public string[] Actions { get; }
    }
}

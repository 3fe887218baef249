// Stands in for Android: notifications (kept in the status bar that StandIn.Phone reports to the
// host), pending intents, and the app-process services of Android.App and Android.App.Usage.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.StandIn;

namespace Android.App
{
    /// <summary>Notification importance.</summary>
    public enum NotificationImportance
    {
        None = 0,
        Min = 1,
        Low = 2,
        Default = 3,
        High = 4,
    }

    /// <summary>What a locked screen shows of a notification.</summary>
    public enum NotificationVisibility
    {
        Secret = -1,
        Private = 0,
        Public = 1,
    }

    /// <summary>Notification flags.</summary>
    [Flags]
    public enum NotificationFlags
    {
        OngoingEvent = 0x02,
        AutoCancel = 0x10,
    }

    /// <summary>A notification, as NotificationCompat.Builder makes it.</summary>
    public class Notification : Java.Lang.Object
    {
        public const string ExtraTitle = "android.title";
        public const string ExtraText = "android.text";

        /// <summary>Title and text under ExtraTitle and ExtraText.</summary>
        public Bundle Extras { get; } = new Bundle();

        /// <summary>The channel it is posted in.</summary>
        public string ChannelId { get; internal set; }

        /// <summary>The small icon's drawable id.</summary>
        public int Icon { get; internal set; }

        /// <summary>The accent color, ARGB.</summary>
        public int Color { get; internal set; }

        /// <summary>Started when the user taps it.</summary>
        public PendingIntent ContentIntent { get; internal set; }

        /// <summary>Its flags.</summary>
        public NotificationFlags Flags { get; internal set; }
    }

    /// <summary>A channel notifications are posted in.</summary>
    public class NotificationChannel : Java.Lang.Object
    {
        /// <summary>A channel.</summary>
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public NotificationVisibility LockscreenVisibility { get; set; }
        internal bool Vibrates { get; private set; }

        /// <summary>Whether its notifications vibrate.</summary>
        public void EnableVibration(bool vibration) => Vibrates = vibration;
    }

    /// <summary>The status bar: the app's channels and the notifications it shows.</summary>
    public class NotificationManager : Java.Lang.Object
    {
        private readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();
        private readonly SortedDictionary<int, global::Android.Service.Notification.StatusBarNotification> shown = new SortedDictionary<int, global::Android.Service.Notification.StatusBarNotification>();

        internal NotificationManager() { }

        /// <summary>Creates the channel, or keeps the one of that id.</summary>
        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (channels) if (!channels.ContainsKey(channel.Id)) channels[channel.Id] = channel;
        }

        /// <summary>Shows the notification under the id, replacing one shown under it.</summary>
        public void Notify(int id, Notification notification)
        {
            lock (shown) shown[id] = new global::Android.Service.Notification.StatusBarNotification(id, notification);
            Phone.OnPosted(id, notification);
        }

        /// <summary>Removes the notification shown under the id.</summary>
        public void Cancel(int id)
        {
            bool removed;
            lock (shown) removed = shown.Remove(id);
            if (removed) Phone.OnCancelled(id);
        }

        /// <summary>The notifications shown now.</summary>
        public global::Android.Service.Notification.StatusBarNotification[] GetActiveNotifications()
        {
            lock (shown) return shown.Values.ToArray();
        }
    }

    /// <summary>PendingIntent flags.</summary>
    [Flags]
    public enum PendingIntentFlags
    {
        Immutable = 0x04000000,
        UpdateCurrent = 0x08000000,
    }

    /// <summary>An intent that the system starts later for the app, e.g. when a notification is tapped.</summary>
    public sealed class PendingIntent : Java.Lang.Object
    {
        private PendingIntent(Intent intent) { Intent = intent; }

        /// <summary>The intent it starts.</summary>
        public Intent Intent { get; }

        /// <summary>A pending start of the activity the intent names.</summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent(intent);
    }

    /// <summary>How important a process is to the user.</summary>
    public enum Importance
    {
        Foreground = 100,
        ForegroundService = 125,
        Visible = 200,
        Perceptible = 230,
        Service = 300,
        Cached = 400,
        Gone = 1000,
    }

    /// <summary>The system's view of the running apps.</summary>
    public class ActivityManager : Java.Lang.Object
    {
        /// <summary>Fills in the app process's state: foreground while an activity is visible.</summary>
        public static void GetMyMemoryState(RunningAppProcessInfo outState) => outState.Importance = ContextImpl.Instance.Importance;

        /// <summary>A process's state.</summary>
        public class RunningAppProcessInfo : Java.Lang.Object
        {
            /// <summary>How important the process is.</summary>
            public Importance Importance { get; set; }
        }
    }

    /// <summary>App operations; the app reaches it only through reflection, which the stand-in lacks.</summary>
    public class AppOpsManager : Java.Lang.Object
    {
        internal AppOpsManager() { }
    }

    /// <summary>The lock screen. The stand-in phone has a screen lock and is unlocked.</summary>
    public class KeyguardManager : Java.Lang.Object
    {
        internal KeyguardManager() { }

        public bool IsDeviceSecure => true;
        public bool IsDeviceLocked => false;
        public bool IsKeyguardSecure => true;
        public bool IsKeyguardLocked => false;
    }
}

namespace Android.App.Usage
{
    /// <summary>App standby buckets; lower is more active.</summary>
    public enum StandbyBucket
    {
        Active = 10,
        WorkingSet = 20,
        Frequent = 30,
        Rare = 40,
        Restricted = 45,
    }

    /// <summary>App usage. The app is in use, so it is active.</summary>
    public class UsageStatsManager : Java.Lang.Object
    {
        internal UsageStatsManager() { }

        /// <summary>The app's standby bucket.</summary>
        public StandbyBucket AppStandbyBucket => StandbyBucket.Active;

        /// <summary>Whether the package has gone unused.</summary>
        public bool IsAppInactive(string packageName) => false;
    }

    /// <summary>Data use per app. The stand-in phone counts no traffic, so every query is empty.</summary>
    public class NetworkStatsManager : Java.Lang.Object
    {
        internal NetworkStatsManager() { }

        /// <summary>The app's data use in the period.</summary>
        public NetworkStats QueryDetailsForUid(Net.ConnectivityType networkType, string subscriberId, long startTime, long endTime, int uid) => new NetworkStats();
    }

    /// <summary>Buckets of data use.</summary>
    public class NetworkStats : Java.Lang.Object
    {
        internal NetworkStats() { }

        /// <summary>Whether another bucket follows.</summary>
        public bool HasNextBucket => false;

        /// <summary>Reads the next bucket into the one given.</summary>
        public bool GetNextBucket(Bucket bucketOut) => false;

        /// <summary>Data use in one period.</summary>
        public class Bucket : Java.Lang.Object
        {
            public long RxBytes { get; internal set; }
            public long TxBytes { get; internal set; }
        }
    }
}

namespace Android.App.AppSearch
{
    /// <summary>android.app.appsearch's manager; here only so that the namespace a using names exists.</summary>
    public class AppSearchManager : Java.Lang.Object
    {
        internal AppSearchManager() { }
    }
}

namespace Android.Service.Notification
{
    /// <summary>A notification shown in the status bar.</summary>
    public class StatusBarNotification : Java.Lang.Object
    {
        internal StatusBarNotification(int id, App.Notification notification)
        {
            Id = id;
            Notification = notification;
        }

        public int Id { get; }
        public App.Notification Notification { get; }
    }
}

// Stands in for AndroidX (Xamarin.AndroidX.Core, AppCompat): the compat helpers the app calls, on
// the stand-in's Android API.
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace AndroidX.AppCompat.App
{
    /// <summary>An activity with the AppCompat toolbar; base of the Forms activity.</summary>
    public class AppCompatActivity : Activity
    {
    }
}

namespace AndroidX.Core.Content
{
    /// <summary>Context calls that work on every API level.</summary>
    public class ContextCompat : Java.Lang.Object
    {
        /// <summary>Whether the app holds the permission.</summary>
        public static Permission CheckSelfPermission(Context context, string permission) => context.CheckSelfPermission(permission);

        /// <summary>Starts a service that will call StartForeground.</summary>
        public static void StartForegroundService(Context context, Intent intent) => context.StartForegroundService(intent);

        /// <summary>A color resource's value.</summary>
        public static int GetColor(Context context, int id) => context.Resources.GetColor(id, null);
    }
}

namespace AndroidX.Core.App
{
    /// <summary>Activity calls that work on every API level.</summary>
    public class ActivityCompat : AndroidX.Core.Content.ContextCompat
    {
        /// <summary>Shows the permission dialog; the results come to the activity's OnRequestPermissionsResult.</summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) =>
            activity.RequestPermissions(permissions, requestCode);
    }

    /// <summary>Notification helpers.</summary>
    public class NotificationCompat : Java.Lang.Object
    {
        /// <summary>Builds a notification.</summary>
        public class Builder : Java.Lang.Object
        {
            private readonly Notification notification = new Notification();

            /// <summary>A notification in the channel.</summary>
            public Builder(Context context, string channelId) { notification.ChannelId = channelId; }

            public Builder SetContentTitle(string title) { notification.Extras.Values[Notification.ExtraTitle] = title; return this; }
            public Builder SetContentText(string text) { notification.Extras.Values[Notification.ExtraText] = text; return this; }
            public Builder SetSmallIcon(int icon) { notification.Icon = icon; return this; }
            public Builder SetColor(int argb) { notification.Color = argb; return this; }
            public Builder SetContentIntent(PendingIntent intent) { notification.ContentIntent = intent; return this; }
            public Builder SetOngoing(bool ongoing) => Flag(NotificationFlags.OngoingEvent, ongoing);
            public Builder SetAutoCancel(bool autoCancel) => Flag(NotificationFlags.AutoCancel, autoCancel);

            /// <summary>The notification.</summary>
            public Notification Build() => notification;

            private Builder Flag(NotificationFlags flag, bool on)
            {
                notification.Flags = on ? notification.Flags | flag : notification.Flags & ~flag;
                return this;
            }
        }
    }
}

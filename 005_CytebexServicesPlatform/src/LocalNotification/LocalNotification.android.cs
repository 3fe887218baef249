using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.App;
using AndroidNotification = Android.App.Notification;

namespace Cytebex.Services.Platform.LocalNotification
{
    /// <summary>
    /// Shows notifications through the Android notification manager. A notification with a
    /// later NotifyTime, or a repeating one, waits on a timer in this process until it is due;
    /// tapping it opens the app with the notification's id and title as extras.
    /// </summary>
    public class LocalNotification : ILocalNotification
    {
        #region Member Variables

        private const string ChannelID = "LocalNotifications";
        private const string ChannelName = "Notifications";

        private static Lazy<ILocalNotification> instance = new Lazy<ILocalNotification>(() => new LocalNotification(), LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// The timers of the notifications still to show, by id. Guarded by lock(scheduled).
        /// </summary>
        private readonly Dictionary<int, Timer> scheduled = new Dictionary<int, Timer>();

        #endregion

        public static ILocalNotification SharedInstance => instance.Value;

        private static Context Context => Application.Context;

        private static NotificationManager NotificationManager => (NotificationManager)Context.GetSystemService(Context.NotificationService);

        /// <summary>
        /// A NotifyTime that is missing or past shows the notification now. A repeating
        /// notification shows again every IntervalSeconds until it is cancelled. Showing an id
        /// again replaces what was scheduled for it.
        /// </summary>
        public void Show(Notification localNotification)
        {
            var due = localNotification.NotifyTime.HasValue ? localNotification.NotifyTime.Value - DateTime.Now : TimeSpan.Zero;
            var period = localNotification.Repeating && localNotification.IntervalSeconds.HasValue
                ? TimeSpan.FromSeconds(localNotification.IntervalSeconds.Value)
                : Timeout.InfiniteTimeSpan;

            lock (scheduled)
            {
                StopTimer(localNotification.Id);
                if (due <= TimeSpan.Zero && period == Timeout.InfiniteTimeSpan)
                {
                    Post(localNotification);
                    return;
                }

                // The lock is held until the timer is stored, so a callback that comes at once still
                // finds it.
                Timer timer = null;
                timer = new Timer(_ => OnDue(localNotification, timer), null, due > TimeSpan.Zero ? due : TimeSpan.Zero, period);
                scheduled[localNotification.Id] = timer;
            }
        }

        public void Cancel(int id)
        {
            lock (scheduled)
            {
                StopTimer(id);
            }

            NotificationManager.Cancel(id);
        }

        public void Cancel(Notification notification)
        {
            Cancel(notification.Id);
        }

        /// <summary>
        /// An upgrade restarts the process, and with it go the timers of scheduled notifications.
        /// </summary>
        public bool DoesCancelAllOnUpgrade()
        {
            return true;
        }

        /// <summary>
        /// True while the notification is shown in the notification shade.
        /// </summary>
        public bool IsNotificationActive(int notificationId)
        {
            return NotificationManager.GetActiveNotifications().Any(n => n.Id == notificationId);
        }

        /// <summary>
        /// True while the notification waits to be shown, or to be shown again.
        /// </summary>
        public bool IsNotificationScheduled(int notificationId)
        {
            lock (scheduled)
            {
                return scheduled.ContainsKey(notificationId);
            }
        }

        #region Private Methods

        private void OnDue(Notification localNotification, Timer timer)
        {
            if (!localNotification.Repeating)
            {
                lock (scheduled)
                {
                    // A later Show of the same id has its own timer, which stays.
                    if (scheduled.TryGetValue(localNotification.Id, out var current) && current == timer)
                    {
                        StopTimer(localNotification.Id);
                    }
                }
            }

            Post(localNotification);
        }

        private void StopTimer(int id)
        {
            if (scheduled.Remove(id, out var timer))
            {
                timer.Dispose();
            }
        }

        private static void Post(Notification localNotification)
        {
            var manager = NotificationManager;
            // Notification channels exist only from API 26 onward.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                manager.CreateNotificationChannel(new NotificationChannel(ChannelID, ChannelName, NotificationImportance.High));
            }

            var intent = Context.PackageManager.GetLaunchIntentForPackage(Context.PackageName);
            intent.PutExtra("title", localNotification.Title);
            intent.PutExtra("id", localNotification.Id);
            // The notification id as request code keeps one pending intent, with its own extras,
            // per notification.
            var contentIntent = PendingIntent.GetActivity(Context, localNotification.Id, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);

            AndroidNotification notification = new NotificationCompat.Builder(Context, ChannelID)
                .SetContentTitle(localNotification.Title)
                .SetContentText(localNotification.Body)
                .SetSmallIcon(Context.ApplicationInfo.Icon)
                .SetContentIntent(contentIntent)
                .SetAutoCancel(true)
                .Build();

            manager.Notify(localNotification.Id, notification);
        }

        #endregion
    }
}

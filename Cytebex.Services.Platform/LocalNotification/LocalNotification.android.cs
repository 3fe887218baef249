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

        /// <summary>
        /// The longest wait a System.Threading.Timer takes.
        /// </summary>
        private static readonly TimeSpan MaxWait = TimeSpan.FromMilliseconds(uint.MaxValue - 1);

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
            lock (scheduled)
            {
                StopTimer(localNotification.Id);
                if ((localNotification.NotifyTime ?? DateTime.MinValue) <= DateTime.Now && !(localNotification.Repeating && localNotification.IntervalSeconds.HasValue))
                {
                    Post(localNotification);
                    return;
                }

                Arm(localNotification, localNotification.NotifyTime ?? DateTime.Now);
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

        /// <summary>
        /// Waits for the notification's time on a one-shot timer; a time further off than a timer
        /// takes (about 49 days) is waited for in turns. Called under lock(scheduled).
        /// </summary>
        private void Arm(Notification localNotification, DateTime at)
        {
            var wait = at - DateTime.Now;
            // The lock is held until the timer is stored, so a callback that comes at once still
            // finds it.
            Timer timer = null;
            timer = new Timer(_ => OnDue(localNotification, timer, at), null, wait <= TimeSpan.Zero ? TimeSpan.Zero : wait < MaxWait ? wait : MaxWait, Timeout.InfiniteTimeSpan);
            scheduled[localNotification.Id] = timer;
        }

        private void OnDue(Notification localNotification, Timer timer, DateTime at)
        {
            lock (scheduled)
            {
                // A later Show or a Cancel of the same id has stopped this timer.
                if (!scheduled.TryGetValue(localNotification.Id, out var current) || current != timer)
                {
                    return;
                }

                StopTimer(localNotification.Id);
                if (at > DateTime.Now)
                {
                    Arm(localNotification, at);
                    return;
                }

                if (localNotification.Repeating && localNotification.IntervalSeconds.HasValue)
                {
                    Arm(localNotification, at + TimeSpan.FromSeconds(localNotification.IntervalSeconds.Value));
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

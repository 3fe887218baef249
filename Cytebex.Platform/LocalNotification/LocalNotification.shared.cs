using System;

namespace Cytebex.Platform.LocalNotification
{
    // Preserve comes from Android.Runtime, which isn't available on other platforms.
    // Keep this attribute for generated files in the future as well.
#if ANDROID
    using Android.Runtime;
#endif
    [Preserve(AllMembers = true)]
    public class Notification
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public NotificationAction? Action { get; set; }
        public DateTime? NotifyTime { get; set; }
        public long? IntervalSeconds { get; set; }
        public bool Repeating { get; set; }

        public Notification() { }

        public Notification(
            int id,
            string title,
            string body,
            NotificationAction? action = null,
            DateTime? notifyTime = null,
            long? intervalSeconds = null,
            bool repeating = false
        )
        {
            Id = id;
            Title = title;
            Body = body;
            Action = action;
            NotifyTime = notifyTime;
            IntervalSeconds = intervalSeconds;
            Repeating = repeating;
        }
    }
}

/*
 * Schedules a repeating notification 1440 days ahead and checks that it reads as scheduled by its
 * id until it is cancelled.
 */
using System;
using Cytebex.Services.Platform.LocalNotification;
using Xunit;

namespace Tests.Platform
{
    public class LocalNotificationTests
    {
        [Fact]
        public void AReminderFurtherOffThanATimerTakesStaysScheduledUntilCancelled()
        {
            var notifications = LocalNotification.SharedInstance;
            // 1440 days is 124,416,000 seconds, or 124,416,000,000 ms, far past what a signed
            // 32-bit millisecond count can hold.
            notifications.Show(new Notification { Id = 4711, Title = "Reminder", NotifyTime = DateTime.Now.AddDays(1440), Repeating = true, IntervalSeconds = (long)TimeSpan.FromDays(1440).TotalSeconds });

            Assert.True(notifications.IsNotificationScheduled(4711));
            notifications.Cancel(4711);
            Assert.False(notifications.IsNotificationScheduled(4711));
        }
    }
}

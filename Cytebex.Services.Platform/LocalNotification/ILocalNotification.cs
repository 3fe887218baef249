/*
 * Shows, cancels and queries local notifications, by int id or by Notification object.
 */
namespace Cytebex.Services.Platform.LocalNotification
{
    public interface ILocalNotification
    {
        void Show(Notification localNotification);
        void Cancel(int id);
        void Cancel(Notification notification);
        bool DoesCancelAllOnUpgrade();
        bool IsNotificationActive(int notificationId);
        bool IsNotificationScheduled(int notificationId);
    }
}

/*
 * Shows local notifications, cancels them and checks whether they are active or scheduled. The
 * file also lists the action types a notification can carry.
 */
namespace Cytebex.Platform.LocalNotification
{
    public interface ILocalNotification
    {
        void Show(Notification localNotification);
        void CancelAll();
        void Cancel(int id);
        void Cancel(Notification notification);
        bool DoesCancelAllOnUpgrade();
        bool IsNotificationActive(int notificationId);
        bool IsNotificationScheduled(int notificationId);
    }

    /// <summary>
    /// BluetoothSettings is 0 and each later member counts up by one, so None is 7.
    /// </summary>
    public enum NotificationActionType
    {
        BluetoothSettings = 0,
        WiFiSettings,
        LocationSettings,
        RestrictBackgroundData,
        BatteryOptimizationSettings,
        AppSettings,
        Application,
        None
    }
}

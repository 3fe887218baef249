/*
 * Targets a notification action can open, mostly system settings screens, with Application for the
 * app itself and None for no action.
 */
namespace Cytebex.Services.Platform.LocalNotification
{
    public enum NotificationActionType
    {
        BluetoothSettings,
        WiFiSettings,
        LocationSettings,
        RestrictBackgroundData,
        BatteryOptimizationSettings,
        AppSettings,
        Application,
        None
    }
}

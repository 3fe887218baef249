/*
 * Kinds of warning banner the app can show; None is first, so a default-initialised value means no
 * banner.
 */
namespace PatientApp.Data.Enums
{
    public enum WarningBannerType
    {
        None,
        NetworkNotAvailable,
        BluetoothDisabled,
        ServerUnavailable,
        LocationServicesOff,
        RestrictedBackgroundStatus,
        StorageMemoryLow,
        NotIgnoringBatteryOptimizations,
        BluetoothPermissionNotGranted
    }
}

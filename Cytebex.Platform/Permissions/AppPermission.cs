/*
 * Names the runtime permissions that IPermissions can check or request.
 */
namespace Cytebex.Platform.Permissions
{
    public enum AppPermission
    {
        ForegroundLocation,
        LocationAlways,
        BluetoothScan,
        PostNotification,
    }
}

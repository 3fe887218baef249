/*
 * Declares the permission contract. Callers check, or asynchronously request, one of four app
 * permissions and get back Denied or Granted. The Android permission-result callback comes in
 * through OnRequestPermissionsResult, and Android version flags are exposed beside it.
 */
using System.Threading.Tasks;
using Android.Content.PM;
using Android.Runtime;

namespace Cytebex.Services.Platform.Permissions;

public enum AppPermission
{
    ForegroundLocation,
    LocationAlways,
    BluetoothScan,
    PostNotification
}

public enum PermissionStatus
{
    Denied,
    Granted
}

public interface IPermissions
{
    string AllowAllTheTimePermissionName { get; }
    bool IsAndroid11OrGreater { get; }
    bool IsAndroid12OrGreater { get; }
    bool IsAndroid13OrGreater { get; }

    PermissionStatus CheckStatus(AppPermission permission);
    Task<PermissionStatus> RequestAsync(AppPermission permission);
    void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults);
}

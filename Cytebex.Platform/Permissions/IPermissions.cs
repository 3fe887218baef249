/*
 * Declares the platform permission service. Checking or asynchronously requesting an AppPermission
 * gives Denied or Granted. OnRequestPermissionsResult takes the Android request code, permission
 * names and grant results, and the flags report the Android version.
 */
using Android.Content.PM;
using Android.Runtime;
using System.Threading.Tasks;

namespace Cytebex.Platform.Permissions
{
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
}

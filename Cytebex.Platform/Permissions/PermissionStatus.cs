/*
 * Two-state result of IPermissions checks and requests.
 */
namespace Cytebex.Platform.Permissions
{
    public enum PermissionStatus
    {
        Denied,

        Granted
    }
}

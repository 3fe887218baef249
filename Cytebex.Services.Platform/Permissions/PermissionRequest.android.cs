/*
 * Records one pending runtime permission request: the request code sent to Android, the platform
 * permission names asked for, and the task source that the awaiting caller is waiting on.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cytebex.Services.Platform.Permissions
{
    internal class PermissionRequest
    {
        private TaskCompletionSource<PermissionStatus> resultTaskCompletionSource;

        public PermissionRequest(int requestCode, List<string> requestedPermissions,
            TaskCompletionSource<PermissionStatus> resultTaskCompletionSource)
        {
            RequestCode = requestCode;
            RequestedPermissions = requestedPermissions;
            this.resultTaskCompletionSource = resultTaskCompletionSource;
        }

        public IEnumerable<string> RequestedPermissions { get; }

        public int RequestCode { get; }

        /// <summary>
        /// TrySetResult lets only the first result count. A later result, or one given after the
        /// task was cancelled, is ignored without throwing.
        /// </summary>
        public void SetResult(PermissionStatus result)
        {
            resultTaskCompletionSource.TrySetResult(result);
        }
    }
}

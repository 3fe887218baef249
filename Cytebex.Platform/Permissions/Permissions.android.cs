/*
 * Tracks Android runtime permissions for the app's AppPermission values. CheckStatus and
 * RequestAsync each map one value to a set of Android permission names chosen by SDK level.
 * RequestAsync registers a pending PermissionRequest keyed by request code, asks the current
 * activity, and waits until OnRequestPermissionsResult is called with that code and resolves it.
 * Both paths store the outcome in a shared last-known map and publish granted or denied events
 * through IEvent. CheckStatus publishes only when the status differs from the stored one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Cytebex.Platform.Common.ServiceLocator;
using Cytebex.Platform.Event;
using Cytebex.Platform.Logging;

namespace Cytebex.Platform.Permissions
{
    /// <summary>
    /// Published with the AppPermission that ended up granted, after a request or when CheckStatus
    /// sees a change.
    /// </summary>
    public class PermissionGrantedEvent : BaseEvent<AppPermission>
    {
        public PermissionGrantedEvent() : base() { }
    }

    /// <summary>
    /// Published when a request or a status check ends in Denied.
    /// </summary>
    public class PermissionDeniedEvent : BaseEvent<AppPermission>
    {
        public PermissionDeniedEvent() : base() { }
    }

    public class Permissions : IPermissions
    {
        /// <summary>
        /// PublicationOnly lets racing threads each construct an instance, but only one is kept and
        /// returned from then on.
        /// </summary>
        private static Lazy<IPermissions> instance = new(() => new Permissions(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        public static IPermissions SharedInstance => instance.Value;

        /// <summary>
        /// Request codes pair each ActivityCompat request with its result callback, so the four
        /// values must stay distinct to tell the permissions apart.
        /// </summary>
        private const int RequestCodeForegroundLocation = 4000;
        private const int RequestCodeLocationAlways = 5000;
        private const int BluetoothScanPermissionRequired = 54;
        private const int PostNotificationPermissionId = 6000;

        /// <summary>
        /// Pending requests, shared between RequestAsync and the result callback; every access
        /// locks on the list itself.
        /// </summary>
        private readonly List<PermissionRequest> permissionRequests = new();
        /// <summary>
        /// Last status seen per permission, written by CheckStatus and RequestAsync. A missing key
        /// means no status has been recorded yet.
        /// </summary>
        private readonly ConcurrentDictionary<AppPermission, PermissionStatus> lastKnownPermissionStatus = new();

        /// <summary>
        /// The system's label for the option that grants background location.
        /// </summary>
        public string AllowAllTheTimePermissionName
        {
            get => Microsoft.Maui.ApplicationModel.Platform.AppContext.PackageManager.BackgroundPermissionOptionLabel;
        }

        /// <summary>
        /// True for SdkInt 30 and above.
        /// </summary>
        public bool IsAndroid11OrGreater => (int)Android.OS.Build.VERSION.SdkInt > 29;

        public bool IsAndroid12OrGreater => (int)Android.OS.Build.VERSION.SdkInt >= 31;

        public bool IsAndroid13OrGreater => (int)Android.OS.Build.VERSION.SdkInt >= 33;

        /// <summary>
        /// Checks without prompting. A permission counts as Granted only if every mapped Android
        /// permission is granted, so BluetoothScan needs both scan and connect. Unsupported values
        /// throw before any state changes.
        /// </summary>
        public PermissionStatus CheckStatus(AppPermission permission)
        {
            var context = Microsoft.Maui.ApplicationModel.Platform.AppContext;
            var permissionsToCheck = new List<string>();

            switch (permission)
            {
                case AppPermission.ForegroundLocation:
#pragma warning disable XA0001 // Find issues with Android API usage
                    // API 29 and above checks fine location; older levels check coarse location.
                    if ((int)Android.OS.Build.VERSION.SdkInt >= 29)
#pragma warning restore XA0001 // Find issues with Android API usage
                    {
                        permissionsToCheck.Add(Android.Manifest.Permission.AccessFineLocation);
                    }
                    else
                    {
                        permissionsToCheck.Add(Android.Manifest.Permission.AccessCoarseLocation);
                    }
                    break;

                case AppPermission.LocationAlways:
#pragma warning disable XA0001 // Find issues with Android API usage
                    // API 30 and above checks background location only, API 29 needs fine plus
                    // background, and lower levels check coarse location.
                    if ((int)Android.OS.Build.VERSION.SdkInt > 29)
#pragma warning restore XA0001 // Find issues with Android API usage
                    {
                        permissionsToCheck.Add(Android.Manifest.Permission.AccessBackgroundLocation);
                    }
#pragma warning disable XA0001 // Find issues with Android API usage
                    else if (Android.OS.Build.VERSION.SdkInt == Android.OS.BuildVersionCodes.Q)
#pragma warning restore XA0001 // Find issues with Android API usage
                    {
                        // Q needed to add both, ACCESS_FINE_LOCATION and ACCESS_BACKGROUND_LOCATION
                        // https://forums.xamarin.com/discussion/170117/android-q-permission-access-bac
                        permissionsToCheck.Add(Android.Manifest.Permission.AccessFineLocation);
                        permissionsToCheck.Add(Android.Manifest.Permission.AccessBackgroundLocation);
                    }
                    else
                    {
                        permissionsToCheck.Add(Android.Manifest.Permission.AccessCoarseLocation);
                    }
                    break;

                case AppPermission.BluetoothScan:
                    permissionsToCheck.Add(Android.Manifest.Permission.BluetoothScan);
                    permissionsToCheck.Add(Android.Manifest.Permission.BluetoothConnect);
                    break;

                case AppPermission.PostNotification:
                    permissionsToCheck.Add(Android.Manifest.Permission.PostNotifications);
                    break;

                default:
                    throw new InvalidOperationException($"Unsupported permission request: {permission}");
            }

            // Starts as Granted and flips to Denied at the first missing permission. Every case
            // above adds at least one name, so the list is never empty here.
            var permissionStatus = PermissionStatus.Granted;

            foreach (var p in permissionsToCheck)
            {
                if (ContextCompat.CheckSelfPermission(context, p) != Android.Content.PM.Permission.Granted)
                {
                    permissionStatus = PermissionStatus.Denied;
                    break;
                }
            }

            // Handle the case where the permission status changed (e.g. granted or denied from the app settings screen)
            UpdateLastKnownPermissionStatus(permission, permissionStatus);

            return permissionStatus;
        }

        /// <summary>
        /// Resolves the pending request with the matching code; codes not registered by
        /// RequestAsync are ignored. If two pending requests share a code, Find returns the one
        /// added first.
        /// </summary>
        public void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            PermissionRequest request;

            lock (permissionRequests)
            {
                request = permissionRequests.Find(request => request.RequestCode == requestCode);
            }

            if (request != null)
            {
                // Missing, empty or mismatched arrays give no per-permission answer, so the
                // request is resolved as Denied rather than left waiting.
                if (permissions == null || grantResults == null || permissions.Length == 0 || grantResults.Length == 0 || permissions.Length != grantResults.Length)
                {
                    request.SetResult(PermissionStatus.Denied);
                    return;
                }

                var permissionStatus = PermissionStatus.Granted;

                // Check that all request permissions have been granted
                for (var i = 0; i < permissions.Length; i++)
                {
                    // One refusal denies the whole set; the log records the code, the requested
                    // names and the raw results.
                    if (grantResults[i] != Android.Content.PM.Permission.Granted)
                    {
                        Log.Info(LogEnum.P0293, null, args: new object[] { requestCode, string.Join(",", permissions), string.Join(",", grantResults) });
                        permissionStatus = PermissionStatus.Denied;
                        break;
                    }
                }

                if (permissionStatus == PermissionStatus.Granted)
                {
                    Log.Info(LogEnum.P0294, null, args: new object[] { requestCode, string.Join(",", permissions) });
                }

                request.SetResult(permissionStatus);
            }
        }

        /// <summary>
        /// Must run on the main thread with a current activity. The returned task completes only
        /// when OnRequestPermissionsResult receives this request's code.
        /// </summary>
        public async Task<PermissionStatus> RequestAsync(AppPermission permission)
        {
            var permissionsToRequest = new List<string>();
            int requestCode;
            switch (permission)
            {
                case AppPermission.ForegroundLocation:
                    {
                        requestCode = RequestCodeForegroundLocation;
#pragma warning disable XA0001 // Find issues with Android API usage
                        // Uses the same split as CheckStatus for foreground location.
                        if ((int)Android.OS.Build.VERSION.SdkInt >= 29)
#pragma warning restore XA0001 // Find issues with Android API usage
                        {
                            permissionsToRequest.Add(Android.Manifest.Permission.AccessFineLocation);
                        }
                        else
                        {
                            permissionsToRequest.Add(Android.Manifest.Permission.AccessCoarseLocation);
                        }
                    }
                    break;

                case AppPermission.LocationAlways:
                    {
                        requestCode = RequestCodeLocationAlways;
#pragma warning disable XA0001 // Find issues with Android API usage
                        // As in CheckStatus, SDK 30+ asks for background location alone, since it
                        // cannot be requested together with foreground location there.
                        if ((int)Android.OS.Build.VERSION.SdkInt > 29)
#pragma warning restore XA0001 // Find issues with Android API usage
                        {
                            permissionsToRequest.Add(Android.Manifest.Permission.AccessBackgroundLocation);
                        }
#pragma warning disable XA0001 // Find issues with Android API usage
                        else if (Android.OS.Build.VERSION.SdkInt == Android.OS.BuildVersionCodes.Q)
#pragma warning restore XA0001 // Find issues with Android API usage
                        {
                            // Q needed to add both, ACCESS_FINE_LOCATION and ACCESS_BACKGROUND_LOCATION
                            // https://forums.xamarin.com/discussion/170117/android-q-permission-access-bac
                            permissionsToRequest.Add(Android.Manifest.Permission.AccessCoarseLocation);
                            permissionsToRequest.Add(Android.Manifest.Permission.AccessFineLocation);
                            permissionsToRequest.Add(Android.Manifest.Permission.AccessBackgroundLocation);
                        }
                        else
                        {
                            // Below API 29, both coarse and fine are requested, while CheckStatus
                            // checks coarse alone.
                            permissionsToRequest.Add(Android.Manifest.Permission.AccessCoarseLocation);
                            permissionsToRequest.Add(Android.Manifest.Permission.AccessFineLocation);
                        }
                    }
                    break;

                case AppPermission.BluetoothScan:
                    requestCode = BluetoothScanPermissionRequired;
                    permissionsToRequest.Add(Android.Manifest.Permission.BluetoothScan);
                    permissionsToRequest.Add(Android.Manifest.Permission.BluetoothConnect);
                    break;

                case AppPermission.PostNotification:
                    requestCode = PostNotificationPermissionId;
                    permissionsToRequest.Add(Android.Manifest.Permission.PostNotifications);
                    break;

                default:
                    throw new InvalidOperationException($"Unsupported permission request: {permission}");
            }

            // These checks come after the switch, so an unsupported permission throws
            // InvalidOperationException even off the main thread.
            if (!Microsoft.Maui.ApplicationModel.MainThread.IsMainThread)
            {
                throw new InvalidOperationException("Permission request must be invoked on main thread");
            }

            if (Microsoft.Maui.ApplicationModel.Platform.CurrentActivity == null)
            {
                throw new NullReferenceException("No activity to make the request from");
            }

            var resultTaskCompletionSource = new TaskCompletionSource<PermissionStatus>();
            var request = new PermissionRequest(requestCode, permissionsToRequest, resultTaskCompletionSource);

            try
            {
                lock (permissionRequests)
                {
                    // Added before ActivityCompat.RequestPermissions, so even an immediate
                    // callback finds the entry.
                    permissionRequests.Add(request);
                }

                ActivityCompat.RequestPermissions(Microsoft.Maui.ApplicationModel.Platform.CurrentActivity, permissionsToRequest.ToArray(), requestCode);
                // ConfigureAwait(true) resumes on the context captured here, so publishing and
                // cleanup continue there.
                var permissionStatus = await resultTaskCompletionSource.Task.ConfigureAwait(true);

                if (permissionStatus == PermissionStatus.Granted)
                {
                    // Unlike CheckStatus, this publishes an event after every request, even when
                    // the status is unchanged.
                    ServiceUtil.Get<IEvent>().Publish<PermissionGrantedEvent, AppPermission>(permission);
                }
                else
                {
                    ServiceUtil.Get<IEvent>().Publish<PermissionDeniedEvent, AppPermission>(permission);
                }

                // Stored directly, bypassing UpdateLastKnownPermissionStatus, so the next
                // CheckStatus raises an event only if the status changes after this result.
                lastKnownPermissionStatus[permission] = permissionStatus;

                return permissionStatus;
            }
            finally
            {
                lock (permissionRequests)
                {
                    // Removed whether the request finished or threw, so a stale entry cannot catch
                    // a later callback with the same code.
                    permissionRequests.Remove(request);
                }

                // Has no effect once a result is set. If RequestPermissions threw, it cancels the
                // task so it does not stay pending.
                resultTaskCompletionSource.TrySetCanceled();
            }
        }

        /// <summary>
        /// By design, Android doesn't call OnRequestPermissionsResult when the permissions status has changed due to changes in
        /// "Settings > App > Permissions".
        /// While this behavior is logical, in the context of ADR1 we want an event whenever the status changes.
        /// Unfortunetly, Android doesn't have an event for this kind of permission change and what we do is always check during checkStatus
        /// whether or not the status has changed. If so, we send an event with the new status.
        /// </summary>
        private void UpdateLastKnownPermissionStatus(AppPermission permission, PermissionStatus permissionStatus)
        {
            // The first status recorded for a permission raises no event; only a change from a
            // stored value does. For example, with Denied stored, the user grants the permission
            // in Settings, the next CheckStatus finds Granted, PermissionGrantedEvent is
            // published, and Granted is stored.
            if (lastKnownPermissionStatus.TryGetValue(permission, out var lastKnownStatus) && lastKnownStatus != permissionStatus)
            {
                if (permissionStatus == PermissionStatus.Granted)
                {
                    ServiceUtil.Get<IEvent>().Publish<PermissionGrantedEvent, AppPermission>(permission);
                }
                else
                {
                    ServiceUtil.Get<IEvent>().Publish<PermissionDeniedEvent, AppPermission>(permission);
                }
            }

            lastKnownPermissionStatus[permission] = permissionStatus;
        }
    }

    /// <summary>
    /// Ties a request code to the completion source that RequestAsync awaits.
    /// </summary>
    internal class PermissionRequest
    {
        TaskCompletionSource<PermissionStatus> resultTaskCompletionSource;
        public PermissionRequest(int requestCode, List<string> requestedPermissions, TaskCompletionSource<PermissionStatus> resultTaskCompletionSource)
        {
            RequestCode = requestCode;
            RequestedPermissions = requestedPermissions;
            this.resultTaskCompletionSource = resultTaskCompletionSource;
        }

        public IEnumerable<string> RequestedPermissions { get; }

        public int RequestCode { get; }

        public void SetResult(PermissionStatus result)
        {
            // TrySetResult keeps the first outcome and ignores later calls, including repeated
            // callbacks and calls after the finally block has cancelled the task.
            this.resultTaskCompletionSource.TrySetResult(result);
        }
    }
}

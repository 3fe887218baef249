/*
 * Maps the app's AppPermission values onto Android runtime permissions, chosen by API level, and
 * both checks and requests them. RequestAsync registers a PermissionRequest under a fixed request
 * code, asks the current activity, and awaits a task. That task is completed only when the host
 * forwards the system's answer to OnRequestPermissionsResult with the same code. Both paths record
 * the outcome in lastKnownPermissionStatus and publish PermissionGrantedEvent or
 * PermissionDeniedEvent through IEvent. CheckStatus publishes only when the status differs from
 * the one last recorded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.Logging;
using Android;
using Android.Content.PM;
using Android.OS;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Xamarin.Essentials;
using Context = Android.Content.Context;
using Log = Cytebex.Services.Platform.Logging.Log;
using LogEnum = Cytebex.Services.Platform.Logging.LogEnum;

namespace Cytebex.Services.Platform.Permissions
{
    /// <summary>
    /// Published with the AppPermission as payload whenever a request returns Granted, or when
    /// CheckStatus sees a change to Granted.
    /// </summary>
    public class PermissionGrantedEvent : BaseEvent<AppPermission>
    {

    }

    public class PermissionDeniedEvent : BaseEvent<AppPermission>
    {

    }

    public class Permissions : IPermissions
    {
        /// <summary>
        /// Each AppPermission has its own request code, which OnRequestPermissionsResult uses to
        /// find the matching pending request.
        /// </summary>
        private const int RequestCodeForegroundLocation = 4000;

        private const int RequestCodeLocationAlways = 5000;

        /// <summary>
        /// Constant that represents the permission needed for the app to scan for devices on Android 12
        /// </summary>
        private const int BluetoothScanPermissionRequired = 54;

        private const int PostNotificationPermissionId = 6000;

        /// <summary>
        /// Pending requests, guarded by locking on the list itself. Entries are added before the
        /// system prompt is shown and removed in RequestAsync's finally block.
        /// </summary>
        private readonly List<PermissionRequest> permissionRequests = new List<PermissionRequest>();

        /// <summary>
        /// The last status seen for each permission, from either CheckStatus or RequestAsync.
        /// UpdateLastKnownPermissionStatus compares against it to decide whether a change event is
        /// due.
        /// </summary>
        private readonly ConcurrentDictionary<AppPermission, PermissionStatus>
            lastKnownPermissionStatus = new ConcurrentDictionary<AppPermission, PermissionStatus>();

        public Permissions()
        {
        }

        private static Lazy<IPermissions> instance = new Lazy<IPermissions>(() => new Permissions(),
                                        System.Threading.LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Get the current permissions singleton
        /// </summary>
        public static IPermissions SharedInstance => instance.Value;

        /// <summary>
        /// Returns true if the current device is running Android 30 or greater
        /// </summary>
        public bool IsAndroid11OrGreater
        {
            // An SdkInt of 30 gives true and 29 gives false.
            get => (int)Android.OS.Build.VERSION.SdkInt > 29;
        }


        /// <summary>
        /// The translated name of the android permission to grant "All the time" location
        /// </summary>
        public string AllowAllTheTimePermissionName =>
            Xamarin.Essentials.Platform.AppContext.PackageManager.BackgroundPermissionOptionLabel;

        /// <summary>
        /// Returns true if the current device is running Android 31 or greater
        /// </summary>
        public bool IsAndroid12OrGreater
        {
            get => (int)Android.OS.Build.VERSION.SdkInt >= 31;
        }

        /// <summary>
        /// Returns true if the current device is running Android 33 or greater
        /// </summary>
        public bool IsAndroid13OrGreater
        {
            get => (int)Android.OS.Build.VERSION.SdkInt >= 33;
        }

        /// <summary>
        /// Returns Granted only if every platform permission mapped to the AppPermission is
        /// granted; the first one that is not granted makes the result Denied. Unsupported values
        /// throw before anything is checked.
        /// </summary>
        public PermissionStatus CheckStatus(AppPermission permission)
        {
            var context = Xamarin.Essentials.Platform.AppContext;

            var permissions = new List<string>();
            switch (permission)
            {
                case AppPermission.ForegroundLocation:
                    // BuildVersionCodes.Q is API 29, so from 29 on fine location is checked, and
                    // below it coarse location.
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
                        permissions.Add(Manifest.Permission.AccessFineLocation);
                    else
                        permissions.Add(Manifest.Permission.AccessCoarseLocation);
                    break;
                // Above API 29 only the background permission is checked, on 29 fine and
                // background are both needed, and below 29 coarse location stands in.
                case AppPermission.LocationAlways:

                    // To avoid throwing a VerifyError exception, we need to use the string constant instead.
                    if ((int)Build.VERSION.SdkInt > 29)
                        permissions.Add("android.permission.ACCESS_BACKGROUND_LOCATION");
                    else if ((int)Build.VERSION.SdkInt == 29)
                    {
                        permissions.Add(Manifest.Permission.AccessFineLocation);
                        permissions.Add(Manifest.Permission.AccessBackgroundLocation);
                    }
                    else
                        permissions.Add(Manifest.Permission.AccessCoarseLocation);
                    break;
                case AppPermission.BluetoothScan:
                    permissions.Add(Manifest.Permission.BluetoothScan);
                    permissions.Add(Manifest.Permission.BluetoothConnect);
                    break;
                case AppPermission.PostNotification:
                    permissions.Add(Manifest.Permission.PostNotifications);
                    break;
                default:
                    throw new InvalidOperationException(string.Format("Unsupported permission request: {0}", permission));
            }

            var isGranted = PermissionStatus.Granted;

            foreach (var p in permissions)
            {
                if (ContextCompat.CheckSelfPermission(context, p) != Permission.Granted)
                {
                    isGranted = PermissionStatus.Denied;
                    break;
                }
            }
            
            // Recording here can raise an event when the status changed since the last check or
            // request, so polling CheckStatus also reports changes made in system settings.
            UpdateLastKnownPermissionStatus(permission, isGranted);

            return isGranted;
        }

        /// <summary>
        /// Requests with a code that matches no pending request are ignored. The awaiting caller
        /// resumes only through SetResult here, or through cancellation in RequestAsync's finally
        /// block.
        /// </summary>
        public void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            PermissionRequest permissionRequest;
            lock (permissionRequests)
            {
                // Only the lookup is locked. If two pending requests share a code, for example two
                // LocationAlways requests at once, the earliest registered one gets this result.
                permissionRequest = permissionRequests.Find(request => request.RequestCode == requestCode);
            }

            if (permissionRequest != null)
            {
                // Missing, empty or mismatched arrays count as Denied rather than being matched
                // index by index.
                if (permissions == null || grantResults == null || permissions.Length == 0 ||
                    grantResults.Length == 0 || permissions.Length != grantResults.Length)
                {
                    permissionRequest.SetResult(PermissionStatus.Denied);
                }
                else
                {
                    PermissionStatus permisssionState = PermissionStatus.Granted;
                    // One denied entry makes the whole request Denied, so Bluetooth scan granted
                    // with connect refused gives Denied. The log records the code, all names and
                    // all results.
                    for (int i = 0; i < permissions.Length; i++)
                    {
                        if (grantResults[i] != Android.Content.PM.Permission.Granted)
                        {
                            Log.Info(LogEnum.P0293, null, "OnRequestPermissionsResult", "Permissions",
                                args: new object[] { requestCode, string.Join(",", permissions), string.Join(",", grantResults) });
                            permisssionState = PermissionStatus.Denied;
                            break;
                        }
                    }

                    if(permisssionState == PermissionStatus.Granted)
                    {
                        Log.Info(LogEnum.P0294, null, "OnRequestPermissionsResult", "Permissions",
                            args: new object[] { requestCode, string.Join(",",permissions) });
                    }

                    permissionRequest.SetResult(permisssionState);
                }
            }
        }

        /// <summary>
        /// Callers must call this on the main thread with a current activity. They must also make
        /// sure the activity forwards its permission results to OnRequestPermissionsResult, or the
        /// returned task never completes.
        /// </summary>
        public async Task<PermissionStatus> RequestAsync(AppPermission permission)
        {
            var requestedPermissions = new List<string>();

            int requestCode;

            switch (permission)
            {
                case AppPermission.ForegroundLocation:
                    requestCode = RequestCodeForegroundLocation;
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
                        requestedPermissions.Add(Manifest.Permission.AccessFineLocation);
                    else
                        requestedPermissions.Add(Manifest.Permission.AccessCoarseLocation);
                    break;
                case AppPermission.LocationAlways:
                    requestCode = RequestCodeLocationAlways;

                    // To avoid throwing a VerifyError exception, we need to use the string constant instead.
                    if ((int)Build.VERSION.SdkInt > 29)
                        requestedPermissions.Add("android.permission.ACCESS_BACKGROUND_LOCATION");

                    // On API 29 the background permission is requested together with coarse and
                    // fine. Below API 29 coarse and fine are added, while API 30 and later asks
                    // for the background permission alone.
                    if (Build.VERSION.SdkInt == BuildVersionCodes.Q)
                    {
                        requestedPermissions.Add(Manifest.Permission.AccessCoarseLocation);
                        requestedPermissions.Add(Manifest.Permission.AccessFineLocation);
                        requestedPermissions.Add(Manifest.Permission.AccessBackgroundLocation);
                    }
                    else if ((int)Build.VERSION.SdkInt < 29)
                    {
                        requestedPermissions.Add(Manifest.Permission.AccessCoarseLocation);
                        requestedPermissions.Add(Manifest.Permission.AccessFineLocation);
                    }
                    break;
                case AppPermission.BluetoothScan:
                    requestCode = BluetoothScanPermissionRequired;
                    requestedPermissions.Add(Manifest.Permission.BluetoothScan);
                    requestedPermissions.Add(Manifest.Permission.BluetoothConnect);
                    break;
                case AppPermission.PostNotification:
                    requestCode = PostNotificationPermissionId;
                    requestedPermissions.Add(Manifest.Permission.PostNotifications);
                    break;
                default:
                    throw new InvalidOperationException(
                        string.Format("Unsupported permission request: {0}", permission));
            }

            // The permission is mapped before this check, so an unsupported value throws
            // "Unsupported permission request" even off the main thread.
            if (!MainThread.IsMainThread)
                throw new InvalidOperationException("Permission request must be invoked on main thread");

            if (Xamarin.Essentials.Platform.CurrentActivity == null)
                throw new NullReferenceException("No activity to make the request from");

            var resultTaskCompletionSource = new TaskCompletionSource<PermissionStatus>();

            var request = new PermissionRequest(requestCode, requestedPermissions, resultTaskCompletionSource);

            // The request is registered before the system prompt is shown, so a result that
            // arrives at once can still find it.
            try
            {
                lock (permissionRequests)
                {
                    permissionRequests.Add(request);
                }

                ActivityCompat.RequestPermissions(Xamarin.Essentials.Platform.CurrentActivity, requestedPermissions.ToArray(),
                    requestCode);

                // ConfigureAwait(true) resumes on the captured context, so event publishing and
                // the cache update run back on the calling thread's context.
                var permissionStatus = await resultTaskCompletionSource.Task
                    .ConfigureAwait(true);

                // Unlike CheckStatus, this publishes after every request, even when the status is
                // the same as before.
                if (permissionStatus == PermissionStatus.Granted)
                    ServiceUtil.Get<IEvent>().Publish<PermissionGrantedEvent, AppPermission>(permission);
                else
                    ServiceUtil.Get<IEvent>().Publish<PermissionDeniedEvent, AppPermission>(permission);

                lastKnownPermissionStatus[permission] = permissionStatus;

                return permissionStatus;
            }
            finally
            {
                lock (permissionRequests)
                {
                    permissionRequests.Remove(request);
                }

                // This has no effect once a result was set. If RequestPermissions throws, it
                // cancels the task so it is not left pending.
                resultTaskCompletionSource.TrySetCanceled();
            }
        }

        /// <summary>
        /// The first status recorded for a permission raises no event, because there is nothing to
        /// compare it with. After that, only a change from the stored value publishes an event.
        /// </summary>
        private void UpdateLastKnownPermissionStatus(AppPermission permission, PermissionStatus permissionStatus)
        {
            if (lastKnownPermissionStatus.TryGetValue(permission, out var lastPermissionStatus))
            {
                if (lastPermissionStatus != permissionStatus)
                {
                    if (permissionStatus == PermissionStatus.Granted)
                        ServiceUtil.Get<IEvent>().Publish<PermissionGrantedEvent, AppPermission>(permission);
                    else
                        ServiceUtil.Get<IEvent>().Publish<PermissionDeniedEvent, AppPermission>(permission);
                }
            }

            lastKnownPermissionStatus[permission] = permissionStatus;
        }
    }

}

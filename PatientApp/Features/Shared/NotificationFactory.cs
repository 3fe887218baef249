/*
 * Builds the app's local notifications and passes them to the platform ILocalNotification service,
 * which is resolved through ServiceUtil. Each static Notification property returns a new instance
 * with a fixed ID from NotificationID and a localized title and text. Callers hand these instances
 * to ShowNotification, CancelNotification or the status checks. ShowNotification schedules nothing
 * until app setup is complete, unless forced. For the connection and network problem IDs it moves
 * the notify time to the start of the system profile's notification window. The Android helpers
 * cancel a permission or location notification once the condition behind it is resolved.
 */
using System;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.LocalNotification;
using Cytebex.Services.Platform.Permissions;
using PatientApp.Data;
using PatientApp.Resources.Localization;

namespace PatientApp.Features.Shared
{

    /// <summary>
    /// Factory that handles all local notifications.  When adding new notifications, only add them
    /// to this class. It will automatically get proper logging and be testable.
    /// </summary>
    public static class NotificationFactory
    {
        #region Shared

        /// <summary>
        /// This is looked up afresh on every access, so each read in ShowNotification queries the
        /// PIM service again. It is null when there is no system profile, and then no window
        /// adjustment happens.
        /// </summary>
        public static PIM.Profiles.UserNotificationWindow notificationWindow { get { return ServiceUtil.Get<PIM.IPIM>().SystemProfile?.UserNotificationWindow; } }

        /// <summary>
        /// Returns true only when the notification was handed to the local notification service.
        /// The date argument becomes NotifyTime as given, except for the two problem IDs when a
        /// window exists. Setting force skips the setup check, and isReschedule only adds a second
        /// log entry.
        /// </summary>
        public static bool ShowNotification(Notification notification, DateTime? date = null, bool force = false, bool isReschedule = false)
        {
            bool isScheduled = false;

            try
            {
                // Until AppData.SetupComplete is true, nothing is scheduled unless force is set.
                if (Repository.Get<IAppDAO>().AppData.SetupComplete || force)
                {
                    if (notification == null)
                        return false;

                    // Set the notify date based on the message type.  Continue retrying at notification window
                    notification.NotifyTime = date;
                    // Only these two IDs are moved to the notification window. Every other
                    // notification keeps date as its NotifyTime, including null.
                    if (notification.Id == (int)NotificationID.DeviceConnectionProblem || notification.Id == (int)NotificationID.NetworkProblem)
                    {
                        if (notificationWindow != null)
                        {
                            // Room to add other notifications types here
                            DateTime notifyDate = date ?? DateTime.Now;
                            DateTime notifyTime = notifyDate;

                            // NotifyWindowStart holds an HHMM number: 830 gives hour 8 and minute
                            // 30, which becomes a TimeSpan of 08:30.
                            int hour = notificationWindow.NotifyWindowStart / 100;
                            int minute = notificationWindow.NotifyWindowStart % 100;
                            TimeSpan window = new TimeSpan(hour, minute, 0);

                            // Start from midnight of the requested day plus the window, dropping
                            // the time part of date.
                            notifyTime = notifyDate.Date.Add(window);
                            // Worked case: with date null at 10:00 and a window of 08:30, the
                            // start is today at 08:30, which has already passed. With
                            // IntervalSeconds 86400, one step gives tomorrow at 08:30 and the loop
                            // ends. With IntervalSeconds of 0 or less, the past time is kept.
                            while (notifyTime < DateTime.Now && notification.IntervalSeconds > 0)
                            {
                                notifyTime = notifyTime.AddSeconds((double)notification.IntervalSeconds);
                                // Snapping back to the window keeps each candidate at the window
                                // start of whichever day the interval reached.
                                notifyTime = notifyTime.Date.Add(window);
                            }

                            notification.NotifyTime = notifyTime;
                            Log.Debug(LogEnum.NotificationRescheduledTime, args: new object[] { new DateTimeOffset(notifyTime).LogFormat() });
                        }
                    }

                    // This is empty for notifications that do not repeat, so the log line carries
                    // no repeat text.
                    string repeatString = notification.Repeating ? $"repeating every [{notification.IntervalSeconds}] seconds" : string.Empty;
                    // When NotifyTime is null, the log shows the current time while the
                    // notification itself keeps null.
                    Log.Verify(LogEnum.NotificationShowing, args: new object[] { (NotificationID)notification.Id, new DateTimeOffset(notification.NotifyTime ?? DateTime.Now).LogFormat(), repeatString });

                    if (isReschedule)
                    {
                        Log.Verify(LogEnum.NotificationRescheduled, args: new object[] { (NotificationID)notification.Id, new DateTimeOffset(notification.NotifyTime ?? DateTime.Now).LogFormat(), repeatString });
                    }
                    // isScheduled is set only after Show returns, so an exception from Show leaves
                    // it false.
                    ServiceUtil.Get<ILocalNotification>().Show(notification);
                    isScheduled = true;
                }
                else
                {
                    // Skipping before setup is logged at Info rather than Error, and the method
                    // returns false.
                    Log.Info(LogEnum.NotificationSkippedSetupIncomplete, args: new object[] { (NotificationID)notification.Id });
                }
            }
            catch (Exception e)
            {
                // Any exception in the lookup, rescheduling, logging or Show is logged and not
                // rethrown. The result here is always false, because isScheduled is only set as
                // the last step of the try block.
                Log.Error(LogEnum.NotificationShowFailed, e);

                return isScheduled;
            }

            return isScheduled;
        }

        public static void CancelNotification(Notification notification)
        {
            ServiceUtil.Get<ILocalNotification>().Cancel(notification);
        }

        /// <summary>
        /// Only the Id is passed, so any instance with the same ID matches, even though each
        /// property getter below builds a new object.
        /// </summary>
        public static bool IsNotificationScheduled(Notification notification)
        {
            return ServiceUtil.Get<ILocalNotification>().IsNotificationScheduled(notification.Id);
        }

        public static bool IsNotificationActive(Notification notification)
        {
            return ServiceUtil.Get<ILocalNotification>().IsNotificationActive(notification.Id);
        }

        #endregion Shared

        #region Android

        /// <summary>
        /// The &amp;&amp; chain short-circuits, so the active check and the BluetoothScan
        /// permission query run only on Android. The notification is cancelled only when it is
        /// showing and the permission has since been granted.
        /// </summary>
        public static void CancelNearbyDevicesPermissionOffNotificationIfNeeded()
        {
            if (ServiceUtil.Get<IConfiguration>().IsAndroid &&
                IsNotificationActive(NearbyDevicesPermissionNotGranted) &&
                ServiceUtil.Get<IPermissions>().CheckStatus(AppPermission.BluetoothScan) == PermissionStatus.Granted)
            {
                CancelNotification(NearbyDevicesPermissionNotGranted);
            }
        }

        public static void CancelLocationServiceOffNotificationIfNeeded()
        {
            // Cancels only when all four conditions hold: the platform is Android, the
            // notification is active, LocationAlways is granted, and location services are
            // switched on. If any condition fails, the notification is left as it is.
            if (ServiceUtil.Get<IConfiguration>().IsAndroid &&
                IsNotificationActive(LocationServicesOff) &&
                ServiceUtil.Get<IPermissions>().CheckStatus(AppPermission.LocationAlways) == PermissionStatus.Granted &&
                ServiceUtil.Get<IConfiguration>().IsLocationServicesEnabled)
            {
                CancelNotification(LocationServicesOff);
            }
        }
        #endregion
        #region Resources

        /// <summary>
        /// The IDs are explicit and not sequential. ShowNotification and the scheduled and active
        /// checks match on these numbers, so each value must stay unique.
        /// </summary>
        public enum NotificationID
        {
            DeviceConnectionProblem = 245,
            NetworkProblem = 246,
            CompatibilityWarningRedisplay = 258,
            CompatibilityPushNotification = 2501,
            BluetoothOff = 247,
            BackgroundAppRefreshOff = 332,
            LocationServicesOff = 333,
            NoInternetConnection = 338,
            RestrictedBackgroundStatus = 335,
            PatientNotifierDelivered = 336,
            KeepAppInForeground = 340,
            BatteryOptimizationOn = 468,
            BondLostNotification = 500,
            ForegroundServiceRunning = 600,
            NearbyDevicesPermissionNotGranted = 334,
        }

        /// <summary>
        /// Each getter builds a new Notification, so the NotifyTime that ShowNotification writes
        /// stays on the caller's instance. This resource, NetworkProblem and BondLostNotification
        /// use the longer constructor, passing three nulls and true.
        /// </summary>
        public static Notification DeviceConnectionProblem
        {
            get { return new Notification((int)NotificationID.DeviceConnectionProblem, "msg.title.connection_problem".Localize(), "msg.text.connection_problem_local_notif".Localize(), null, null, null, true); }
        }

        public static Notification NetworkProblem
        {
            get { return new Notification((int)NotificationID.NetworkProblem, "msg.title.data_not_sent".Localize(), "msg.text.data_not_sent_local_notif".Localize(), null, null, null, true); }
        }

        public static Notification CompatibilityWarningRedisplay
        {
            get { return new Notification((int)NotificationID.CompatibilityWarningRedisplay, "msg.title.compatibility".Localize(), "msg.text.compatibility_local_notif".Localize()); }
        }

        /// <summary>
        /// This has the same title and text as CompatibilityWarningRedisplay but a different ID, so
        /// the ID-based scheduled and active checks treat the two separately.
        /// </summary>
        public static Notification CompatibilityPushNotification
        {
            get { return new Notification((int)NotificationID.CompatibilityPushNotification, "msg.title.compatibility".Localize(), "msg.text.compatibility_local_notif".Localize()); }
        }

        public static Notification BluetoothOff
        {
            get { return new Notification((int)NotificationID.BluetoothOff, "msg.title.bluetooth_off".Localize(), "msg.text.bluetooth_off_local_notif".Localize()); }
        }

        public static Notification LocationServicesOff
        {
            get { return new Notification((int)NotificationID.LocationServicesOff, "msg.title.location_services_off".Localize(), "msg.text.location_services_off_local_notif".Localize()); }
        }

        public static Notification NoInternetConnection
        {
            // This is the only resource here that passes a Strings value to Localize along with
            // the key.
            get { return new Notification((int)NotificationID.NoInternetConnection, "msg.title.no_internet".Localize(Strings.msg_no_internet), "msg.text.no_internet_local_notif".Localize(Strings.msg_no_internet_tip)); }
        }

        public static Notification RestrictedBackgroundStatus
        {
            get { return new Notification((int)NotificationID.RestrictedBackgroundStatus, "msg.title.app_bkgd_data_off".Localize(), "msg.text.app_bkgd_data_off".Localize()); }
        }

        public static Notification PatientNotifierDelivered
        {
            get { return new Notification((int)NotificationID.PatientNotifierDelivered, "msg.title.dual_pn_delivered".Localize(), "msg.text.dual_pn_delivered".Localize()); }
        }

        public static Notification KeepAppInForeground
        {
            get { return new Notification((int)NotificationID.KeepAppInForeground, "msg.title.keep_app_open".Localize(), "msg.text.keep_app_open".Localize()); }
        }

        public static Notification BondLostNotification
        {
            get { return new Notification((int)NotificationID.BondLostNotification, "msg.title.bond_lost".Localize(), "msg.text.bond_lost".Localize(), null, null, null, true); }
        }

        public static Notification NearbyDevicesPermissionNotGranted
        {
            get { return new Notification((int)NotificationID.NearbyDevicesPermissionNotGranted, "msg.title.nearby_device_permission_req".Localize(), "msg.text.nearby_device_permission_req".Localize()); }
        }

        #endregion // Resources
    }
}

/*
 * Handles system lifecycle broadcasts for the app package. After a reboot or an app update, it
 * stamps the UTC time of the event into the persisted system data, saves it, and restarts the main
 * foreground service, so the service resumes without the user opening the app. Suspension and
 * unsuspension are only logged. The branches compare the action against each filtered action in
 * turn, and any other action falls through without effect.
 */
using Android.App;
using Android.Content;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using System;
using System.Reflection;
using Android.OS;
using Java.Lang;

namespace PatientApp.Droid.BroadcastReceivers
{
    [Android.Content.BroadcastReceiver(Name = "com.cytebex.crm.ngq.patient.SystemIntentReceiver",
                                       Enabled = true,
                                       Exported = true)]
    [Android.App.IntentFilter(new System.String[] { "android.intent.action.BOOT_COMPLETED",
                                                    "android.intent.action.MY_PACKAGE_REPLACED",
                                                    "android.intent.action.MY_PACKAGE_SUSPENDED",
                                                    "android.intent.action.MY_PACKAGE_UNSUSPENDED"})]

    public class SystemIntentReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            // Device was rebooted
            if (intent.Action.Equals(Intent.ActionBootCompleted))
            {
                Log.Info(LogEnum.SYS, MethodBase.GetCurrentMethod());
                // The timestamp is stored in UTC, and the Save call through IPersistantDAO writes
                // it out; the cast throws InvalidCastException if the system DAO does not
                // implement that interface.
                Repository.Get<ISystemDAO>().SystemData.BootDateTime = DateTime.UtcNow;
                ((IPersistantDAO)Repository.Get<ISystemDAO>()).Save();

                // Restart the foreground service
                Log.Info(LogEnum.START, MethodBase.GetCurrentMethod());
                // Foreground starts the service again, because a running service does not survive
                // a reboot on its own.
                MainService.Foreground(context);
            }
            // Application was updated
            else if (intent.Action.Equals(Intent.ActionMyPackageReplaced))
            {
                Log.Info(LogEnum.APP_UPGRADE, MethodBase.GetCurrentMethod());
                // Follows the same save-then-restart sequence as the boot branch, recording the
                // upgrade time instead.
                Repository.Get<ISystemDAO>().SystemData.AppUpgdradedDateTime = DateTime.UtcNow;
                ((IPersistantDAO)Repository.Get<ISystemDAO>()).Save();
                
                // Restart the foreground service
                Log.Info(LogEnum.START, MethodBase.GetCurrentMethod());
                MainService.Foreground(context);
            }
            // Application is suspended
            else if (intent.Action.Equals("android.intent.action.MY_PACKAGE_SUSPENDED"))
            {
                Log.Info(LogEnum.APP_SUSPENDED, MethodBase.GetCurrentMethod());
            }
            // Suspend state is cleared
            else if (intent.Action.Equals("android.intent.action.MY_PACKAGE_UNSUSPENDED"))
            {
                Log.Info(LogEnum.APP_UNSUSPENDED, MethodBase.GetCurrentMethod());
            }
        }
    }
}

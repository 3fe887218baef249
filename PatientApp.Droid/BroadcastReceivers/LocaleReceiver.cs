/*
 * Rechecks the phone profile whenever the device locale changes, after logging the event.
 */
using Android.App;
using Android.Content;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Logging;
using Java.Lang;
using Prism;
using System.Reflection;

namespace PatientApp.Droid.BroadcastReceivers
{
    [Android.Content.BroadcastReceiver(Name = "com.cytebex.crm.receivers.locale",
    Enabled = true,
    Exported = false)]
    [Android.App.IntentFilter(new System.String[] { "android.intent.action.LOCALE_CHANGED" })]
    public class LocaleReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            Log.Info(LogEnum.SETTINGS, MethodBase.GetCurrentMethod());
            // The receiver does no work itself; CheckPhoneProfile on the shared application
            // instance handles the new locale, so that instance must exist when the broadcast
            // arrives.
            PatientApplication.SharedInstance.CheckPhoneProfile();
        }
    }
}

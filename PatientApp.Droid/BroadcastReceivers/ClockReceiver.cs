/*
 * Logs clock changes: each TIME_SET or TIMEZONE_CHANGED broadcast is recorded, and a time zone
 * change also logs the new local zone with its current UTC offset.
 */
using Android.App;
using Android.Content;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Logging;
using System;
using System.Reflection;
using Java.Lang;

namespace PatientApp.Droid.BroadcastReceivers
{
    [Android.Content.BroadcastReceiver(Name = "com.cytebex.crm.receivers.clock",
   Enabled = true,
   Exported = false)]
    [Android.App.IntentFilter(new System.String[] { "android.intent.action.TIME_SET", "android.intent.action.TIMEZONE_CHANGED" })]
    public class ClockReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            Log.Verify(LogEnum.CLOCK, MethodBase.GetCurrentMethod());
            // TIME_SET takes no branch and is recorded only by the Verify call above.
            if (intent.Action == "android.intent.action.TIMEZONE_CHANGED")
            {
                string sOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).ToString();
                // Produces text such as StandardName[DisplayName] (05:30:00), since TimeSpan's
                // default formatting renders a +5:30 offset as 05:30:00.
                string sTimeZone = TimeZoneInfo.Local.StandardName + "[" + TimeZoneInfo.Local.DisplayName + "] (" + sOffset + ")";
                Log.Info(LogEnum.TIME, MethodBase.GetCurrentMethod(), sTimeZone);
            }
        }
    }
}

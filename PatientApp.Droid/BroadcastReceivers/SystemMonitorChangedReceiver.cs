/*
 * Logs device shutdown and network-related broadcasts. A shutdown records whether only user space
 * is going down. Any other action is logged by name, and on Android N and later a Wi-Fi state
 * change also logs the new state and reads the current signal strength from the system monitor.
 */
using Android.Content;
using Android.Net.Wifi;
using Android.OS;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.SystemMonitor;
using System;
using System.Reflection;
using Android.Net;
using Android.Net.Wifi.P2p;
using Application = Android.App.Application;
using Java.Lang;

namespace PatientApp.Droid.BroadcastReceivers
{
    public class SystemMonitorChangedReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action.Equals(Intent.ActionShutdown))
            {
                // Falls back to "false" when the extras are absent, the key is missing or its
                // value is null, so the log always gets a value.
                string sUserSpaceMessage = (intent.Extras != null &&
                                            intent.Extras.ContainsKey("android.intent.extra.SHUTDOWN_USERSPACE_ONLY") &&
                                            intent.Extras.Get("android.intent.extra.SHUTDOWN_USERSPACE_ONLY") != null) ?
                                            intent.Extras.Get("android.intent.extra.SHUTDOWN_USERSPACE_ONLY").ToString() : "false";

                Log.Info(LogEnum.DEVICE, MethodBase.GetCurrentMethod(), sUserSpaceMessage);
            }
            else
            {
                Log.Info(LogEnum.NETWORKING, MethodBase.GetCurrentMethod(), intent.Action);

                if (Build.VERSION.SdkInt >= BuildVersionCodes.N)
                {
                    if (intent.Action == "android.net.wifi.WIFI_STATE_CHANGED")
                    {
                        // -1 marks a missing state extra, distinct from the WifiManager state
                        // constants, which are all non-negative.
                        int state = intent.GetIntExtra(WifiManager.ExtraWifiState, -1);
                        Log.Info(LogEnum.WIFI, MethodBase.GetCurrentMethod(), state);

                        int iSignalStrength = (int)ServiceUtil.Get<ISystemMonitor>().GetWiFiSignalStrength;
                    }
                }
            }
        }
    }
}

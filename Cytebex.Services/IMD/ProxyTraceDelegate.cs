/*
 * Writes library trace lines to the app log, but drops device-found lines that arrive within five
 * seconds of the last one logged.
 */
using Cytebex.Services.Platform.Logging;
using System;

namespace Cytebex.Services.IMD
{
    /// <summary>
    /// An Android-specific ProxyTraceDelegate that will write logs manually.
    /// </summary>
    internal class ProxyTraceDelegate : DordaTec.TraceListenerDelegate
    {
        private DateTimeOffset lastDeviceFoundMessage = default(DateTimeOffset);
        private const string DeviceFoundMessage = "( INFO) (DM).onDeviceFound SerialNum=";
        private const int DeviceFoundMessageBlankingPeriod = 5;

        public void writeLog(string message)
        {
            if (message.StartsWith(DeviceFoundMessage))
            {
                // Example with device-found lines at 0 s, 2 s and 6 s. The first is logged because
                // the default timestamp lies far in the past, and the second is dropped. The third
                // passes, since 6 minus 0 is not under 5; dropped lines do not move the window.
                if (DateTimeOffset.UtcNow.Subtract(lastDeviceFoundMessage).TotalSeconds < DeviceFoundMessageBlankingPeriod)
                {
                    return;
                }
                lastDeviceFoundMessage = DateTimeOffset.UtcNow;
            }
            Log.Info(default(LogEnum), null, "writeLog", "BCP", args: message);
        }
    }
}

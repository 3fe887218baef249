/*
 * Logs an intercepted unhandled exception as an error, then flushes the listeners of the logger
 * named "app" so that buffered entries are written out.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Logging;

namespace PatientApp.Logging
{
    [ExcludeFromCodeCoverage]
    public static class UnhandledExceptionReporter
    {
        public static void Report(System.Exception exception)
        {
            Log.Error($"Unhandled exception intercepted: '{exception.Message}'", exception);

            var appLogger = ServiceUtil.Get<ILogging>().FindLogger("app");
            foreach (var traceListener in appLogger.Listeners)
            {
                // Only listeners that derive from TraceListener are flushed; other items in the
                // collection are skipped.
                if (traceListener is TraceListener listener)
                {
                    listener.Flush();
                }
            }
        }
    }
}

/*
 * Telemetry contract that takes an instrumentation key, tracks traces, events, page views and
 * exceptions with optional properties and metrics, and sends traces on demand.
 */
using Cytebex.Services.Platform.Logging;
using System;
using System.Collections.Generic;

namespace Cytebex.Services.Platform.Azure
{
    public interface IInsights
	{
        void SetInstrumentationKey(string instrumentationKey);
        bool TrackTrace(string message, LogLevel level = LogLevel.Info, IDictionary<string, string> properties = null);
        void TrackEvent(string name, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null);
        void TrackPageView(string pageName, IDictionary<string, string> properties = null);
        void TrackException(Exception exception, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null);
        /// <summary>
        /// Returns a list of ints, the same shape that SyncTelemetryChannel.Send() returns as the
        /// indices of rejected items.
        /// </summary>
        List<int> SendTraces();
    }
}

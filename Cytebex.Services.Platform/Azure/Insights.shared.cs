using System;
using System.Collections.Generic;
using System.Linq;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Data;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.ApplicationInsights.Extensibility.Implementation.Tracing;

namespace Cytebex.Services.Platform.Azure
{

    public class Insights : IInsights
    {
        #region Member Variables

        private SyncTelemetryChannel telemetryChannel;
        private TelemetryClient telemetryClient;
        private DiagnosticsTelemetryModule diagnosticsModule;

        #endregion

        /// <summary>
        /// Changes the process-wide TelemetryConfiguration.Active, so building a second Insights
        /// replaces the channel used by every client on that configuration.
        /// </summary>
        public Insights()
        {
            // If you don't have network access then the SDK will block all other http requests with a network extension in Android.
            telemetryChannel = new SyncTelemetryChannel();
            telemetryChannel.DeveloperMode = false;

            // Disable the diagnostics heartbeat
            diagnosticsModule = new DiagnosticsTelemetryModule();
            diagnosticsModule.IsHeartbeatEnabled = false;
            // Initialized before the channel is swapped, so the module sees the configuration as
            // it was at that moment.
            diagnosticsModule.Initialize(TelemetryConfiguration.Active);

            // Setup the telemetry configuration
            TelemetryConfiguration.Active.TelemetryChannel = telemetryChannel;
            TelemetryDebugWriter.IsTracingDisabled = true;
            telemetryClient = new TelemetryClient(TelemetryConfiguration.Active);

            // These device, user and session fields are cleared and the IP is zeroed so that
            // telemetry does not identify the device or the user.
            telemetryClient.Context.Device.OperatingSystem = null;
            telemetryClient.Context.Device.Model = null;
            telemetryClient.Context.Device.Type = null;
            telemetryClient.Context.Location.Ip = "0.0.0.0";
            telemetryClient.Context.Session.Id = null;
            telemetryClient.Context.Component.Version = null;
            telemetryClient.Context.User.Id = null;
            telemetryClient.Context.Device.Id = null;
        }

        /// <summary>
        /// Set the iKey at runtime to the Application Insights environment
        /// </summary>
        /// <param name="instrumentationKey"></param>
        public void SetInstrumentationKey(string instrumentationKey)
        {
            // Null leaves the current key in place; an empty string is passed through unchanged.
            if (instrumentationKey != null)
            {
                TelemetryConfiguration.Active.InstrumentationKey = instrumentationKey;
            }
        }

        /// <summary>
        /// Tracks an event for Application Insights.
        /// </summary>
        /// <param name="name">An event name e.g. "Created Appointment"</param>
        /// <param name="properties">A collection of optional key-value properties</param>
        /// <param name="metrics">A collection of optional key-value pairs</param>
        public void TrackEvent(string name, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
        {
            // Sending is done off the caller's thread, so a slow network does not block the UI.
            TaskUtil.FireAndForget(() =>
            {
                try
                {
                    // Adds the "e" marker to the caller's dictionary itself, so the caller sees it
                    // afterwards.
                    properties = AddExplicitCallProperty(properties);
                    telemetryClient.TrackEvent(name, properties, metrics);
                }
                catch (Exception ex)
                {
                    ExceptionHandler(ex);
                }
            });
        }

        /// <summary>
        /// Tracks a page/view event for Application Insights.
        /// </summary>
        /// <param name="pageName">An event name e.g. "iOS/SLM/SLMDashboard"</param>
        /// <param name="properties">A collection of optional key-value properties</param>
        public void TrackPageView(string pageName, IDictionary<string, string> properties = null)
        {
            TaskUtil.FireAndForget(() =>
            {
                try
                {
                    properties = AddExplicitCallProperty(properties);
                    var pageview = new PageViewTelemetry(pageName);
                    if (properties != null && properties.Count > 0)
                    {
                        foreach (KeyValuePair<String, String> keyValuePair in properties)
                        {
                            // Null or empty keys are skipped so that one bad entry does not fail
                            // the whole page view.
                            if (string.IsNullOrEmpty(keyValuePair.Key))
                                continue;

                            // Properties already in the telemetry context take precedence over
                            // caller values.
                            if (!pageview.Context.Properties.ContainsKey(keyValuePair.Key))
                            {
                                pageview.Context.Properties[keyValuePair.Key] = keyValuePair.Value;
                            }
                        }
                    }
                    telemetryClient.TrackPageView(pageview);
                }
                catch (Exception ex)
                {
                    ExceptionHandler(ex);
                }
            });
        }

        /// <summary>
        /// Track exception for Application Insights.
        /// </summary>
        /// <param name="exception">The exception to track</param>
        /// <param name="properties">A collection of optional key-value properties</param>
        /// <param name="metrics">A collection of optional key-value pairs</param>
        public void TrackException(Exception exception, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
        {
            TaskUtil.FireAndForget(() =>
            {
                try
                {
                    properties = AddExplicitCallProperty(properties);
                    telemetryClient.TrackException(exception, properties, metrics);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Runs on the caller's thread, does not add the "e" marker, and ignores level. Returns
        /// false only when the client threw.
        /// </summary>
        public bool TrackTrace(string message, LogLevel level = LogLevel.Info, IDictionary<string, string> properties = null)
        {
            try
            {
                telemetryClient.TrackTrace(message, properties);
            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null when the channel is missing or Send throws.
        /// </summary>
        public List<int> SendTraces()
        {
            List<int> recs = null;
            if (telemetryChannel != null)
            {
                try
                {
                    recs = telemetryChannel.Send();
                }
                catch (Exception ex)
                {
                    Log.Error(LogEnum.P0408, ex, args: new object[] { telemetryChannel.TelemetryBuffer.Count });
                }
                finally
                {
                    // The buffer is cleared even after a failed send, so those items are lost
                    // rather than retried.
                    telemetryChannel.TelemetryBuffer.Clear();
                }
            }
            return recs;
        }

        private IDictionary<string, string> AddExplicitCallProperty(IDictionary<string, string> properties)
        {
            if (properties == null)
            {
                properties = new Dictionary<string, string>();
            }
            properties["e"] = "y";
            return properties;
        }

        private void ExceptionHandler(Exception ex)
        {
            // Covers a failure that happens before the client exists, where the DAO path below
            // would not be useful.
            if (ex is NullReferenceException && telemetryClient == null)
            {
                Log.Error(LogEnum.P0116, ex);
                return;
            }

            var systemDAO = Repository.Get<ISystemDAO>();

            string[] expectedStrings =
            {
                "Field 'time' on type 'Envelope' is newer than the allowed max date", // This is a common exception thrown by App Insights for some reason.
                "Network is unreachable", // caused by no network. This is only an opportunity to detect when the network becomes available again.
                "Network subsystem is down", // throws this on Android emulator
            };

            // Matched by substring of the message, so a change in the SDK's wording falls back to
            // the error log.
            if (expectedStrings.Any(expected => ex.Message.Contains(expected)))
            {
                // Asks for the connectivity status to be rechecked, presumably so a restored
                // network is detected.
                ServiceUtil.Get<IConfiguration>().GetConnectivityStatus(true);
                systemDAO.SystemData.AppInsightsCounter++;
                // The counter is kept in memory and saved only every 100 expected errors, for
                // example at 100 and 200, so up to 99 increments can be lost on exit.
                if (systemDAO.SystemData.AppInsightsCounter % 100 == 0)
                {
                    systemDAO.Save();
                }
            }
            else
            {
                Log.Error(LogEnum.P0117, ex);
            }
        }
    }
}

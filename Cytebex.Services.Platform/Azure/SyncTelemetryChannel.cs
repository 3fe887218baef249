/*
 * Synchronous Application Insights channel that routes each item by marker keys on its context
 * properties. Items carrying the batched key lose both markers and wait in TelemetryBuffer. Items
 * carrying only the explicit key are posted at once, and the parameterless Send posts the whole
 * buffer. Both paths end in SendTelemetry, which blocks on the HTTP upload and returns rejected
 * item indices or throws.
 */
using Cytebex.Services.Platform.Azure.Json;
using Cytebex.Services.Platform.Common;
using Cytebex.Services.Platform.Logging;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Cytebex.Services.Platform.Azure
{
    internal class SyncTelemetryChannel : ITelemetryChannel
    {
        // The ingestion endpoint of the SDK's connection string (APPLICATIONINSIGHTS_CONNECTION_STRING), else dc.services.visualstudio.com.
        private readonly Uri endpoint = new Uri(TelemetryConfiguration.Active.EndpointContainer.Ingestion, "v2/track");

        /// <summary>
        /// Filled only by Send(ITelemetry) for batched items; Send() serializes the list as is and
        /// removes nothing from it.
        /// </summary>
        public List<ITelemetry> TelemetryBuffer { get; set; } = new List<ITelemetry>();

        public bool? DeveloperMode { get; set; }

        public string EndpointAddress { get; set; } // not used

        public void Send(ITelemetry telemetry)
        {
            // The batched key wins when both keys are present, and an item with neither key passes
            // both branches and is dropped.
            if (telemetry?.Context?.Properties?.ContainsKey(AzureConstants.BatchedTransmissionPropertyName) is true)
            {
                // Is a batch transmission item, so buffer it for sending later
                telemetry.Context.Properties.Remove(AzureConstants.BatchedTransmissionPropertyName);
                // Both markers are removed before buffering so they are not serialized with the
                // item; the explicit path below leaves its marker in place.
                telemetry.Context.Properties.Remove(AzureConstants.ExplicitTransmissionPropertyName);
                TelemetryBuffer.Add(telemetry);
            }
            else if (telemetry?.Context?.Properties != null && telemetry.Context.Properties.ContainsKey(AzureConstants.ExplicitTransmissionPropertyName))
            {
                // is an explicit transmission request, so send this item right away.
                byte[] json = null;
                if (telemetry != null)
                {
                    var items = new List<ITelemetry>();
                    items.Add(telemetry);
                    // Wrapping the single item in a list gives the same serialized form as a
                    // buffer upload.
                    json = Microsoft.ApplicationInsights.Extensibility.Implementation.JsonSerializer.Serialize(items);
                }

                SendTelemetry(json);
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
        }

        /// <inheritdoc />
        public void Flush()
        {
        }

        public List<int> Send()
        {
            byte[] json = null;
            // An empty or null buffer leaves json null, so calling Send() with nothing buffered
            // throws in SendTelemetry.
            if (TelemetryBuffer != null && TelemetryBuffer.Any())
            {
                json = Microsoft.ApplicationInsights.Extensibility.Implementation.JsonSerializer.Serialize(TelemetryBuffer);
            }

            return SendTelemetry(json);
        }

        private List<int> SendTelemetry(byte[] jsonContentBytes)
        {
            List<int> errorList = null;
            if (jsonContentBytes != null)
            {
                var transmission = new Transmission(endpoint, jsonContentBytes, "application/x-json-stream", Microsoft.ApplicationInsights.Extensibility.Implementation.JsonSerializer.CompressionType);
                // Blocks the calling thread until the upload finishes; GetResult rethrows the
                // failure's own exception rather than an AggregateException.
                var response = transmission.SendAsync().GetAwaiter().GetResult();

                if (response is null)
                {
                    throw new WebException($"Failed to send App Insights log telemety, response is null");
                }

                // Any 2xx code counts as accepted, because Ambiguous is 300. For example, 200
                // returns an empty list, and 206 with errors at indices 1 and 4 returns [1, 4].
                if (response?.StatusCode >= (int)HttpStatusCode.OK && response.StatusCode < (int)HttpStatusCode.Ambiguous)
                {
                    errorList = new List<int>();
                    if (response.StatusCode == (int)HttpStatusCode.PartialContent && !string.IsNullOrEmpty(response.Content))
                    {
                        var partialResponse = JsonConvert.DeserializeObject<InsightsTelemetryResponse>(response.Content);
                        foreach (var item in partialResponse.Errors)
                        {
                            errorList.Add(item.Index);
                        }
                    }
                }
                else
                {
                    throw new WebException($"Failed to send App Insights log telemety [StatusCode={response.StatusCode}]");
                }
            }
            else
            {
                // Only reached from Send() with an empty buffer, since the explicit path always
                // serializes one item.
                throw new Exception("No telemetry data to send");
            }

            // Never null: every path either throws or returns a list, which is empty when all
            // items were accepted.
            return errorList;
        }
    }
}

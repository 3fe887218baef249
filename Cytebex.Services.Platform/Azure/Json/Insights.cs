using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cytebex.Services.Platform.Azure.Json
{
    /// <summary>
    /// Contains the response back from the backend service for a "206 Partial Failure" http response.
    /// </summary>
    public class InsightsTelemetryResponse
    {
        /// <summary>
        /// Newtonsoft.Json needs this parameterless constructor to build the object from a 206
        /// reply body.
        /// </summary>
        public InsightsTelemetryResponse()
        {
        }

        /// <summary>
        /// Gets or sets the ItemsReceived property.
        /// </summary>
        [JsonProperty(PropertyName = "itemsReceived")]
        public int ItemsReceived { get; set; }

        /// <summary>
        /// Gets or sets the ItemsAccepted property.
        /// </summary>
        [JsonProperty(PropertyName = "itemsAccepted")]
        public int ItemsAccepted { get; set; }

        /// <summary>
        /// Gets or sets the Errors property.
        /// </summary>
        [JsonProperty(PropertyName = "errors")]
        public List<Error> Errors { get; set; }
    }

    /// <summary>
    /// Used as a general error response for a bad call to the backend service.
    /// </summary>
    public class Error
    {
        /// <summary>
        /// Index gives the position of the rejected item in the sent array, and
        /// SyncTelemetryChannel returns it to its caller.
        /// </summary>
        public Error()
        {
        }

        /// <summary>
        /// Gets or sets the Index property.
        /// </summary>
        [JsonProperty(PropertyName = "index")]
        public int Index { get; set; }

        /// <summary>
        /// Gets or sets the StatusCode property.
        /// </summary>
        [JsonProperty(PropertyName = "statusCode")]
        public int StatusCode { get; set; }

        /// <summary>
        /// Gets or sets the ErrorMessage property.
        /// </summary>
        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }
    }
}

using System;
using Newtonsoft.Json;

namespace PatientApp.Data
{
    /// <summary>
    /// The phone's Azure identity, filled from the registration reply.
    /// </summary>
    public class AzureData : IAzureData
    {
        /// <summary>
        /// Gets or sets the IoT hub host name.
        /// </summary>
        [JsonProperty(PropertyName = "hostname")]
        public string Hostname { get; set; }

        /// <summary>
        /// Gets or sets the id of the phone in Azure.
        /// </summary>
        [JsonProperty(PropertyName = "azureId")]
        public string AzureId { get; set; }

        /// <summary>
        /// Gets or sets the IoT hub device key.
        /// </summary>
        [JsonProperty(PropertyName = "deviceKey")]
        public string DeviceKey { get; set; }

        /// <summary>
        /// Gets or sets the IoT hub connection string.
        /// </summary>
        [JsonProperty(PropertyName = "ioTHubConnectionString")]
        public string IoTHubConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the instrumentation key for AppInsights.
        /// </summary>
        [JsonProperty(PropertyName = "instrumentationKey")]
        public string InstrumentationKey { get; set; }

        /// <summary>
        /// Gets or sets the notification hub name.
        /// </summary>
        [JsonProperty(PropertyName = "notificationHubName")]
        public string NotificationHubName { get; set; }

        /// <summary>
        /// Gets or sets the notification hub listen connection string.
        /// </summary>
        [JsonProperty(PropertyName = "notificationHubConnectionString")]
        public string NotificationHubConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the notification hub templates.
        /// </summary>
        [JsonProperty(PropertyName = "notificationHubTemplates")]
        public RegistrationTemplate[] NotificationHubTemplates { get; set; }

        /// <summary>
        /// Gets or sets the time of the last successful log upload.
        /// </summary>
        [JsonProperty(PropertyName = "lastSuccessfulLogUpload")]
        public DateTimeOffset LastSuccessfulLogUpload { get; set; }
    }
}

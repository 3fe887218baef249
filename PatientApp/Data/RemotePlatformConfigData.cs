using Cytebex.Config;
using Cytebex.Services.Platform.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PatientApp.Data
{
    /// <summary>
    /// ThirdParty platform configuration information sent to the app on startup.
    /// </summary>
    public class RemotePlatformConfigData : IRemotePlatformConfigData
    {
        /// <summary>
        /// Gets or sets the IOT hub connection string.
        /// </summary>
        /// <value>The iot hub connection string.</value>
        [JsonProperty(PropertyName = "connectionString")]
        public string IoTHubConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the instrumentation key for AppInsights.
        /// </summary>
        /// <value>The instrumentation key.</value>
        [JsonProperty(PropertyName = "iKey")]
        public string InstrumentationKey { get; set; }

        /// <summary>
        /// Gets or sets the Connectivity check timeout.
        /// </summary>
        /// <value>The Connectivity check timeout.</value>
        [JsonProperty(PropertyName = "connectivityCheckTimeout")]
        public int? ConnectivityCheckTimeout { get; set; }

        /// <summary>
        /// Gets or sets the Connectivity check URI.
        /// </summary>
        /// <value>The Connectivity check URI.</value>
        [JsonProperty(PropertyName = "connectivityCheckURI")]
        public string ConnectivityCheckURI { get; set; } = ConfigurationManager.SharedInstance.GetConfigurations().ConnectivityCheckURI;

        /// <summary>
        /// Gets or sets the Connectivity check retry count.
        /// </summary>
        /// <value>The Connectivity check retry count.</value>
        [JsonProperty(PropertyName = "connectivityCheckRetryCount")]
        public int? ConnectivityCheckRetryCount { get; set; }

        /// <summary>
        /// Gets or sets the Http ping initial delay.
        /// </summary>
        /// <value>The Http ping initial delay.</value>
        [JsonProperty(PropertyName = "hTTPPingInitialDelay")]
        public int? HTTPPingInitialDelay { get; set; }

        /// <summary>
        /// Gets or sets the Http request retry count.
        /// </summary>
        /// <value>The Http request retry count.</value>
        [JsonProperty(PropertyName = "hTTPRequestRetryCount")]
        public int? HTTPRequestRetryCount { get; set; }

        /// <summary>
        /// Gets or sets the min available storage.
        /// </summary>
        /// <value>The min available storage.</value>
        [JsonProperty(PropertyName = "minAvailableStorage")]
        public int? MinAvailableStorage { get; set; }

        /// <summary>
        /// Gets or sets the azure configuration information.
        /// </summary>
        /// <value>The azure config.</value>
        [JsonProperty(PropertyName = "azureConfig")]
        public AzureConfig AzureConfig { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.RemotePlatformConfigData"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.RemotePlatformConfigData"/>.</returns>
        public override string ToString()
        {
            // The key names for the connectivity, HTTP, storage and azureConfig settings match
            // those in RemoteConfigData, so the same JSON fields fill either class. The output
            // stays on one line, with unset nullable settings shown as null.
            return $"{GetType()}=" + JObject.FromObject(this).ToString(Formatting.None);
        }
    }
}

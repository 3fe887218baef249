using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PatientApp.Data;

namespace PatientApp.Cloud
{
    /// <summary>
    /// Represents the data that is provided in a response to a PhoneProfileRequest
    /// </summary>
    public class PhoneProfileResponse
    {
        [JsonProperty("azureData")]
        public AzureData AzureData { get; set; }

        [JsonProperty("remoteConfigData")]
        public RemoteConfigData RemoteConfigData { get; set; }

        /// <summary>
        /// Logs the whole response as indented JSON under the cloud's field names. A section that
        /// was not received shows as null.
        /// </summary>
        public override string ToString()
        {
            JObject resp = JObject.FromObject(this);
            return resp.ToString(); 
        }
    }
}

using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// Message that contains device scripts
    /// </summary>
    public class StaticScriptsUpdateMessage
    {
        // SIGNATURE
        [JsonProperty("signature")]
        public string Signature { get; set; }

        // DEVICE SCRIPTS
        [JsonProperty("devicescripts")]
        public string DeviceScripts { get; set; }
    }
}

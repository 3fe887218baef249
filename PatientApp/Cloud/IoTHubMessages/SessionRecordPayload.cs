using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// Information of a session record plus the record itself
    /// </summary>
    public class SessionRecordPayload : SessionRecordAvailable
    {
        /// <summary>
        /// Type of information contained in this message
        /// </summary>
        [JsonProperty("type")]
        public override string Type => "sessionRecordPayload";

        /// <summary>
        /// Base64 encoded session record
        /// </summary>
        [JsonProperty("payload")]
        public string Payload { get; set; }
    }
}

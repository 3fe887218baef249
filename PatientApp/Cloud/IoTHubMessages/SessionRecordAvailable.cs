using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// Information about a session record         
    /// </summary>
    public class SessionRecordAvailable : AppLifeEvent
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SessionRecordAvailable()
        {
            // Type is virtual, so a SessionRecordPayload logs sessionRecordPayload here. AppTime
            // has already been set by the base initializer.
            Log.Verify(LogEnum.CloudH3, null, Type, AppTime);
        }
        
        /// <summary>
        /// Type of data used in message
        /// </summary>
        [JsonProperty("type")]
        public override string Type => "sessionRecordAvailable";
        
        /// <summary>
        /// Name of the file that contains the session record
        /// </summary>
        [JsonProperty("fileName")]
        public string FileName { get; set; }

        /// <summary>
        /// Pairing status of the App to the IMD
        /// </summary>
        [JsonProperty("workflowId")]
        public int WorlkflowId { get; set; }
        
        /// <summary>
        /// REpresents the typeo of files that are being transmitted
        /// </summary>
        [JsonProperty("payloadLabel")]
        public string PayloadLabel { get; set; }
        
        /// <summary>
        /// Session record identifier
        /// </summary>
        [JsonProperty("recordId")]
        public string RecordId { get; set; }
        
        /// <summary>
        /// For TC1 - 5/2019 they needed a flag to "toggle" the FileArtifacts field in the Cosmos DB.
        /// </summary>
        [JsonProperty("lastSection")]
        public bool LastSection { get; set; }
        
        /// <summary>
        /// Number of section of the Session record. One file can have more than one section inside (this can change
        /// in the future)
        /// </summary>
        [JsonProperty("section")]
        public int Section { get; set; }
        
        /// <summary>
        /// Key for transmission, limited by BLE sizes with 16-byte alignment
        /// </summary>
        [JsonProperty("transmissionKey")]
        public string TransmissionKey { get; set; }
        
        /// <summary>
        /// Seed for transmission key
        /// </summary>
        [JsonProperty("randomSeed")]
        public string RandomSeed { get; set; }
        
        /// <summary>
        /// Hash value of the Payload
        /// </summary>
        [JsonProperty("payloadHashValue")]
        public string PayloadHashValue { get; set; }
        
        /// <summary>
        /// Key coming from a phone to connect via Azure
        /// </summary>
        [JsonProperty("patientAppIdentityRecord")]
        public string PatientAppIdentityRecord { get; set; }

        /// <summary>
        /// Formatting.None keeps the output on one line, under the JSON field names.
        /// JObject.FromObject uses the runtime type, so a SessionRecordPayload, which inherits this
        /// method, also prints its own type and payload fields.
        /// </summary>
        public override string ToString()
        {
            return JObject.FromObject(this).ToString(Formatting.None);
        }
    }
}

using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// Message with a session record receipt               
    /// </summary>
    public class SessionRecordReceiptMessage                    
    {
        /// <summary>
        /// Signature assigned to a Content object
        /// </summary>
        [JsonProperty("signature")]
        public string Signature { get; set; }
        
        /// <summary>
        /// Session record identifier
        /// </summary>
        [JsonProperty("recordId")]
        public string RecordId { get; set; }
    }
}

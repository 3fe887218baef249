using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// Sent after the auth cloud function handler on the cloud has successfully processed a SessionRecordPayload
    /// </summary>
    public class SessionRecordReceiptAck : AppLifeEvent
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SessionRecordReceiptAck()
        {
            // Logs the type and AppTime. Base initializers have already run, so AppTime holds the
            // creation time in Unix milliseconds.
            Log.Verify(LogEnum.CloudH3, null, Type, AppTime);
        }
        
        /// <summary>
        /// Type of message
        /// </summary>
        [JsonProperty("type")]
        public override string Type => "sessionRecordReceiptAck";
        
        /// <summary>
        /// Identifier of record
        /// </summary>
        [JsonProperty("recordId")]
        public string RecordId { get; set; }
    }
}

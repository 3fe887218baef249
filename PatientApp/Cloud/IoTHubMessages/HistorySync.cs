using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// Message to tell the backend the most-recent 
    /// history table_id in the relationship table which
    /// has been successfully transmitted to the backend.
    /// </summary>
    public class HistorySync : AppLifeEvent
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public HistorySync()
        {
            // Logs the message type and creation time. Base initializers have run, so AppTime
            // already holds the creation time in Unix milliseconds.
            Log.Verify(LogEnum.CloudH3, null, Type, AppTime);
        }

        /// <summary>
        /// Type of message
        /// </summary>
        [JsonProperty("type")]
        public override string Type => "historySync"; 
        
        /// <summary>
        /// To know the relationship from the history record
        /// </summary>
        [JsonProperty("userRecordId")]
        public string UserRecordId { get; set; }
    }
}

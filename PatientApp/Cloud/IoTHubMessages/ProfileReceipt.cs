using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// Profile receiptInformation
    /// </summary>
    public class ProfileReceipt : AppLifeEvent
    {
        /// <summary>
        /// Type of message
        /// </summary>
        [JsonProperty("type")]
        public override string Type => "profileReceipt";

        /// <summary>
        /// Id of the workflow
        /// </summary>
        [JsonProperty("workflowId")]
        public int WorkflowId { get; set; }

        /// <summary>
        /// Version of the contents of a message
        /// </summary>
        [JsonProperty("contentVersion")]
        public int ContentVersion { get; set; }

        /// <summary>
        /// Result of the profile transmission and setup
        /// </summary>
        [JsonProperty("result")]
        public int Result => (int) ResultCode;
        
        /// <summary>
        /// result message
        /// </summary>
        [JsonProperty("resultDescription")]
        public string ResultDescription => ResultCode.ToString();
        
        /// <summary>
        /// Has no constructor, so creating this receipt is not logged. ResultCode is sent only as
        /// result (number) and resultDescription (name).
        /// </summary>
        [JsonIgnore]
        public ResultCode ResultCode { get; set; }
    }
}

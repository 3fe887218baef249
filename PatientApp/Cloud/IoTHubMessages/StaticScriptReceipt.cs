using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// Information about the setup of the StaticScriot
    /// </summary>
    public class StaticScriptReceipt : AppLifeEvent
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public StaticScriptReceipt()
        {
            // Logs the type and AppTime when the receipt is created. AppTime is already set at
            // this point.
            Log.Verify(LogEnum.CloudH3, null, Type, AppTime);
        }

        /// <summary>
        /// Type of message
        /// </summary>
        [JsonProperty("type")]
        public override string Type => "staticScriptReceipt";
        
        /// <summary>
        /// Version of contents
        /// </summary>
        [JsonProperty("contentVersion")]
        public int ContentVersion { get; set; }

        /// <summary>
        /// Result as int
        /// </summary>
        [JsonProperty("result")]
        public int Result => (int) ResultCode;
        
        /// <summary>
        /// Description of the results
        /// </summary>
        [JsonProperty("resultDescription")]
        public string ResultDescription => ResultCode.ToString();
        
        /// <summary>
        /// Identifier for this transmission of the message. If its not the same as before, notifications will not be processed
        /// </summary>
        [JsonProperty("cloudVerificationId")]
        public string cloudVerificationId { get; set; }
        
        /// <summary>
        /// Not serialized. It is sent as result (its number) and resultDescription (its name), so
        /// renumbering or renaming members changes what the cloud receives.
        /// </summary>
        [JsonIgnore]
        public ResultCode ResultCode { get; set; }
    }
}

using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// Description of the Parameter
    /// </summary>
    public class GlobalParameter
    {
        /// <summary>
        /// Type of param
        /// </summary>
        [JsonProperty("paramType")]
        public string ParamType { get; set; }

        /// <summary>
        /// Version of contents
        /// </summary>
        [JsonProperty("contentVersion")]
        public int ContentVersion { get; set; }

        /// <summary>
        /// Result as an int
        /// </summary>
        [JsonProperty("result")]
        public int Result => (int) ResultCode;
        
        /// <summary>
        /// Description of results
        /// </summary>
        [JsonProperty("resultDescription")]
        public string ResultDescription => ResultCode.ToString();
        
        /// <summary>
        /// Sent only as result (the enum's number) and resultDescription (its name). Renumbering or
        /// renaming members changes both.
        /// </summary>
        [JsonIgnore]
        public ResultCode ResultCode { get; set; }
    }
}

using System;
using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// Status of App after it has been set up
    /// </summary>
    public class AppSetupStatus : AppLifeEvent
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AppSetupStatus()
        {
            // Base initializers have already run, so AppTime here holds the creation time in Unix
            // milliseconds.
            Log.Verify(LogEnum.CloudH3, null, Type, AppTime);
        }
        
        /// <summary>
        /// Type of message
        /// </summary>
        [JsonProperty("type")]
        public override string Type => "appSetupStatus";
        
        /// <summary>
        /// Version of app
        /// </summary>
        [JsonProperty("appVersion")]
        public string AppVersion { get; set; }

        /// <summary>
        /// Result of app setup
        /// </summary>
        [JsonProperty("result")]
        public int Result => (int) ResultCode;
        
        /// <summary>
        /// Description of results
        /// </summary>
        [JsonProperty("resultDescription")]
        public string ResultDescription => ResultCode.ToString();
        
        /// <summary>
        /// Not sent itself. It goes out as the numeric result plus its enum name in
        /// resultDescription, so renaming an enum member changes the wire text.
        /// </summary>
        [JsonIgnore]
        public ResultCode ResultCode { get; set; }

    }
}

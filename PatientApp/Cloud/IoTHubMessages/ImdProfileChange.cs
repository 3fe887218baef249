using System;
using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// Information of the IMD device with which we have created a bond
    /// </summary>
    public class ImdProfileChange : AppLifeEvent
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ImdProfileChange()
        {
            // Logs the type and creation time. AppTime is set before this runs, and
            // deserialization later overwrites it with the received value.
            Log.Verify(LogEnum.CloudH3, null, Type, AppTime);
        }
        
        /// <summary>
        /// Type of message
        /// </summary>
        [JsonProperty("type")]
        public override string Type => "imdProfileChange";

        /// <summary>
        /// Version of application
        /// </summary>
        [JsonProperty("appVersion")]
        public string AppVersion { get; set; }

        /// <summary>
        /// Version of model
        /// </summary>
        [JsonProperty("appModel")]
        public string AppModel { get; set; }

        /// <summary>
        /// Version of device
        /// </summary>
        [JsonProperty("dimVersion")]
        public string DimVersion { get; set; }

    }
}

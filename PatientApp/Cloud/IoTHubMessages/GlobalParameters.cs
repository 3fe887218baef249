using System.Collections.Generic;
using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// Information about Global Parametesrs and their setup
    /// </summary>
    public class GlobalParameters : AppLifeEvent
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public GlobalParameters()
        {
            // Logs the message type and creation time. AppTime is already set by the base
            // initializer at this point.
            Log.Verify(LogEnum.CloudH3, null, Type, AppTime);
        }

        /// <summary>
        /// Type of message
        /// </summary>
        [JsonProperty("type")]
        public override string Type => "globalParameters";

        /// <summary>
        /// Parameters
        /// </summary>
        [JsonProperty("parameters")]
        public IEnumerable<GlobalParameter> Parameters { get; set; }
    }
}

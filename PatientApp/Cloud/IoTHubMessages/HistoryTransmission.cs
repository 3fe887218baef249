using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json;
using PatientApp.Features.History;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// History about transitions on Careseting situations
    /// </summary>
    public class HistoryTransmission : AppLifeEvent
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public HistoryTransmission()
        {
            // Logs the type and AppTime. Both are already valid here because base initializers run
            // before this body.
            Log.Verify(LogEnum.CloudH3, null, Type, AppTime);
        }

        /// <summary>
        /// Type of history
        /// </summary>
        [JsonProperty("type")]
        public override string Type => "historyTransmission";

        /// <summary>
        /// To know the device
        /// </summary>
        [JsonProperty("merlinId")]
        public string MerlinId { get; set; }

        /// <summary>
        /// Serialized as a nested object under that type's own field names.
        /// </summary>
        [JsonProperty("historyEntry")]
        public HistoryEntry HistoryEntry { get; set; }
        
    }
}

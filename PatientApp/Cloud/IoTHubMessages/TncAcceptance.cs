using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// Information if TNC has been accepted
    /// </summary>
    public class TncAcceptance : AppLifeEvent
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public TncAcceptance()
        {
            // Logs the type and AppTime. The base initializer has already set AppTime, so the
            // logged time is the creation time.
            Log.Verify(LogEnum.CloudH3, null, Type, AppTime);
        }
        
        /// <summary>
        /// Type of message
        /// </summary>
        [JsonProperty("type")]
        public override string Type => "tncAcceptance";
        
        /// <summary>
        /// Location of phone
        /// </summary>
        [JsonProperty("locale")]
        public string Locale { get; set; }
    }
}

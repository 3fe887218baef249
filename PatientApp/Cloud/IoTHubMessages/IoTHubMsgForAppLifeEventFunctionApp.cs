using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// The record ready to sent to the Azure service. The content of the message is wrapped
    /// into the contents object and assigned a signature and a partial signature.
    /// </summary>
    public class IoTHubMsgForAppLifeEventFunctionApp : IoTHubMsgWithPartialSignature
    {
        /// <summary>
        /// Hides the base Content so that the content field is read and written as a
        /// SessionRecordPayload.
        /// </summary>
        [JsonProperty("content")]
        new public SessionRecordPayload Content { get; set; }
    }
}

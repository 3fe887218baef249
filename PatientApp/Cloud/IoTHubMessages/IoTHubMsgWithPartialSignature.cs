using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// The record ready to sent to the Azure service. The content of the message is wrapped into contents object and assigned a signature and a partial signature
    /// </summary>
    public class IoTHubMsgWithPartialSignature : IoTHubMessage
    {
        /// <summary>
        /// The partial signature of the whole message content for possible verification from the cloud.
        /// </summary>
        [JsonProperty("signaturePartial")]
        public string PartialSignature { get; set; }

        /// <summary>
        /// For H3 Pilot, send another partial signature - without the payload - to apply when
        /// verifying the non-payload contents of the message.
        /// </summary>
        [JsonProperty("srwithoutpayloadsignature")]
        public string SRwithoutpayloadsignature { get; set; }
    }
}

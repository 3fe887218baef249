/*
 * Wraps an app-life event in an envelope with its encoded form, signature and cloud verification
 * id. It also builds a log string that drops the encoded copy and masks any inner payload.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PatientApp.Cloud.IoTHubMessages
{
    public class IoTHubMessage
    {
        [JsonProperty("content")]
        public IAppLifeEvent Content { get; set; }

        [JsonProperty("encodedContent")]
        public string EncodedContent { get; set;}

        [JsonProperty("signature")]
        public string Signature { get; set; }

        [JsonProperty("cloudVerificationId")]
        public string CloudVerificationId { get; set; }

        // Redact sensitive information from message
        // logging for Storing Session Records on the cloud.
        public override string ToString()
        {
           JObject message = JObject.FromObject(this);
           message.Remove("encodedContent");
           if (message.GetValue("content") is JObject innerMessageObject)
           {
             var payload =  innerMessageObject.GetValue("payload");
             // Only content objects that carry a payload key, such as a SessionRecordPayload, are
             // masked. Other content is logged unchanged.
             payload?.Replace( "replaced");
           }

           return message.ToString(Formatting.None);
        }
    }
}

/*
 * Identity record refresh message holding a timestamp and the record string. The Type constant is
 * static, so Json.NET does not serialize it.
 */
using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    public class patientAppIdentityRecordRefreshMessage
    {
        public const string Type = "patientAppIdentityRecordRefresh";
        
        [JsonProperty("ts")]
        public long Ts { get; set; }

        [JsonProperty("patientAppIdentityRecord")]
        public string PatientAppIdentityRecord { get; set; }
    }
}

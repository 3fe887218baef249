using System.Collections.Generic;
using Newtonsoft.Json;
using PatientApp.Data;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// A message that will get put into the IoT queue.
    ///  An IoTMessage is ready to be signed because all the properties it has must
    ///  be serialized and included in the signature
    /// </summary>
    public class ProfileUpdateMessage : IoTHubMessage
    {
        /// <summary>
        /// A list of profiles that have been updated.
        /// </summary>
        [JsonProperty("profiles")]
        public IEnumerable<ProfileData> Profiles { get; set; }

        /// <summary>
        /// Timestamp when the update was generated
        /// </summary>
        [JsonProperty("ts")]
        public long Ts { get; set; }

        /// <summary>
        /// For cloud support.
        /// </summary>
        [JsonProperty("cloudVerificationId")]
        public string CloudVerificationId { get; set; }
    }
}

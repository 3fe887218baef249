/*
 * A state record for device interactions, profile attempts and cached script sequences, with each
 * property mapped to a JSON name through Newtonsoft attributes. Its ToString prints the type name
 * followed by a property listing from a platform extension.
 */
using Cytebex.Services.Platform.Common.Extensions;
using Newtonsoft.Json;
using PatientApp.PIM.Data;
using System;
using System.Collections.Generic;

namespace PatientApp.Data.Objects
{
    public class PimData : IPimData
    {
        [JsonProperty(PropertyName = "mostRecentSuccessfulDeviceInteractionTimestamp")]
        public long MostRecentSuccessfulDeviceInteractionTimestamp { get; set; }
        
        [JsonProperty(PropertyName = "mostRecentDeviceInteractionStatus")]
        public bool MostRecentDeviceInteractionStatus { get; set; }
        
        [JsonProperty(PropertyName = "deviceConnectionProblemNotificationScheduled")]
        public bool DeviceConnectionProblemNotificationScheduled { get; set; }
        
        [JsonProperty(PropertyName = "lastSuccessfulLog")]
        public DateTime LastSuccessfulLog { get; set; }
        
        [JsonProperty(PropertyName = "profileAttemptCount")]
        public int AttemptCount { get; set; }

        /// <summary>
        /// The JSON name differs from the property name, so the persisted data keys this value as
        /// profileExecutionBlankingPeriodTriggered. Null means no delay timestamp is set.
        /// </summary>
        [JsonProperty(PropertyName = "profileExecutionBlankingPeriodTriggered")]
        public DateTimeOffset? AttemptDelayTimestamp { get; set; }

        #region Script Caching

        /// <summary>
        /// There is no initializer, so this and ProfileUpdateMap stay null unless they are assigned
        /// or present in the deserialized JSON.
        /// </summary>
        [JsonProperty(PropertyName = "scriptSequenceMap")]
        public Dictionary<string, IEnumerable<string>> ScriptSequenceMap { get; set; }

        #endregion


        [JsonProperty(PropertyName = "profileUpdateMap")]
        public Dictionary<int, long> ProfileUpdateMap { get; set; }


        public override string ToString()
        {
            return $"{GetType()}={this.PropertyList()}";
        }
    }
}

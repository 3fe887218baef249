/*
 * JSON model of a versioned set of device scripts. Every property is optional, so any missing key
 * leaves its property null or 0.
 */
using System.Collections.Generic;
using Cytebex.Services.Workflow.Json;
using Newtonsoft.Json;

namespace PatientApp.PIM.Profiles
{
    public class StaticDeviceScripts
    {
        [JsonProperty(PropertyName = "contentVersion")] 
        public int ContentVersion { get; set; }

        [JsonProperty(PropertyName = "sequenceMap")]
        public Dictionary<string, IEnumerable<string>> SequenceMap { get; set; }

        [JsonProperty(PropertyName = "scripts")]
        public Dictionary<string, DeviceInteractionScript> Scripts { get; set; }
    }
}

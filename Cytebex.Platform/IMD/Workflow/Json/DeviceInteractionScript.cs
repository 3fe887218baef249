/*
 * Defines JSON models for device interaction scripts: a status object with an overall completion
 * flag plus a string-to-bool map, and a script whose id, DIM version, content version and
 * instruction list are all marked Required.Always, so Json.NET rejects JSON that lacks any of
 * them. The script's ToString serializes through the same property mappings.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Cytebex.Platform.IMD.Workflow.Json
{
    public class DimScriptsExecutionStatus
    {
        [JsonProperty(PropertyName = "allScriptsCompleted")]
        public bool AllScriptsCompleted { get; set; }

        [JsonProperty(PropertyName = "scripts")]
        public Dictionary<string, bool> ScriptExecutionStatus { get; set; }
    }    
    
    public class DeviceInteractionScript
    {
        public DeviceInteractionScript()
        {
            // Starting with an empty list keeps Instructions non-null on a script built in code
            // before any instruction is assigned.
            this.Instructions = new List<Instruction>();
        }

        [JsonProperty(PropertyName = "id", Required = Required.Always)]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "dimVersion", Required = Required.Always)]
        public String DimVersion { get; set; }

        [JsonProperty(PropertyName = "contentVersion", Required = Required.Always)]
        public int ContentVersion { get; set; } = 1;

        [JsonProperty(PropertyName = "instructions", Required = Required.Always)]
        public IEnumerable<Instruction> Instructions { get; set; }

        public override String ToString()
        {
            return JObject.FromObject(this).ToString();
        }
    }
}

/*
 * Maps one script to and from JSON with Newtonsoft.Json. Its four properties are marked
 * Required.Always, so deserializing throws when any of them is absent or null. ToString renders
 * the script back as indented JSON.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Services.Workflow.Json
{
    public class DeviceInteractionScript
    {
        [JsonProperty(PropertyName = "id", Required = Required.Always)]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "contentVersion", Required = Required.Always)]
        public int ContentVersion { get; set; } = 1;

        [JsonProperty(PropertyName = "dimVersion", Required = Required.Always)]
        public string DimVersion { get; set; }

        [JsonProperty(PropertyName = "instructions", Required = Required.Always)]
        public IEnumerable<Instruction> Instructions { get; set; }

        public DeviceInteractionScript()
        {
            // An empty list ensures that a script built in code starts with no instructions
            // instead of null.
            Instructions = new List<Instruction>();
        }

        public override string ToString()
        {
            return JObject.FromObject(this).ToString();
        }
    }
}

/*
 * Profile subtype that adds a workflow flag and a script payload string. ToString writes it as
 * indented JSON, which also includes the base class version fields.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PatientApp.PIM.Profiles
{
    public class DIMScriptProfile : Profile
    {
        [JsonProperty(PropertyName = "workflowState")]
        public bool WorkflowState { get; set; }

        /// <summary>
        /// Json.NET throws while deserializing if profilePayload is missing or null.
        /// </summary>
        [JsonProperty(PropertyName = "profilePayload", Required = Required.Always)]
        public string ProfilePayload { get; set; }

        public override string ToString()
        {
            return JObject.FromObject(this).ToString();
        }

    }
}

/*
 * Base class for the profile types. Id and Name are JsonIgnore, so they are never read from or
 * written to JSON. ToString writes indented JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PatientApp.PIM.Profiles
{
    public class Profile : IProfile
    {
        [JsonIgnore]
        public int Id { get; set; }

        [JsonIgnore]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "contentVersion")]
        public int ContentVersion { get; set; }

        [JsonProperty(PropertyName = "profileSchemaVersion")]
        public float ProfileSchemaVersion { get; set; }

        public override string ToString()
        {
            return JObject.FromObject(this).ToString();
        }
    }
}

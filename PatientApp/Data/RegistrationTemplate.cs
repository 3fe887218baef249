using Cytebex.Services.Platform.Azure;
using Newtonsoft.Json;

namespace PatientApp.Data
{
    /// <summary>
    /// A notification hub template, as the registration reply gives it.
    /// </summary>
    public class RegistrationTemplate : IRegistrationTemplate
    {
        /// <summary>
        /// Gets or sets the template name.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the template body.
        /// </summary>
        [JsonProperty(PropertyName = "template")]
        public string Template { get; set; }

        /// <summary>
        /// Gets or sets whether the template receives broadcasts.
        /// </summary>
        [JsonProperty(PropertyName = "isBroadcast")]
        public bool IsBroadcast { get; set; }
    }
}

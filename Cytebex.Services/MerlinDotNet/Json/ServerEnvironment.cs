/*
 * Describes one server environment as read from JSON: a name, plain and secure URLs, a public
 * token, and the URL and token of a refresh API.
 */
using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json;

namespace Cytebex.Services.MerlinDotNet.Json
{
    public class ServerEnvironment
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "url")]
        public string Url { get; set; }

        [JsonProperty(PropertyName = "publicToken")]
        public string PublicToken { get; set; }

        [JsonProperty(PropertyName = "refreshApiUrl")]
        public string RefreshApiUrl { get; set; }

        [JsonProperty(PropertyName = "refreshApiAuthToken")]
        public string RefreshApiAuthToken { get; set; }

        /// <summary>
        /// Serialized under the all-lowercase key secureurl, unlike the camelCase keys beside it.
        /// </summary>
        [JsonProperty(PropertyName = "secureurl")]
        public string SecureUrl { get; set; }

        /// <summary>
        /// Lists all six values, tokens included, on one line, with SecureUrl placed third rather
        /// than in declaration order.
        /// </summary>
        public override string ToString() => $"ServerEnvironmentData(name={Name}, url={Url}, secureurl={SecureUrl}, publicToken={PublicToken}, refreshApiUrl={RefreshApiUrl}, refreshApiAuthToken={RefreshApiAuthToken})";
    }
}

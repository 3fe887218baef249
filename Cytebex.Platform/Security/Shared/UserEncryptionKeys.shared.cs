/*
 * Holds a user's encryption key material and record id, serialized by Newtonsoft.Json under the
 * names Line1 to Line4 instead of the property names.
 */
using Newtonsoft.Json;

namespace Cytebex.Platform.Security.Shared
{
    public class UserEncryptionKeys
    {
        [JsonProperty(PropertyName = "Line1")]
        public string? EncryptedAESKey { get; set; }
        [JsonProperty(PropertyName = "Line2")]
        public string? Randomseed { get; set; }
        [JsonProperty(PropertyName = "Line3")]
        public string? AppPublicKey { get; set; }
        [JsonProperty(PropertyName = "Line4")]
        public long UserRecordId { get; set; }

        /// <summary>
        /// The setupPublicKey argument is stored as AppPublicKey.
        /// </summary>
        public UserEncryptionKeys(string encryptedAESKey,string randomseed, string setupPublicKey, long userRecordId, string relationshipKey)
        {
            EncryptedAESKey = encryptedAESKey;
            Randomseed = randomseed;
            AppPublicKey = setupPublicKey;
            UserRecordId = userRecordId;
        }
    }
}

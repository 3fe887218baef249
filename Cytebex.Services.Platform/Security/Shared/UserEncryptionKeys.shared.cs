using Newtonsoft.Json;

namespace Cytebex.Services.Platform.Security.Shared
{
    /// <summary>
    /// Setting encryption keys and userRecordId from the call setupEncryptionKey
    /// This will be used in the Interchange Header and creating an EncryptedDataObject for any PHI
    /// </summary>
    public class UserEncryptionKeys
    {
        /// <summary>
        /// Construct the object using json deserialize mapping
        /// </summary>
        /// <param name="encryptedAESKey"></param>
        /// <param name="randomseed"></param>
        /// <param name="setupPublicKey"></param>
        /// <param name="userRecordId"></param>
        public UserEncryptionKeys(string encryptedAESKey, string randomseed, string setupPublicKey ,int userRecordId, string relationshipKey)
        {
            // The relationshipKey argument is accepted but never stored, so it does not survive
            // construction.
            EncryptedAESKey = encryptedAESKey;
            Randomseed = randomseed;
            AppPublicKey = setupPublicKey;
            UserRecordId = userRecordId;
        }
        /// <summary>
        /// The serialized names are Line1 to Line4, not the property names, so renaming a property
        /// is safe but changing these names breaks reading stored or exchanged JSON.
        /// </summary>
        [JsonProperty(PropertyName = "Line1")]
        public string EncryptedAESKey { get; set; }
        [JsonProperty(PropertyName = "Line2")]
        public string Randomseed { get; set; }
        [JsonProperty(PropertyName = "Line3")]
        public string AppPublicKey { get; set; }
        [JsonProperty(PropertyName = "Line4")]
        public int UserRecordId { get; set; }
    }
}

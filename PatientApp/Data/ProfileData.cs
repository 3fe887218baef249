using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PatientApp.PIM.Data;

namespace PatientApp.Data
{
    /// <summary>
    /// Therapy profile data.
    /// </summary>
    public class ProfileData : IProfileData, IEquatable<ProfileData>
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the content.
        /// </summary>
        /// <value>The content.</value>
        [JsonProperty(PropertyName = "content")]
        public string Content { get; set; }

        /// <summary>
        /// Equals this instance to the other instance.
        /// </summary>
        /// <returns><c>true</c>, if the identifiers are equal, <c>false</c> otherwise.</returns>
        /// <param name="other">The other object.</param>
        public bool Equals(ProfileData other)
        {
            // Only Id counts: two profiles with the same Id and different Content are equal, and
            // null is never equal. EqualityComparer<ProfileData>.Default uses this method, so
            // List.Contains, HashSet and Dictionary keys match profiles by Id.
            return other != null && Id == other.Id;
        }

        /// <summary>
        /// Serves as a hash function for a <see cref="ProfileData"/> object.
        /// Since Equals() measures id, return 0, so it will take the long route to find a match if needed.
        /// GetHashCode() must return the same value for objects considered equal.
        /// </summary> 
        /// <returns>A hash code for this instance that is suitable for use in hashing algorithms and data structures such as a hash table.</returns>
        public override int GetHashCode()
        {
            // Id is settable, so a hash built from it would change after a profile is stored in a
            // set. A constant cannot drift and still agrees with Equals for every Id.
            return 0; // reference "Equals by identity value".  since Equals() measures id return 0, so it will take the long route to find a match if needed.
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.ProfileData"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.ProfileData"/>.</returns>
        public override string ToString()
        {
            // Concatenating a JObject calls its parameterless ToString, which indents the JSON
            // over several lines. Content is printed whole.
            return $"{GetType()}=" + JObject.FromObject(this);
        }
    }
}

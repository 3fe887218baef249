/*
 * Holds profiles in a dictionary keyed by their integer Id, and every access takes a lock on this
 * instance. None of these methods calls Save, so their changes stay in memory unless something
 * else saves the register.
 */
using System.Collections.Generic;
using Cytebex.Services.Platform.Data;
using Newtonsoft.Json.Linq;
using PatientApp.PIM.Data;

namespace PatientApp.Data
{
    /// <summary>
    /// A persistent register to save instances of <see cref="ProfileData"/>
    /// </summary>
    public class ProfileDAO : Properties<Dictionary<int, ProfileData>>, IProfileDAO, IPersistantDAO
    {
        /// <inheritdoc/>
        public override string Key => "ProfileData";

        /// <inheritdoc/>
        public void AddProfile(ProfileData profileData)
        {
            lock (this)
            {
                var profileId = profileData.Id;

                // An existing Id is overwritten, so adding twice with the same Id keeps only the
                // later profile.
                if (NewObject.ContainsKey(profileId))
                {
                    NewObject[profileId] = profileData;
                }
                else
                {
                    NewObject.Add(profileId, profileData);
                }
            }
        }

        /// <inheritdoc/>
        public IProfileData GetProfile(int id)
        {
            lock (this)
            {
                // Returns null instead of throwing when the Id is unknown.
                return NewObject.TryGetValue(id, out var result) ? result : null;
            }
        }

        /// <inheritdoc/>
        public IEnumerable<IProfileData> GetAllProfiles()
        {
            lock (this)
            {
                // Returns a copy of the values, so callers can enumerate it after the lock is
                // released and do not see later changes.
                return new List<IProfileData>(NewObject.Values);
            }
        }

        /// <inheritdoc/>
        public void RemoveAllProfiles()
        {
            lock (this)
            {
                NewObject.Clear();
            }
        }

        ///<inheritdoc/>
        public override string ToString()
        {
            lock (this)
            {
                var sb = $"{GetType()}=";

                // Dictionary order is not guaranteed, so the order of profiles in this text is not
                // guaranteed either.
                foreach (var profile in NewObject.Values)
                {
                    var json = JObject.FromObject(profile);
                    sb += $"{json}";
                }

                return sb;
            }
        }
    }
}

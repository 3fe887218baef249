/*
 * Declares persistent storage of profile data, with add, lookup by integer id, listing and removal
 * of every stored profile.
 */
using Cytebex.Services.Platform.Data;
using PatientApp.Data;
using System.Collections.Generic;

namespace PatientApp.PIM.Data
{
    public interface IProfileDAO : IPersistantDAO
    {
        /// <summary>
        /// Adds take the concrete ProfileData, while reads return the IProfileData interface.
        /// </summary>
        void AddProfile(ProfileData profileData);
        IProfileData GetProfile(int id);
        IEnumerable<IProfileData> GetAllProfiles();
        void RemoveAllProfiles();
    }
}

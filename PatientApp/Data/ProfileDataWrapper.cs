using System.Collections.Generic;
using PatientApp.PIM.Data;

namespace PatientApp.Data
{
    /// <summary>
    /// Profile data wrapper.
    /// </summary>
    public class ProfileDataWrapper
    {
        /// <summary>
        /// Gets or sets the identifier of the cloud verification.
        /// </summary>
        /// <value>The identifier of the cloud verification.</value>
        public string CloudVerificationId { get; set; }

        /// <summary>
        /// Gets or sets the profiles.
        /// </summary>
        /// <value>The profiles.</value>
        public IEnumerable<ProfileData> Profiles { get; set; }

        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        /// <value>The timestamp.</value>
        public long Timestamp { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProfileDataWrapper"/> class.
        /// </summary>
        /// <param name="profiles">The profiles.</param>
        /// <param name="cloudVerificationId">The cloud verification identifier.</param>
        /// <param name="timestamp">The timestamp.</param>
        public ProfileDataWrapper(IEnumerable<ProfileData> profiles, string cloudVerificationId, long timestamp)
        {
            // The sequence is stored as passed, not copied or enumerated. A lazy query is re-run
            // each time Profiles is enumerated and sees later changes to its source. None of the
            // arguments is checked for null.
            Profiles = profiles;
            CloudVerificationId = cloudVerificationId;
            Timestamp = timestamp;
        }
    }
}

using Cytebex.Services.Platform.Common.Extensions;
using Newtonsoft.Json;
using System;

namespace PatientApp.Features.History
{
    /// <summary>
    /// Representation of a history entry.
    /// </summary>
    public class HistoryEntry : IHistoryEntry
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        [JsonProperty(PropertyName = "timestamp")]
        public DateTimeOffset Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the profile identifier.
        /// </summary>
        [JsonProperty(PropertyName = "profileId")]
        public int ProfileId { get; set; }

        /// <summary>
        /// Gets or sets if the history entry is synched with the cloud.
        /// </summary>
        [JsonProperty(PropertyName = "isSynchedWithAzure")]
        public bool IsSynchedWithAzure { get; set; }

        /// <summary>
        /// Gets or sets the status value.
        /// </summary>
        [JsonProperty(PropertyName = "status")]
        public string StatusValue { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        [JsonIgnore]
        public HistoryStatus Status
        {
            get
            {
                // Enum.TryParse is case-sensitive here and fails on a null or unrecognised
                // StatusValue. Any name or number it accepts is returned as is, so a numeric
                // string can yield an undefined value.
                if (Enum.TryParse(this.StatusValue, out HistoryStatus hsv))
                {
                    return hsv;
                }
                else
                {
                    return HistoryStatus.Pending;
                }
            }

            set
            {
                // Stores the enum name, so HistoryStatus.Pending becomes "Pending" and the getter
                // parses it back. Only this string is serialized, as "status".
                this.StatusValue = value.ToString();
            }
        }

        /// <summary>
        /// Returns the HistoryEntry object as a string.
        /// </summary>
        /// <returns>The HistoryEntry string representation.</returns>
        public override string ToString()
        {
            // The type name and the PropertyList output, joined by "=".
            return string.Format("{0}={1}", this.GetType(), this.PropertyList());
        }
    }
}

using System;
using Cytebex.Services.Platform.Common.Extensions;
using Newtonsoft.Json;
using PatientApp.PIM.Data;

namespace PatientApp.Data
{
    /// <summary>
    /// PIM event data.
    /// </summary>
    public class PIMEventData : IPIMEventData
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the epoch time when scheduled.
        /// </summary>
        /// <value>The epoch time when scheduled.</value>
        [JsonProperty(PropertyName = "scheduled")]
        public long Scheduled { get; set; } // Unix epoch is whole seconds, DateTime is not seconds

        /// <summary>
        /// Gets or sets a value indicating whether this event is a retry.
        /// </summary>
        [JsonProperty(PropertyName = "retry")]
        public bool Retry { get; set; } = false;

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="PatientApp.Data.PIMEventData"/> is repeating.
        /// </summary>
        /// <value><c>true</c> if repeating; otherwise, <c>false</c>.</value>
        [JsonProperty(PropertyName = "repeating")]
        public bool Repeating { get; set; }

        /// <summary>
        /// Gets or sets the offset.
        /// </summary>
        /// <value>The offset.</value>
        public TimeSpan Offset { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.PIMEventData"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.PIMEventData"/>.</returns>
        public override string ToString()
        {
            // The placeholders {0} to {4} follow the argument order below. {1} and {2} both show
            // Scheduled, first as raw seconds and then as a formatted time. Offset is not
            // included.
            string fmt = "PIMEventData [Id={0} ";
            fmt += "Scheduled={1} ({2}) ";
            fmt += "Retry={3} ";
            fmt += "Repeating={4}]";

            // Scheduled is whole seconds since the Unix epoch, so 0 shows the epoch itself and
            // 86400 one day after it. FromUnixTimeSeconds throws ArgumentOutOfRangeException for
            // values beyond the DateTimeOffset range, so an out-of-range Scheduled makes ToString
            // throw.
            return string.Format(fmt,
                                 Id,
                                 Scheduled,
                                 DateTimeOffset.FromUnixTimeSeconds(Scheduled).LogFormat(),
                                 Retry,
                                 Repeating
                                );
        }
    }
}

using System;
using Cytebex.Services.Platform.Common.Extensions;
using Newtonsoft.Json;
using Cytebex.Services.Platform.Data;

namespace PatientApp.Data
{
    /// <summary>
    /// System data.
    /// </summary>
    public class SystemData : ISystemData
    {
        /// <summary>
        /// Gets or sets the boot date time.
        /// </summary>
        /// <value>The boot date time.</value>
        [JsonProperty(PropertyName = "bootDateTime")]
        public DateTime? BootDateTime { get; set; }

        /// <summary>
        /// Gets or sets whether a location service rationale dialog should be displayed.
        /// </summary>
        [JsonProperty(PropertyName = "shouldShowLocationRationaleDialog")]
        public bool? ShouldShowLocationRationaleDialog { get; set; }

        /// <summary>
        /// Gets or sets whether to instruct the patient to turn off battery optimization.
        /// </summary>
        [JsonProperty(PropertyName = "shouldCheckBatteryOptimization")]
        public bool? ShouldCheckBatteryOptimization { get; set; }

        /// <summary>
        /// Gets or sets the time when the battery optimization message would be displayed..
        /// </summary>
        [JsonProperty(PropertyName = "ignoreBatteryOptimizationDisplayDateTime")]
        public DateTime? IgnoreBatteryOptimizationDisplayDateTime { get; set; }

        /// <summary>
        /// Gets or sets the counter to log app insights.
        /// </summary>
        [JsonProperty(PropertyName = "appInsightsCounter")]
        public int AppInsightsCounter { get; set; }

        /// <summary>
        /// Gets or sets the timestamp of the completion of the last app upgrade. This is used in app start to determine whether the last app upgrade
        /// is completed after the first app start (when the app is first installed).
        /// </summary>
        [JsonProperty(PropertyName = "appUpgdradedDateTime")]
        public DateTime? AppUpgdradedDateTime { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.SystemData"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.SystemData"/>.</returns>
        public override string ToString()
        {
            // The nullable DateTime and bool members stay null until set, while AppInsightsCounter
            // starts at 0. The text after the full type name comes from the PropertyList
            // extension.
            return $"{GetType()}=" + this.PropertyList();
        }
    }
}

using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PatientApp.Cloud.IoTHubMessages;

namespace PatientApp.Data
{
    /// <summary>
    /// Patient App Phone data.
    /// </summary>
    public class PhoneData : IPhoneData
    {
        /// <summary>
        /// Gets or sets the app version.
        /// </summary>
        /// <value>The app version.</value>
        [JsonProperty(PropertyName = "appVer")]
        public string AppVer { get; set; }

        /// <summary>
        /// Gets or sets the app model.
        /// </summary>
        /// <value>The app model.</value>
        [JsonProperty(PropertyName = "appModel")]
        public string AppModel { get; set; }

        /// <summary>
        /// Gets or sets the name of the operating system.
        /// </summary>
        /// <value>The name of the operating system.</value>
        [JsonProperty(PropertyName = "os")]
        public string Os { get; set; }

        /// <summary>
        /// Gets or sets the operating system version.
        /// </summary>
        /// <value>The operating system version.</value>
        [JsonProperty(PropertyName = "osVer")]
        public string OsVer { get; set; }

        /// <summary>
        /// Gets or sets the make.
        /// </summary>
        /// <value>The make.</value>
        [JsonProperty(PropertyName = "make")]
        public string Make { get; set; }

        /// <summary>
        /// Gets or sets the model.
        /// </summary>
        /// <value>The model.</value>
        [JsonProperty(PropertyName = "model")]
        public string Model { get; set; }

        /// <summary>
        /// Gets or sets the locale.
        /// </summary>
        /// <value>The locale.</value>
        [JsonProperty(PropertyName = "locale")]
        public string Locale { get; set; }

        /// <summary>
        /// Gets or sets the screen density.
        /// </summary>
        /// <value>The screen density.</value>
        [JsonProperty(PropertyName = "screenDensity")]
        public string ScreenDensity { get; set; }

        /// <summary>
        /// Gets or sets the height of the screen.
        /// </summary>
        /// <value>The height of the screen.</value>
        [JsonProperty(PropertyName = "screenHeight")]
        public string ScreenHeight { get; set; }

        /// <summary>
        /// Gets or sets the width of the screen.
        /// </summary>
        /// <value>The width of the screen.</value>
        [JsonProperty(PropertyName = "screenWidth")]
        public string ScreenWidth { get; set; }

        /// <summary>
        /// This dateTime the phone's app was last successfully upgraded. 
        /// </summary>
        /// <value>The last successful AppVersions upgrade datetime.</value>
        [JsonProperty(PropertyName = "lastSuccessfulAppUpgrade")]
        public DateTimeOffset? LastSuccessfulAppUpgrade { get; set; } = null;

        /// <summary>
        /// This flag/status returned from the phone's last AppVersions. 
        /// </summary>
        /// <value>The AppVersions status/flag.</value>
        [JsonProperty(PropertyName = "appUpgradeStatus")]
        public ResultCode? AppSwUpgradeStatus { get; set; } = null;

        /// <summary>
        /// Gets or sets the Message Transmit Exponent for the selected cellular modem. 
        /// </summary>
        /// <value>The message transmit exponent.</value>
        [JsonProperty(PropertyName = "mtx")]
        public string Mtx { get; set; }

        /// <summary>
        /// Gets or sets the IMEI Number for the Phone. 
        /// </summary>
        /// <value>The IMEI number.</value>
        [JsonProperty(PropertyName = "IMEINumber")]
        public string IMEINumber { get; set; }

        /// <summary>
        /// Gets or sets the Jurisdiction for the Phone. 
        /// </summary>
        /// <value>The jurisdiction.</value>
        [JsonProperty(PropertyName = "jurisdiction")]
        public string Jurisdiction { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.PhoneData"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.PhoneData"/>.</returns>
        public override string ToString()
        {
            // JObject.FromObject applies the JsonProperty names, so keys appear as in the stored
            // JSON, e.g. "appVer", or "appUpgradeStatus" for AppSwUpgradeStatus. Unset members
            // appear as null. The parameterless ToString indents the output over several lines,
            // unlike the single-line form used by the config classes.
            return JObject.FromObject(this).ToString();
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>The clone.</returns>
        public PhoneData Clone()
        {
            // The copy is a JSON round trip, so it carries exactly what Json.NET writes and reads
            // back. Every member here is a string, a nullable DateTimeOffset or a nullable
            // ResultCode, so the clone shares nothing mutable with this instance. A member added
            // later that Json.NET skips or cannot read back would come out at its default in the
            // clone.
            var clone = JsonConvert.DeserializeObject<PhoneData>(JsonConvert.SerializeObject(this));
            return clone;
        }
    }
}

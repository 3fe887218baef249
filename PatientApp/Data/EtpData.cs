using System.Linq;
using Cytebex.Services.Platform.Common.Extensions;
using Newtonsoft.Json;

namespace PatientApp.Data
{
    /// <summary>
    /// Patient App ETP data.  Some values in this class are transient and may not be constant only for the run or are pulled in from JSON configuration.
    /// </summary>
    public class EtpData : IEtpData
    {
        /// <summary>
        /// Flag to indicate the app is to use the NGQ Cyber Test Harness.
        /// </summary>
        [JsonProperty(PropertyName = "NGQCyberEnabled")]
        public bool NGQCyberEnabled { get; set; } = true;

        /// <summary>
        /// Indicator as to whether or not the phone and/or app is BLE capable.
        /// </summary>
        [JsonProperty(PropertyName = "isBleCapable")]
        public bool IsBleCapable { get; set; }

        /// <summary>
        /// Gets or sets whether to override BLE capability check.
        /// </summary>
        [JsonProperty(PropertyName = "overrideBleCapability")]
        public bool OverrideBleCapability { get; set; }

        /// <summary>
        /// Flag to disable using the cellular capabilities of phones.  Internal only used to restrict functionality.
        /// </summary>
        [JsonProperty(PropertyName = "disableCellularCapability")]
        public bool DisableCellularCapability { get; set; }

        /// <summary>
        /// Gets or sets whether to override BLE capability to send messages over cellular.
        /// </summary>
        [JsonProperty(PropertyName = "overrideCellularData")]
        public bool OverrideCellularData { get; set; }

        /// <summary>
        /// Gets or sets flag to indicate a mock device is to be used in place of an IMD.
        /// </summary>
        /// <value><c>true</c> if this instance is to be a mock device; otherwise, <c>false</c>.</value>
        [JsonProperty(PropertyName = "mockDevice")]
        public bool MockDevice { get; set; }

        /// <summary>
        /// Gets or sets flag to indicate the use of a mocked implementation Merlin.NET.
        /// </summary>
        /// <value><c>true</c> if this instance is to be a mocked merlin dot net; otherwise, <c>false</c>.</value>
        [JsonProperty(PropertyName = "mockMerlinDotNet")]
        public bool MockMerlinDotNet { get; set; }

        /// <summary>
        /// Flag to indicate if animations are disabled.  Normally this is false.  The tests turn this on so animations are disabled.
        /// </summary>
        /// <value><c>true</c> if to disable animations; otherwise, <c>false</c>.</value>
        [JsonProperty(PropertyName = "disableAnimations")]
        public bool DisableAnimations { get; set; }

        /// <summary>
        /// Gets or sets flag to indicate Merlin server not being available is simulated.
        /// </summary>
        /// <value><c>true</c> to simulated server not available; otherwise, <c>false</c>.</value>
        [JsonProperty(PropertyName = "merlinServerUnavailable")]
        public bool MerlinServerUnavailable { get; set; }

        /// <summary>
        /// Gets or sets flag to indicate Merlin HTTP 500 Internal Server Error is simulated.
        /// </summary>
        /// <value><c>true</c> to simulated server not responding correctly; otherwise, <c>false</c>.</value>
        [JsonProperty(PropertyName = "internalServerError")]
        public bool InternalServerError { get; set; }

        /// <summary>
        /// Gets or sets flag to indicate Azure Server is not available.
        /// </summary>
        /// <value><c>true</c> to simulated server not available; otherwise, <c>false</c>.</value>
        [JsonProperty(PropertyName = "AzureServerUnavailable")]
        public bool AzureServerUnavailable { get; set; }

        /// <summary>
        /// Flag to indicate corrupt patient identity record is needed.  Normally this is false.  The tests turn this on so a corrupt record is used.
        /// </summary>
        /// <value><c>true</c> if to corrupt the record; otherwise, <c>false</c>.</value>
        [JsonProperty(PropertyName = "corruptPatientIdentityRecord")]
        public bool CorruptPatientIdentityRecord { get; set; }

        /// <summary>
        /// Flag to indicate Test Dim Script Enabling for IMD Simulator.
        /// </summary>
        /// <value><c>true</c> if Test Dim Script to be enabled.  <c>false</c> if Test Dim Script over-ride is not enabled.</value>
        [JsonProperty(PropertyName = "TestDimScriptEnabled")]
        public bool TestDimScriptEnabled { get; set; }

        /// <summary>
        /// Flag to indicate Verbose logging.
        /// </summary>
        /// <value><c>true</c> if Verbose logging is needed.  <c>false</c> if Verbose logging not needed.</value>
        [JsonProperty(PropertyName = "forceVerboseLogging")]
        public bool ForceVerboseLogging { get; set; }

        /// <summary>
        /// Stores the original, forced DimVersion to be used in IMD Simulator upgrade of DIM.
        /// </summary>
        [JsonProperty(PropertyName = "original_DimVersion")]
        public string original_DimVersion { get; set; }

        /// <summary>
        /// Bypasses delayed Post Commit processing and immediately executes it.
        /// </summary>
        [JsonProperty(PropertyName = "bypassPostCommit")]
        public bool BypassPostCommit { get; set; }

        /// <summary>
        /// Flag to indicate a ProfileExecutionException is to be thrown.
        /// </summary>
        [JsonProperty(PropertyName = "throwProfileExecutionException")]
        public bool ThrowProfileExecutionException { get; set; }

        /// <summary>
        /// Gets or sets the server environment data used to simulate the Merlin server being down.
        /// </summary>
        /// <value>The unavailable server environment data.</value>
        public ServerEnvironmentData ServerUnavailableEnvironmentData { get; set; } = new ServerEnvironmentData(
                    "InvalidTest", "https://invalid.invalid.invalid/icmappservice/3.0.0/", "https://invalid.invalid.invalid/icmappsecureservice/3.0.0/invalid/", "1111", "https://invalid.invalid.invalid", "", "", "", ""
                );

        /// <summary>
        /// Gets or sets the content URLs used to simulate being unable to check locales.
        /// </summary>
        /// <value>The unavailable content URLs.</value>
        public ContentUrls ServerUnavailableContentUrls { get; set; } = new ContentUrls("https://invalid.invalid.invalid/", "https://invalid.invalid.invalid/",
                                                        "https://invalid.invalid.invalid/", "https://invalid.invalid.invalid/", "https://invalid.invalid.invalid/"
                                                    );

        /// <summary>
        /// Gets or sets original or default content URLs.
        /// </summary>
        /// <value>The original content URLs.</value>
        public ContentUrls OriginalContentUrls { get; set; }

        /// <summary>
        /// Gets or sets the original iot hub connection string.
        /// </summary>
        /// <value>The original iot hub connection string.</value>
        public string original_IoTHubConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the azureunavailable iot hub connection string.
        /// </summary>
        /// <value>The azure unavailable iot hub connection string.</value>
        public string azureunavailable_IoTHubConnectionString { get; set; } = "HostName=invalid.azure-devices.net;DeviceId=invalid;SharedAccessKey=YOUR_SHARED_ACCESS_KEY";

        /// <summary>
        /// Gets or sets flag to indicate Merlin.NET Validation
        /// </summary>
        /// <value><c>true</c> if signatures are to be validated; otherwise, <c>false</c>.</value>
        [JsonProperty(PropertyName = "validateSignatures")]
        public bool ValidateSignatures { get; set; } = true;

        /// <summary>
        /// Flag to indicate corrupt static script.  Normally this is false.
        /// </summary>
        /// <value><c>true</c> if to corrupt static script; otherwise, <c>false</c>.</value>
        [JsonProperty(PropertyName = "corruptStaticScript")]
        public bool CorruptStaticScript { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.EtpData"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.EtpData"/>.</returns>
        public override string ToString()
        {
            // GetType() yields the runtime type's full name, e.g. "PatientApp.Data.EtpData=...",
            // so a subclass logs under its own name. The property text comes from the PropertyList
            // extension.
            return $"{GetType()}={this.PropertyList()}";
        }
    }
}

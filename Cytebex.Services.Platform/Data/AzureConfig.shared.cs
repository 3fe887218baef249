/*
 * Holds a configuration record that Newtonsoft.Json reads and writes under fixed key names, with
 * each setting starting from a declared default. Because the defaults come from property
 * initializers, a JSON object that omits a key leaves that setting at its default after
 * deserialization, while a key that is present overrides it.
 */
using Newtonsoft.Json;
using Cytebex.Services.Platform.File;

namespace Cytebex.Services.Platform.Data
{
    public class AzureConfig
    {
        /// <summary>
        /// These constants are public so other code can fall back to the same defaults; changing
        /// one here also changes the initial value of each property initialized from it.
        /// </summary>
        public const int DefaultLogFileDuration                 = 60;
        public const int DefaultMaxBatchSize                    = 10000;
        public const bool DefaultPNUploadTrigger                = true;
        public const int DefaultUploadDelay                     = 65;
        public const int DefaultIoTHubResponseTimeout           = 30;
        public const int DefaultMaxLogStorageInMB               = 100;
        public const int DefaultLogUploadBlankingPeriod         = 60;
        public const bool DefaultLogUploadPatientValidation     = true;
        public const bool DefaultLogUploadPairDevice            = true;
        public const bool DefaultLogUploadBondLost              = true;
        public const bool DefaultLogUploadDeviceProfileExecution= true;
        public const bool DefaultIoTHubAlwaysConnected          = true;

        /// <summary>
        /// The serialized data must match the JSON key, not the C# property name, so renaming the
        /// property is harmless but changing PropertyName stops existing JSON from filling it.
        /// </summary>
        [JsonProperty(PropertyName = "insightsFileDuration")]
        public int InsightsFileDuration { get; set; } = DefaultLogFileDuration;

        [JsonProperty(PropertyName = "insightsMaxBatchSize")]
        public int InsightsMaxBatchSize { get; set; } = DefaultMaxBatchSize;

        [JsonProperty(PropertyName = "insightsPNUploadTrigger")]
        public bool InsightsPNUploadTrigger { get; set; } = DefaultPNUploadTrigger;

        [JsonProperty(PropertyName = "insightsUploadDelay")]
        public int InsightsUploadDelay { get; set; } = 60;

        [JsonProperty(PropertyName = "iotHubResponseTimeout")]
        public int IoTHubResponseTimeout { get; set; } = DefaultIoTHubResponseTimeout;

        [JsonProperty(PropertyName = "maxLogStorageInMB")]
        public int MaxLogStorageInMB { get; set; } = DefaultMaxLogStorageInMB;

        [JsonProperty(PropertyName = "logUploadBlankingPeriod")]
        public int LogUploadBlankingPeriod { get; set; } = DefaultLogUploadBlankingPeriod;

        /// <summary>
        /// These keys are short codes rather than spelled-out names, so whatever produces the JSON
        /// must use the same codes for these settings to be read.
        /// </summary>
        [JsonProperty(PropertyName = "LU_PV")]
        public bool LogUploadPatientValidation { get; set; } = DefaultLogUploadPatientValidation;

        [JsonProperty(PropertyName = "LU_PD")]
        public bool LogUploadPairDevice { get; set; } = DefaultLogUploadPairDevice;

        [JsonProperty(PropertyName = "LU_BL")]
        public bool LogUploadBondLost { get; set; } = DefaultLogUploadBondLost;

        [JsonProperty(PropertyName = "LU_DPE")]
        public bool LogUploadDeviceProfileExecution { get; set; } = DefaultLogUploadDeviceProfileExecution;

        [JsonProperty(PropertyName = "IOT_AC")]
        public bool IoTHubAlwaysConnected { get; set; } = DefaultIoTHubAlwaysConnected;
    }
}

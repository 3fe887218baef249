namespace Cytebex.Platform.Data
{
    /// <summary>
    /// These are the properties that are defined within the "AzureConfig"
    /// section of the _REMOTE_ .json file. If any of these properties are omitted
    /// or otherwise no good, the underlying platform will proceed to use in-built default
    /// values.
    /// Please note that the default values that are all sort of 'scattered' about the
    /// platform code base may not be sensible values to use as global defaults, although they
    /// worked well in testing. The 'real-world' testing of the underlying platform will be
    /// undertaken with the settings that are to be used in production with real apps and so
    /// those are the settings that should appear within the .json file.
    /// </summary>
    public class AzureConfig
    {
        /// <summary>
        /// These are fallback values for when the remote AzureConfig section omits a setting or
        /// gives an unusable one. Being const, they are compiled into calling assemblies, which
        /// need rebuilding after any change.
        /// </summary>
        public const int DefaultLogFileDuration = 60;
        public const int DefaultMaxBatchSize = 10000;
        public const bool DefaultPNUploadTrigger = true;
        public const int DefaultUploadDelay = 65;
        public const int DefaultIoTHubResponseTimeout = 30;
        /// <summary>
        /// Both sizes are in megabytes. With these defaults, one uploaded log file can be at most a
        /// tenth of total log storage.
        /// </summary>
        public const int DefaultMaxLogStorageInMB = 100;
        public const int DefaultMaxLogFileUploadSizeInMB = 10;
        public const int DefaultLogUploadBlankingPeriod = 60;
        public const bool DefaultLogUploadPatientValidation = true;
        public const bool DefaultLogUploadPairDevice = true;
        public const bool DefaultLogUploadBondLost = true;
        public const bool DefaultLogUploadDeviceProfileExecution = true;
        public const bool DefaultIoTHubAlwaysConnected = true;
        public const int DefaultRefreshPIRThreshold = 90;
        public const int DefaultRefreshRelationshipThreshold = 90;
        public const int DefaultReprovisioningBlankingPeriod = 15;
    }
}

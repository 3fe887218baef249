/*
 * Persisted remote configuration exposed as one IRemoteConfigData object covering session records,
 * pairing, storage, BLE, connectivity checks, display and Azure settings.
 */
using Cytebex.Services.Platform.Data;
using System.Collections.Generic;

namespace PatientApp.Data
{
    public interface IRemoteConfigDAO : IPersistantDAO
    {
        IRemoteConfigData RemoteConfigData { get; }
    }

    public interface IRemoteConfigData
    {
        /// <summary>
        /// Every value-type setting here is nullable, so any of them may be missing from the stored
        /// configuration; a reader must handle null itself instead of treating it as zero or false.
        /// </summary>
        int? SessionRecordMessageLength { get; set; }
        int? PairingTimeout { get; set; }
        int? ActivationCodeLength { get; set; }
        int? MinAvailableStorage { get; set; }
        int? SessionRecordReceiptTimeout { get; set; }
        int? MaxQueueDepth { get; set; }
        /// <summary>
        /// A separate setting from the constant DataConstants.GTIN; nothing in this interface links
        /// the two.
        /// </summary>
        string GTIN { get; set; }
        CompatibilityUtil Compatibility { get; set; }
        Cytebex.Services.IMD.Data.BleConfigParams BleConfigParams { get; set; }
        Gui Gui { get; set; }
        ContentUrls ContentUrls { get; set; }
        string TechSupportContact { get; set; }
        IEnumerable<MyHeartDevice> HeartDevices { get; set; }
        ServerEnvironmentData ServerEnvironmentData { get; set; }
        bool? SyncDAO { get; set; }
        int? BatteryOptimizationRedisplayInterval { get; set; }

        //http ping
        int? ConnectivityCheckTimeout { get; set; }
        /// <summary>
        /// Together with the nearby ping settings this gives the target URI, timeout, retry count
        /// and initial delay for the HTTP connectivity check; units are not stated here.
        /// </summary>
        string ConnectivityCheckURI { get; set; }
        int? ConnectivityCheckRetryCount { get; set; }
        int? HTTPPingInitialDelay { get; set; }
        int? HTTPRequestRetryCount { get; set; }

        //BLE session confirmation
        BleSessionConfirmation BleSessionConfirmation { get; set; }
        /// <summary>
        /// Uses the platform library's AzureConfig type, not the app's IAzureData.
        /// </summary>
        Cytebex.Services.Platform.Data.AzureConfig AzureConfig { get; set; }
        string RegisterFunctionCertificatePublicHash { get; set; }
    }
}

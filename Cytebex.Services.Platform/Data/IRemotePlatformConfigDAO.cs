/*
 * Persistable DAO for remotely supplied platform settings: hub connection string, telemetry key,
 * connectivity-check and retry tuning, and Azure configuration.
 */
using System;
using Cytebex.Services.Platform.Configuration;

namespace Cytebex.Services.Platform.Data
{
    public interface IRemotePlatformConfigDAO: IPersistantDAO
    {
        IRemotePlatformConfigData RemotePlatformConfigData { get; }
    }
    public interface IRemotePlatformConfigData
    {
        String IoTHubConnectionString { get; set; }
        String InstrumentationKey { get; set; }
        /// <summary>
        /// Nullable ints keep an absent value distinct from an explicit zero.
        /// </summary>
        int? ConnectivityCheckTimeout { get; set; }
        String ConnectivityCheckURI { get; set; }
        int? ConnectivityCheckRetryCount { get; set; }
        int? HTTPPingInitialDelay { get; set; }
        int? HTTPRequestRetryCount { get; set; }
        int? MinAvailableStorage { get; set; }
        AzureConfig AzureConfig { get; set; }
    }
}

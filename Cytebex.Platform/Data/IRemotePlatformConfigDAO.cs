/*
 * A persistable store of remotely supplied settings: connectivity-check timing and target, HTTP
 * timeouts and retry counts, and a storage minimum. It saves through the IPersistantDAO members.
 */
using System;
namespace Cytebex.Platform.Data
{
    public interface IRemotePlatformConfigDAO : IPersistantDAO
    {
        IRemotePlatformConfigData RemotePlatformConfigData { get; }
    }

    public interface IRemotePlatformConfigData
    {
        /// <summary>
        /// Every setting except ConnectivityCheckInitialDelay is nullable, so an unset value can be
        /// told apart from zero.
        /// </summary>
        long? ConnectivityCheckTimeout { get; set; }
        Uri ConnectivityCheckURI { get; set; }
        long? ConnectivityCheckRetryCount { get; set; }
        int? HTTPPingInitialDelay { get; set; }
        int? GeneralHttpRequestTimeout { get; set; }
        int? FileUploadHttpRequestTimeout { get; set; }
        int? GeneralHttpRequestRetryCount { get; set; }
        int? FileUploadHttpRequestRetryCount { get; set; }
        int? MinAvailableStorage { get; set; }
        long ConnectivityCheckInitialDelay { get; set; }
    }
}

using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Cytebex.Platform.Azure
{
    /// <summary>
    /// Device-to-cloud connection for the phone, authenticated with an X509 certificate.
    /// </summary>
    public interface IIoTHub
    {
        event EventHandler<MessageEventArgs> OnMessageReceived;
        event EventHandler<TwinUpdateEventArgs> OnDeviceTwinUpdated;
        event EventHandler<bool> OnReprovisioningTriggered;
        event EventHandler<MessageEventArgs> OnIoTDeviceConnected;

        ConnectionStatus Status { get; }

        /// <summary>
        /// isForceConnect defaults to false, so a caller must opt in to forcing a connection.
        /// </summary>
        Task<ConnectionStatus> ConnectAsync(string azureId, string iotHubUrl, X509Certificate2 x509Certificate, string privateKeyAlias, bool isForceConnect = false);
        Task DisconnectAsync();

        /// <summary>
        /// retryOnException defaults to true, so send failures are retried unless the caller turns
        /// retry off.
        /// </summary>
        Task<IoTHubResult> SendMessageAsync(Message message, bool retryOnException = true);

        /// <summary>
        /// Provisions IoT Device
        /// </summary>
        /// <param name="azureId">Unique AzureId for the device</param>
        /// <param name="dpsGlobalEndpoint">IoThub DPS global endpoint</param>
        /// <param name="dpsIdScope">IoTHub DPS Id Scope</param>
        /// <param name="x509Certificate">Azure X509 certificate</param>
        /// <param name="privateKeyAlias">Azure Private key alias</param>
        /// <param name="phoneData">Phone information as json</param>
        /// <param name="retryCount">Retry count</param>
        /// <returns>Azure Connection string</returns>
        Task<string> ProvisionIoTHubDeviceAsync(string azureId, string dpsGlobalEndpoint, string dpsIdScope, X509Certificate2 x509Certificate, string privateKeyAlias, string phoneData, int retryCount = 3);

        /// <summary>
        /// Returns an IoTHubResult instead of throwing, like SendMessageAsync.
        /// </summary>
        Task<IoTHubResult> SendDeviceToCloudMessagesAsync(Message message);

        /// <summary>
        /// twinJson is the reported-properties document as a JSON string. The bool reports whether
        /// the update succeeded.
        /// </summary>
        Task<bool> UpdateReportedPropertiesAsync(string twinJson);
    }
}

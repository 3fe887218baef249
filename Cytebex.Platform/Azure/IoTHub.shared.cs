/*
 * Acts as the device-side client for Azure IoT Hub. ProvisionIoTHubDeviceAsync registers the
 * device with the Device Provisioning Service using an X.509 certificate and returns the assigned
 * hub. ConnectAsync uses that hub to build an AMQP DeviceClient, after which the class receives
 * cloud-to-device messages and desired twin properties and sends telemetry and reported
 * properties. The client reference and Status are shared between callers and the SDK's callback
 * threads. Connect and disconnect are serialized by a semaphore. Status becomes Connected only
 * when the SDK reports it through HandleConnectionStatusChanges, and every send method refuses to
 * run until then.
 */
using Cytebex.Platform.Common;
using Cytebex.Platform.Common.Extensions;
using Cytebex.Platform.Common.ServiceLocator;
using Cytebex.Platform.Configuration;
using Cytebex.Platform.Logging;
using Microsoft.Azure.Devices;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Common;
using Microsoft.Azure.Devices.Common.Exceptions;
using Microsoft.Azure.Devices.Provisioning.Client;
using Microsoft.Azure.Devices.Provisioning.Client.Transport;
using Microsoft.Azure.Devices.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Cytebex.Platform.Azure
{
    public class IoTHub : IIoTHub
    {
        // Event handlers
        public event EventHandler<MessageEventArgs> OnMessageReceived;
        /// <summary>
        /// Raised with the parsed desired properties, both for live twin updates and for the
        /// full-twin synchronization that follows each Connected notification.
        /// </summary>
        public event EventHandler<TwinUpdateEventArgs> OnDeviceTwinUpdated;
        /// <summary>
        /// Raised with true after Status has been set to ReprovisioningNeeded because the SDK
        /// reported the device as disabled.
        /// </summary>
        public event EventHandler<bool> OnReprovisioningTriggered;
        /// <summary>
        /// Raised with null event args on each Connected notification, after the twin
        /// synchronization has finished.
        /// </summary>
        public event EventHandler<MessageEventArgs> OnIoTDeviceConnected;

        // Constants
        private const int ConnectionTimeout = 30; // InSeconds

        // Configuration parameters
        private TaskCompletionSource<bool> connectionTaskCompletionSource;
        private ConnectionStatus connectionStatus;
        private string connectionString;
        private bool connectionInProgress;
        private ReceiveMessageCallback receiveMessageHandler;
        /// <summary>
        /// Guards only reads and writes of _connectionStatus through Status. It is separate from
        /// the semaphore, so status callbacks never wait behind a connect in progress.
        /// </summary>
        private readonly object deviceClientLock = new object();
        /// <summary>
        /// Count of one, so ConnectAsync and DisconnectAsync never close, dispose or create the
        /// client at the same time.
        /// </summary>
        private readonly SemaphoreSlim _connectionSemaphore = new(1, 1);
        /// <summary>
        /// Volatile so that callback threads and callers see the latest client reference that
        /// ConnectAsync assigns.
        /// </summary>
        private volatile DeviceClient deviceClient;
        private volatile ConnectionStatus _connectionStatus;

        /// <summary>
        /// Makes up to retryCount registration attempts through one provisioning client and stops
        /// at the first Assigned result. Example: with retryCount 3, if two attempts throw or
        /// return another status and the third is Assigned, the third hub is returned. With
        /// retryCount 0 the loop never runs and the empty string is returned.
        /// </summary>
        public async Task<string> ProvisionIoTHubDeviceAsync(string azureId, string dpsGlobalEndpoint, string dpsIdScope, X509Certificate2 x509Certificate, string privateKeyAlias, string phoneData, int retryCount = 3)
        {

            // Stays empty unless a registration is assigned, so callers can detect that
            // provisioning failed without catching an exception.
            string assignedIoTHubUrl = string.Empty;

            try
            {
                // The provider and transport are disposed only after all attempts have finished,
                // because every retry reuses them.
                using (var securityProvider = new SecurityProviderX509Certificate(x509Certificate))
                {
                    using (var transport = new ProvisioningTransportHandlerMqtt(TransportFallbackType.WebSocketOnly))
                    {
                        var provisioningClient = ProvisioningDeviceClient.Create(dpsGlobalEndpoint, dpsIdScope, securityProvider, transport);
                        // phoneData is sent as the registration's JSON payload on every attempt.
                        var additionalData = new ProvisioningRegistrationAdditionalData { JsonData = phoneData };

                        // Attempts follow one another immediately, with no delay between them.
                        for (int i = 0; i < retryCount; i++)
                        {
                            try
                            {
                                DeviceRegistrationResult result = await provisioningClient.RegisterAsync(additionalData).ConfigureAwait(continueOnCapturedContext: false);

                                if (result.Status == ProvisioningRegistrationStatusType.Assigned)
                                {
                                    assignedIoTHubUrl = result.AssignedHub;
                                    Log.Verify(LogEnum.P0303, nameof(ProvisionIoTHubDeviceAsync), assignedIoTHubUrl);
                                    break;
                                }
                                else
                                {
                                    // Statuses other than Assigned are only logged, and the loop
                                    // goes on to the next attempt.
                                    Log.Verify(LogEnum.P0304, nameof(ProvisionIoTHubDeviceAsync), result.Status);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Catching per attempt keeps one failed registration from ending
                                // the remaining retries.
                                Log.Verify(LogEnum.P0305, nameof(ProvisionIoTHubDeviceAsync), ex.Message, ex.StackTrace);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Covers failures while building the provider, the transport or the client, before
                // any attempt is made.
                Log.Verify(LogEnum.P0305, nameof(ProvisionIoTHubDeviceAsync), e.Message, e.StackTrace);
            }

            return assignedIoTHubUrl;
        }

        /// <summary>
        /// Uses double-checked initialization. The first check avoids waiting on the semaphore when
        /// no reconnect is needed. The second check, made under the semaphore, stops a waiting
        /// caller from rebuilding a client another caller has just created. Opening the client does
        /// not set Status here; the returned value is whatever the status callback or an exception
        /// path has set.
        /// </summary>
        public async Task<ConnectionStatus> ConnectAsync(string azureId, string iotHubUrl, X509Certificate2 x509Certificate, string privateKeyAlias, bool isForceConnect)
        {
            // Example: with Status Connected or Disconnected_Retrying and isForceConnect false,
            // the method returns the current Status at once without touching the client.
            if (ShouldClientBeInitialized(Status, isForceConnect))
            {
                await _connectionSemaphore.WaitAsync().ConfigureAwait(false);

                try
                {
                    if (ShouldClientBeInitialized(Status, isForceConnect))
                    {
                        Log.Verify(LogEnum.P0282, nameof(ConnectAsync), iotHubUrl, azureId);

                        // Dispose existing device client instance
                        if (deviceClient is not null)
                        {
                            // The old client is closed before it is disposed. AttemptToCloseAsync
                            // logs close failures instead of throwing them, so disposal still
                            // happens.
                            await AttemptToCloseAsync().ConfigureAwait(false);
                            deviceClient.Dispose();
                            deviceClient = null;
                        }

                        // The provider and the authentication object are disposed right after
                        // Create, once the client has been built from the certificate.
                        using (var securityProvider = new SecurityProviderX509Certificate(x509Certificate))
                        using (var auth = new DeviceAuthenticationWithX509Certificate(azureId, securityProvider.GetAuthenticationCertificate()))
                        {
                            // DeviceClient provides methods to interact with the IoT Hub.
                            deviceClient = DeviceClient.Create(iotHubUrl, auth, Microsoft.Azure.Devices.Client.TransportType.Amqp);
                        }

                        // add a handler for connection status changes
                        deviceClient.SetConnectionStatusChangesHandler(HandleConnectionStatusChanges);

                        // add a handler for desired property changes
                        await deviceClient.SetDesiredPropertyUpdateCallbackAsync(OnDesiredPropertyChangedAsync, null).ConfigureAwait(false);

                        // Register a callback for messages that are received by the device.
                        receiveMessageHandler = ReceiveCloudToDeviceMessageAsync;

                        // The client is passed as the user context, but the handler reads the
                        // deviceClient field instead.
                        await deviceClient.SetReceiveMessageHandlerAsync(receiveMessageHandler, deviceClient).ConfigureAwait(false);

                        await deviceClient.OpenAsync().ConfigureAwait(false);
                    }
                }
                catch (Microsoft.Azure.Devices.Client.Exceptions.DeviceNotFoundException e)
                {
                    // Only the DeviceNotFound error code marks the device for reprovisioning.
                    // Other errors of this type leave Status unchanged.
                    if (e.CheckIotHubErrorCode(ErrorCode.DeviceNotFound))
                    {
                        Status = ConnectionStatus.ReprovisioningNeeded;
                    }

                    // The failure is written both as an error and as a verify entry.
                    Log.Error(LogEnum.P0307, nameof(ConnectAsync), e.Message, e.StackTrace);
                    Log.Verify(LogEnum.P0307, nameof(ConnectAsync), e.Message, e.StackTrace);
                }
                catch (Exception e)
                {
                    Log.Error(LogEnum.P0307, nameof(ConnectAsync), e.Message, e.StackTrace);
                    Log.Verify(LogEnum.P0307, nameof(ConnectAsync), e.Message, e.StackTrace);
                }
                finally
                {
                    // Releasing in finally keeps a failed connect from blocking every later
                    // ConnectAsync and DisconnectAsync.
                    _connectionSemaphore.Release();
                }
            }

            return Status;
        }

        /// <summary>
        /// Read and written under deviceClientLock, both by callers and by the SDK callback
        /// threads.
        /// </summary>
        public ConnectionStatus Status
        {
            get
            {
                lock (deviceClientLock)
                {
                    return _connectionStatus;
                }
            }
            set
            {
                lock (deviceClientLock)
                {
                    _connectionStatus = value;
                }
            }
        }

        /// <summary>
        /// First asks the configuration service to refresh connectivity (argument true), then logs
        /// one of three cases: a null reference while no client exists, a timeout, or any other
        /// exception with its message and stack trace.
        /// </summary>
        private void ExceptionHandler(Exception e)
        {
            ServiceUtil.Get<IConfiguration>().GetConnectivityStatus(true);

            if (e is NullReferenceException && deviceClient is null)
            {
                Log.Error(LogEnum.P0086, nameof(ExceptionHandler));
            }
            else if (e is TimeoutException)
            {
                Log.Error(LogEnum.P0087, nameof(ExceptionHandler));
            }
            else
            {
                Log.Error(LogEnum.P0088, nameof(ExceptionHandler), e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Only Disconnected or a forced call qualify. Connected, Disconnected_Retrying and
        /// ReprovisioningNeeded all return false unless isForceConnect is set.
        /// </summary>
        private bool ShouldClientBeInitialized(ConnectionStatus connectionStatus, bool isForceConnect)
        {
            // Connect device only if the following cases
            // 1. Connection status is disconnected OR
            // 2. To forcefully intialize the device service(Triggered from clean functions eg: Update phone data)
            return connectionStatus == ConnectionStatus.Disconnected || isForceConnect;
        }

        /// <summary>
        /// Closes whichever client the field holds at call time. Failures are logged and not
        /// rethrown, so callers can go on to dispose or to update Status.
        /// </summary>
        private async Task AttemptToCloseAsync()
        {
            try
            {
                await deviceClient.CloseAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error(LogEnum.P0300, nameof(AttemptToCloseAsync), ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Downloads the full twin and sends its desired section through the same handler used for
        /// live updates. Subscribers therefore get the current desired state after each connect,
        /// not only later changes. If the download fails, the error is logged and nothing is
        /// raised.
        /// </summary>
        private async Task SynchronizeDeviceTwinAsync()
        {
            if (deviceClient is not null)
            {
                Twin downloadedTwin = null;

                try
                {
                    downloadedTwin = await deviceClient.GetTwinAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.Error(LogEnum.P0302, nameof(SynchronizeDeviceTwinAsync), e.Message, e.StackTrace);
                }

                if (downloadedTwin is not null && downloadedTwin.Properties is not null)
                {
                    await OnDesiredPropertyChangedAsync(downloadedTwin.Properties.Desired, null).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Maps the SDK's connection status to this class's own status. Statuses not listed in the
        /// switch are ignored.
        /// </summary>
        private async void HandleConnectionStatusChanges(Microsoft.Azure.Devices.Client.ConnectionStatus status, ConnectionStatusChangeReason reason)
        {
            Log.Verify(LogEnum.P0296, nameof(HandleConnectionStatusChanges), status, reason);

            switch (status)
            {
                case Microsoft.Azure.Devices.Client.ConnectionStatus.Connected:
                    {
                        Status = ConnectionStatus.Connected;
                        // Awaited before OnIoTDeviceConnected, so OnDeviceTwinUpdated with the
                        // current desired state is raised before the connected event.
                        await SynchronizeDeviceTwinAsync().ConfigureAwait(false);
                        OnIoTDeviceConnected.Invoke(this, null);
                    }
                    break;

                case Microsoft.Azure.Devices.Client.ConnectionStatus.Disconnected:
                // Disabled is treated the same as Disconnected, so either one lets a later
                // ConnectAsync rebuild the client.
                case Microsoft.Azure.Devices.Client.ConnectionStatus.Disabled:
                    {
                        Status = ConnectionStatus.Disconnected;
                        // May overwrite the Disconnected just set. Example: a reason of
                        // Device_Disabled ends with ReprovisioningNeeded, which ConnectAsync will
                        // not act on unless forced.
                        TriggerReprovisioningIfNeeded(reason);
                    }
                    break;

                case Microsoft.Azure.Devices.Client.ConnectionStatus.Disconnected_Retrying:
                    {
                        Status = ConnectionStatus.Disconnected_Retrying;
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs on the thread pool. It serializes the collection to compact JSON and parses it back
        /// into a JObject for subscribers, so the same path serves both the SDK callback and the
        /// manual twin sync.
        /// </summary>
        private Task OnDesiredPropertyChangedAsync(TwinCollection desiredProperties, object userContext)
        {
            return Task.Run(() =>
            {
                if (desiredProperties is not null)
                {
                    var desiredJson = desiredProperties.ToJson(Formatting.None);
                    Log.Verify(LogEnum.P0142, nameof(OnDesiredPropertyChangedAsync), desiredJson);

                    JObject json = null;

                    try
                    {
                        // On a parse failure the JSON is logged, json stays null and no event is
                        // raised.
                        json = JObject.Parse(desiredJson);
                    }
                    catch (JsonException e)
                    {
                        Log.Error(LogEnum.C0767, nameof(OnDesiredPropertyChangedAsync), desiredJson, e.Message, e.StackTrace);
                    }

                    if (json is not null)
                    {
                        OnDeviceTwinUpdated.Invoke(this, new TwinUpdateEventArgs(json));
                    }
                }
                else
                {
                    Log.Error(LogEnum.P0297, nameof(OnDesiredPropertyChangedAsync));
                }
            });
        }

        /// <summary>
        /// Accepts a message only if it has a "type" application property and a body that parses as
        /// JSON. Such a message is completed before OnMessageReceived is raised. Every other
        /// message is rejected, and the outer catch absorbs failures of the complete and reject
        /// calls themselves.
        /// </summary>
        private async Task ReceiveCloudToDeviceMessageAsync(Microsoft.Azure.Devices.Client.Message receivedMessage, object userContext)
        {
            try
            {
                if (receivedMessage is not null)
                {
                    var messageBytes = receivedMessage.GetBytes();
                    var messageString = Encoding.Default.GetString(messageBytes);
                    var properties = receivedMessage.Properties;

                    // Newlines are removed so the message body is logged on a single line.
                    Log.Debug(LogEnum.P0133, nameof(ReceiveCloudToDeviceMessageAsync), messageString.Replace("\n", string.Empty));

                    try
                    {
                        // Messages without a "type" property are rejected without parsing their
                        // body.
                        if (properties.TryGetValue("type", out string type))
                        {
                            // Parsing comes before CompleteAsync, so a body that is not valid JSON
                            // reaches the JsonReaderException handler and is rejected rather than
                            // completed.
                            JToken iotMessageJObject = JToken.Parse(messageString);

                            await deviceClient.CompleteAsync(receivedMessage).ConfigureAwait(false);

                            OnMessageReceived.Invoke(this, new MessageEventArgs(type, iotMessageJObject));
                        }
                        else
                        {
                            Log.Error(LogEnum.C0857, nameof(ReceiveCloudToDeviceMessageAsync), messageString);
                            await deviceClient.RejectAsync(receivedMessage).ConfigureAwait(false);
                        }
                    }
                    catch (JsonReaderException e)
                    {
                        Log.Error(LogEnum.C0331, nameof(ReceiveCloudToDeviceMessageAsync), messageString, e.Message, e.StackTrace);
                        await deviceClient.RejectAsync(receivedMessage).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        Log.Error(LogEnum.C0332, nameof(ReceiveCloudToDeviceMessageAsync), messageString, e.Message, e.StackTrace);
                        await deviceClient.RejectAsync(receivedMessage).ConfigureAwait(false);
                    }
                }
                else
                {
                    Log.Error(LogEnum.P0299, nameof(ReceiveCloudToDeviceMessageAsync));
                    await deviceClient.RejectAsync(receivedMessage).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                // Logs the exception type name in place of the message body, which may be
                // unavailable at this point.
                Log.Error(LogEnum.C0332, nameof(ReceiveCloudToDeviceMessageAsync), e.GetType().Name, e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Takes the same semaphore as ConnectAsync. It closes the client but keeps the instance,
        /// which the next ConnectAsync disposes. When no client exists, nothing happens and Status
        /// is left unchanged.
        /// </summary>
        public async Task DisconnectAsync()
        {
            await _connectionSemaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                if (deviceClient is not null)
                {
                    Log.Debug(LogEnum.P0205, nameof(DisconnectAsync));

                    await AttemptToCloseAsync().ConfigureAwait(false);

                    // Set even if closing failed, because AttemptToCloseAsync does not throw. This
                    // lets the next ConnectAsync reinitialize without being forced.
                    Status = ConnectionStatus.Disconnected;

                    Log.Verify(LogEnum.P0206, nameof(DisconnectAsync));
                }
            }
            catch (Exception ex)
            {
                Log.Error(LogEnum.P0300, nameof(DisconnectAsync), ex.Message, ex.StackTrace);
            }
            finally
            {
                _connectionSemaphore.Release();
            }
        }

        /// <summary>
        /// Checks the message, the client and the status, then sends the body as UTF-8 JSON with
        /// the message's properties copied onto it. Every failure is returned as an error
        /// IoTHubResult instead of being thrown.
        /// </summary>
        public async Task<IoTHubResult> SendDeviceToCloudMessagesAsync(Domain.Messages.Message message)
        {
            if (message is null)
            {
                return new IoTHubResult(MessageStatus.Error, "Message is null");
            }

            if (deviceClient is null)
            {
                return new IoTHubResult(MessageStatus.Error, "IoT device client is not initialized");
            }

            if (Status != ConnectionStatus.Connected)
            {
                return new IoTHubResult(MessageStatus.Error, "IoT device client is not connected");
            }

            try
            {
                using (Microsoft.Azure.Devices.Client.Message iotMessageToSend = new(message.Body))
                {
                    iotMessageToSend.ContentEncoding = "utf-8";
                    iotMessageToSend.ContentType = "application/json";

                    // When Properties is null, no properties are copied.
                    message.Properties?.ToList().ForEach(i => iotMessageToSend.Properties.Add(i.Key, i.Value));

                    // Checked again just before sending, because the SDK callback can change
                    // Status after the first check.
                    if (Status == ConnectionStatus.Connected)
                    {
                        await deviceClient.SendEventAsync(iotMessageToSend).ConfigureAwait(false);
                    }
                    else
                    {
                        return new IoTHubResult(MessageStatus.Error, "IoT device client is not connected");
                    }

                    return new IoTHubResult(MessageStatus.Success, "Message sent successfully");
                }
            }
            catch (Exception e)
            {
                return new IoTHubResult(MessageStatus.Error, $"Exception occured sending message [Message={e.Message} Stacktrace={e.StackTrace}]");
            }
        }

        /// <summary>
        /// Works like SendDeviceToCloudMessagesAsync, but each exception category first goes
        /// through ExceptionHandler and a status log, then returns its own error prefix.
        /// </summary>
        public async Task<IoTHubResult> SendMessageAsync(Domain.Messages.Message message, bool retryOnException = true)
        {
            if (message is null)
            {
                return new IoTHubResult(MessageStatus.Error, "Message is null");
            }

            if (deviceClient is null)
            {
                return new IoTHubResult(MessageStatus.Error, "IoT device client is not initialized");
            }

            if (Status != ConnectionStatus.Connected)
            {
                return new IoTHubResult(MessageStatus.Error, "IoT device client is not connected");
            }

            var decodedMessage = message.Body.Utf8Decode();

            try
            {
                using (Microsoft.Azure.Devices.Client.Message iotMessage = new(message.Body))
                {
                    iotMessage.ContentEncoding = "utf-8";
                    iotMessage.ContentType = "application/json";

                    message.Properties?.ToList().ForEach(i => iotMessage.Properties.Add(i.Key, i.Value));

                    // Rechecked here because the status callback may have run after the first
                    // check.
                    if (Status == ConnectionStatus.Connected)
                    {
                        await deviceClient.SendEventAsync(iotMessage).ConfigureAwait(false);
                        return new IoTHubResult(MessageStatus.Success, "Message sent successfully");
                    }
                    else
                    {
                        return new IoTHubResult(MessageStatus.Error, "Device client is not connected");
                    }
                }
            }
            catch (Microsoft.Azure.Devices.Client.Exceptions.IotHubException e)
            {
                ExceptionHandler(e);

                // Logs the status and the connectivity value after ExceptionHandler has asked for
                // a refresh.
                Log.Info(LogEnum.C0772, nameof(SendMessageAsync), Status, ServiceUtil.Get<IConfiguration>().GetConnectivityStatus());

                return new IoTHubResult(MessageStatus.Error, "Error in communicating with IoT hub service: " + e.Message);
            }
            catch (SocketException e)
            {
                ExceptionHandler(e);

                Log.Info(LogEnum.C0772, nameof(SendMessageAsync), Status, ServiceUtil.Get<IConfiguration>().GetConnectivityStatus());

                return new IoTHubResult(MessageStatus.Error, "Socket error: " + e.Message);
            }
            catch (WebSocketException e)
            {
                ExceptionHandler(e);

                Log.Info(LogEnum.C0772, nameof(SendMessageAsync), Status, ServiceUtil.Get<IConfiguration>().GetConnectivityStatus());

                return new IoTHubResult(MessageStatus.Error, "WebSocket connection error: " + e.Message);
            }
            catch (Exception e)
            {
                ExceptionHandler(e);

                Log.Info(LogEnum.C0772, nameof(SendMessageAsync), Status, ServiceUtil.Get<IConfiguration>().GetConnectivityStatus());

                return new IoTHubResult(MessageStatus.Error, "Exception occurred sending message: " + e.Message);
            }
        }

        /// <summary>
        /// Returns false when there is no client, when the client is not connected, or when the
        /// update throws. The TwinCollection is built outside the try block, so an exception from
        /// building it reaches the caller instead of becoming false.
        /// </summary>
        public async Task<bool> UpdateReportedPropertiesAsync(string twinJson)
        {
            bool isSuccess = false;

            if (deviceClient is not null && Status == ConnectionStatus.Connected)
            {
                TwinCollection reportedProperties = new TwinCollection(twinJson);

                try
                {
                    // Update the reported properties on the device client, which sends the update to the hub
                    await deviceClient.UpdateReportedPropertiesAsync(reportedProperties).ConfigureAwait(false);
                    isSuccess = true;
                }
                catch (Exception e)
                {
                    Log.Error(LogEnum.P0440, nameof(UpdateReportedPropertiesAsync), e.Message, e.StackTrace);
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// Only the Device_Disabled reason triggers reprovisioning. Any other reason leaves the
        /// Disconnected status set by the caller.
        /// </summary>
        private void TriggerReprovisioningIfNeeded(ConnectionStatusChangeReason reason)
        {
            if (reason == ConnectionStatusChangeReason.Device_Disabled)
            {
                Status = ConnectionStatus.ReprovisioningNeeded;
                OnReprovisioningTriggered.Invoke(this, true);
            }
        }
    }
}

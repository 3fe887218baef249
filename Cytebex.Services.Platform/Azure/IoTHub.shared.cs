/*
 * Keeps one Azure IoT Hub device client over AMQP and exposes its connection state. Connect builds
 * and opens the client and registers handlers for connection status, desired-property updates and
 * cloud-to-device messages. The status handler maps the SDK's status into Status. On each
 * reconnect it fetches the whole twin and routes its desired properties through the same handler
 * as pushed updates, so OnDeviceTwinUpdated fires in both cases. SendMessageAsync sends only while
 * a client exists and Status is Connected, and it turns caught send exceptions into an error
 * IoTHubResult. Status is guarded by deviceClientLock, and building a client is serialized by
 * _initSemaphore.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.File;
using Cytebex.Services.Platform.Logging;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Shared;
using Newtonsoft.Json.Linq;

namespace Cytebex.Services.Platform.Azure
{
    /// <summary>
    /// Azure IoT Hub provides a service to send and receive messages to the cloud.
    /// </summary>
    public class IoTHub : IIoTHub
    {
        #region membervariables
        /// <summary>
        /// Volatile so the null checks in SendMessageAsync, Disconnect and the callbacks see the
        /// client most recently assigned by Connect, which swaps it only while holding
        /// _initSemaphore.
        /// </summary>
        private volatile DeviceClient deviceClient = null;
        private ReceiveMessageCallback receiveMessageHandler;
        private string connectionString;
        /// <summary>
        /// A one-slot semaphore rather than a lock, because Connect must await close, callback
        /// registration and open while holding it.
        /// </summary>
        private readonly SemaphoreSlim _initSemaphore = new SemaphoreSlim(1, 1);
        private readonly object deviceClientLock = new object();
        private ConnectionStatus connectionStatus = ConnectionStatus.Disconnected;
        /// <summary>
        /// Backing field of Status; HandleConnectionStatusChanges writes it from SDK callback
        /// threads.
        /// </summary>
        private volatile ConnectionStatus _connectionStatus = ConnectionStatus.Disconnected;
        #endregion membervariables

        #region events
        /// <summary>
        /// Event raised when the message is received from the cloud.
        /// </summary>
        public event EventHandler<MessageEventArgs> OnMessageReceived;

        /// <summary>
        /// Event raised when cloud update device twin properties.
        /// </summary>
        public event EventHandler<TwinUpdateEventArgs> OnDeviceTwinUpdated;
        #endregion events

        /// <summary>
        /// Azure IoT Hub connection status. Use this to decide if hub is available.
        /// </summary>
        public ConnectionStatus Status
        {
            get
            {
                // Reads and writes share deviceClientLock with the setter.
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
        /// Short-circuits, so the two folders are only counted when the always-connected setting is
        /// false.
        /// </summary>
        public bool AlwaysConnectedOrHasPendingMessage() => KeepIoTHubAlwaysConnected() || HasPendingIoTHubMessage();

        #region public methods

        /// <summary>
        /// Connects to the IoT hub using the specified connection parameters
        /// </summary>
        /// <param name="connectionString">The connection string of the device.</param>
        /// <returns>Returns the connection status of the IoT Hub.</returns>
        public async Task<ConnectionStatus> Connect(string connectionString, bool forceConnect = false)
        {
            // A null connection string leaves any existing client untouched and reports
            // Disconnected.
            if (connectionString == null)
            {
                Log.Info(LogEnum.P0201);
                return ConnectionStatus.Disconnected;
            }

            // lock section to avoid multiple entrance
            if (ShouldClientBeInitialized(this.Status))
            {
                // Double-checked. The outer check skips the semaphore when the status is Connected
                // or Disconnected_Retrying. The inner check repeats it because a caller that held
                // the semaphore may already have moved the status away from Disconnected, in which
                // case this caller builds nothing.
                await _initSemaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (ShouldClientBeInitialized(this.Status))
                    {
                        Log.Debug(LogEnum.P0282);

                        //unsubscribe delegates
                        if (deviceClient != null)
                        {
                            // The old client is closed and disposed before it is replaced, so its
                            // handlers and connection do not outlive it.
                            await AttemptToCloseAsync().ConfigureAwait(false);
                            deviceClient.Dispose();
                            deviceClient = null;
                        }

                        deviceClient = DeviceClient.CreateFromConnectionString(connectionString, TransportType.Amqp);
                        // All handlers are registered before OpenAsync so the status change caused
                        // by opening reaches HandleConnectionStatusChanges.
                        deviceClient.SetConnectionStatusChangesHandler(HandleConnectionStatusChanges);
                        await deviceClient.SetDesiredPropertyUpdateCallbackAsync(OnDesiredPropertyChangedAsync, null).ConfigureAwait(false);
                        receiveMessageHandler = ReceiveDeviceToCloudMessagesAsync;
                        // The client itself is passed as user context, although
                        // ReceiveDeviceToCloudMessagesAsync reads the field instead.
                        await deviceClient.SetReceiveMessageHandlerAsync(receiveMessageHandler, deviceClient).ConfigureAwait(false);

                        await deviceClient.OpenAsync().ConfigureAwait(false);

                    }

                }
                catch (Exception e)
                {
                    // Failures are logged and swallowed, and the semaphore is released in finally.
                    // The caller learns the outcome only from the returned Status, which keeps
                    // whatever the status handler last set.
                    Log.Error(LogEnum.P0301, args: new object[] { e.Message, e.StackTrace });
                }
                finally
                {
                    _initSemaphore.Release();
                }
            }
            // May still be Disconnected if opening failed or the SDK has not yet reported the new
            // status.
            return Status;
        }

        /// <summary>
        /// Disconnects from the device client and closes the connection.
        /// </summary>
        public async void Disconnect()
        {
            // The client is closed but not disposed or nulled. Because Status becomes
            // Disconnected, the next Connect sees ShouldClientBeInitialized true and disposes and
            // replaces it.
            if (deviceClient != null)
            {
                Log.Debug(LogEnum.P0205);
                await AttemptToCloseAsync().ConfigureAwait(false);

                Status = ConnectionStatus.Disconnected;
                Log.Debug(LogEnum.P0206);
            }
        }

        /// <summary>
        /// Sends a device-to-cloud message.
        /// </summary>
        /// <param name="message">The message to be sent to the cloud.</param>
        public async Task<IoTHubResult> SendMessageAsync(Message message, bool retryOnException = true)
        {
            // Checks run cheapest-first: missing message, missing client, then Status. Each
            // returns an error result without sending.
            if (message == null)
            {
                return new IoTHubResult(MessageStatus.Error, "Message is null");
            }

            if (deviceClient == null)
            {
                return new IoTHubResult(MessageStatus.Error, "IoT device client is not initialized");
            }

            if (Status != ConnectionStatus.Connected)
            {
                return new IoTHubResult(MessageStatus.Error, "IoT device client is not connected");
            }

            string messageString = message.Body.Utf8Decode();

            try
            {
                // The SDK message is disposed by using once the send completes or throws.
                using (var iotMessage = new Microsoft.Azure.Devices.Client.Message(message.Body))
                {
                    iotMessage.ContentEncoding = "utf-8";
                    iotMessage.ContentType = "application/json";
                    message.Properties?.ToList()?.ForEach(i => iotMessage.Properties.Add(i.Key, i.Value));

                    // Status is checked again because the status callback can change it between
                    // the early check and this point.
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
            catch (IotHubException e)
            {
                // Every catch follows the same steps: ExceptionHandler forces a connectivity
                // refresh and logs, then Status and a non-forced connectivity reading are logged,
                // and the exception text is returned. The specific socket and hub types precede
                // the general Exception so each gets its own message prefix.
                ExceptionHandler(e);
                Log.Info(LogEnum.C0772, args: new object[] { Status, ServiceUtil.Get<Configuration.IConfiguration>().GetConnectivityStatus(false) });
                return new IoTHubResult(MessageStatus.Error, "Error in communicating with IoT hub service: " + e.Message);
            }
            catch (SocketException e)
            {
                ExceptionHandler(e);
                Log.Info(LogEnum.C0772, args: new object[] { Status, ServiceUtil.Get<Configuration.IConfiguration>().GetConnectivityStatus(false) });
                return new IoTHubResult(MessageStatus.Error, "Socket error: " + e.Message);
            }
            catch (WebSocketException e)
            {
                ExceptionHandler(e);
                Log.Info(LogEnum.C0772, args: new object[] { Status, ServiceUtil.Get<Configuration.IConfiguration>().GetConnectivityStatus(false) });
                return new IoTHubResult(MessageStatus.Error, "WebSocket connection error: " + e.Message);
            }
            catch (Exception e)
            {
                ExceptionHandler(e);
                Log.Info(LogEnum.C0772, args: new object[] { Status, ServiceUtil.Get<Configuration.IConfiguration>().GetConnectivityStatus(false) });
                return new IoTHubResult(MessageStatus.Error, "Exception occurred sending message: " + e.Message);
            }
        }
        #endregion public methods

        #region private methods
        /// <summary>
        /// Handles change of connection status from the cloud
        /// </summary>
        /// <param name="status">The status of the connection.</param>
        /// <param name="reason">The reason why the connection status has changed.</param>
        private async void HandleConnectionStatusChanges(Microsoft.Azure.Devices.Client.ConnectionStatus status, ConnectionStatusChangeReason reason)
        {
            Log.Info(LogEnum.P0296, args: new object[] { status, reason });

            // Each of the four SDK statuses maps to the value of the same name; any other value
            // leaves Status unchanged.
            switch (status)
            {
                case Microsoft.Azure.Devices.Client.ConnectionStatus.Connected:
                    // Status is set before the twin sync so sends can proceed while GetTwinAsync
                    // runs.
                    Status = ConnectionStatus.Connected;
                    // Manually sync device twin when the iot hub is connect again 
                    await SynchronizeDeviceTwinAsync().ConfigureAwait(false);
                    // Twin fetch errors are caught inside SynchronizeDeviceTwinAsync, so this
                    // async void handler does not surface them.
                    break;

                case Microsoft.Azure.Devices.Client.ConnectionStatus.Disabled:
                    Status = ConnectionStatus.Disabled;
                    break;

                case Microsoft.Azure.Devices.Client.ConnectionStatus.Disconnected:
                    Status = ConnectionStatus.Disconnected;
                    break;

                case Microsoft.Azure.Devices.Client.ConnectionStatus.Disconnected_Retrying:
                    Status = ConnectionStatus.Disconnected_Retrying;
                    break;
            }
        }

        /// <summary>
        /// Used both for SDK pushes and by SynchronizeDeviceTwinAsync. It runs on the thread pool,
        /// parses the collection's JSON into a JObject and raises OnDeviceTwinUpdated only when
        /// parsing succeeds. A null collection is logged as an error.
        /// </summary>
        private Task OnDesiredPropertyChangedAsync(TwinCollection desiredProperties, object userContext)
        {
            return Task.Run(() =>
            {
                if (desiredProperties != null)
                {
                    var json = desiredProperties.ToJson();

                    Log.Debug(LogEnum.P0142, args: new object[] { json });
                    JObject properties = null;

                    try
                    {
                        // On malformed JSON, properties stays null, so the event is skipped after
                        // the error is logged.
                        properties = JObject.Parse(json);
                    }
                    catch (Newtonsoft.Json.JsonException jsonEx)
                    {
                        Log.Error(LogEnum.C0767, jsonEx, args: new object[] { json });
                    }

                    if (properties != null)
                    {
                        OnDeviceTwinUpdated?.Invoke(this, new TwinUpdateEventArgs(properties));
                    }
                }
                else
                {
                    Log.Error(LogEnum.P0297);
                }
            });
        }

        /// <summary>
        /// Called when message is received from the cloud.
        /// </summary>
        /// <param name="receivedMessage">The message received from the cloud.</param>
        /// <returns>Local completion task</returns>
        private async Task ReceiveDeviceToCloudMessagesAsync(Microsoft.Azure.Devices.Client.Message receivedMessage, object userContext)
        {
            if (receivedMessage != null)
            {
                // The bytes are decoded only for the debug log, with newlines stripped. The event
                // receives the raw bytes and a dictionary copy of the properties.
                var data = receivedMessage.GetBytes();
                var body = Encoding.Default.GetString(data);
                var properties = receivedMessage.Properties;

                var iotMessage = new Message(data, properties.ToDictionary(prop => prop.Key, prop => prop.Value));

                Log.Debug(LogEnum.P0133, args: new object[] { body.Replace("\n", string.Empty) });
                // Complete message callbacks on separate task so we don't bring down the listener
                TaskUtil.FireAndForget(() =>
                {
                    // Raised on a separate task so a slow or throwing subscriber cannot delay
                    // CompleteAsync or stop the receive handler.
                    OnMessageReceived.Invoke(this, new MessageEventArgs(iotMessage));
                });

                //inform the back-end that this message has been received
                try
                {
                    // Complete on the original thread for the callback
                    await deviceClient.CompleteAsync(receivedMessage).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.Error(LogEnum.P0298, args: new object[] { e.Message });
                }
            }
            else
            {
                Log.Error(LogEnum.P0299);
            }
        }

        /// <summary>
        /// Handles exceptions from the cloud callbacks.
        /// </summary>
        /// <param name="e">The exception that occured.</param>
        private void ExceptionHandler(Exception e)
        {
            // Forces a connectivity refresh and discards the result. The exception then selects
            // one of three log codes: a null reference while no client exists, a timeout, or
            // anything else.
            ServiceUtil.Get<IConfiguration>().GetConnectivityStatus(true);
            if (e is NullReferenceException && deviceClient == null)
            {
                Log.Error(LogEnum.P0086, e);
            }
            else if (e is System.TimeoutException)
            {
                Log.Error(LogEnum.P0087, e);
            }
            else
            {
                Log.Error(LogEnum.P0088, e);
            }
        }

        private bool ShouldClientBeInitialized(ConnectionStatus connectionStatus)
        {
            // Only Disconnected and Disabled trigger a rebuild. Disconnected_Retrying is left to
            // the SDK's own retry, and Connected needs nothing.
            return connectionStatus == ConnectionStatus.Disconnected || connectionStatus == ConnectionStatus.Disabled;
        }

        private async Task AttemptToCloseAsync()
        {
            try
            {
                // Close errors are logged, not rethrown, so Connect can still dispose and replace
                // the client and Disconnect still sets Status.
                await deviceClient.CloseAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.P0300, args: new object[] { e.Message });
            }
        }

        private async Task SynchronizeDeviceTwinAsync()
        {
            if (deviceClient != null)
            {
                Twin twin = null;
                try
                {
                    // Reads the full twin so subscribers receive the current desired properties
                    // after every reconnect.
                    twin = await deviceClient.GetTwinAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.Error(LogEnum.P0302, e, args: new object[] { e.Message, e.StackTrace });
                }

                // A failed fetch leaves twin null, and then no event is raised.
                if (twin != null && twin.Properties != null)
                {
                    await OnDesiredPropertyChangedAsync(twin.Properties.Desired, null).ConfigureAwait(false);
                }
            }
        }

        private bool HasPendingIoTHubMessage()
        {
            // Counts only top-level files. For example, 0 hub files and 2 session records give 2,
            // so the method returns true.
            var iotFilesCount = ServiceUtil.Get<IFileSystem>().LocalStorage.GetFolder(FileSystem.FOLDER_IOT_HUB)
                                .GetFiles() //Only root files currentlty
                                .Count;

            var noRecordFilesCount = ServiceUtil.Get<IFileSystem>().LocalStorage.GetFolder(FileSystem.FOLDER_SESSION_RECORDS)
                                    .GetFiles()
                                    .Count;

            return (iotFilesCount + noRecordFilesCount) > 0;
        }

        private bool KeepIoTHubAlwaysConnected()
        {
            var remotePlatformConfigDAO = Repository.Get<IRemotePlatformConfigDAO>();
            // If the config, its Azure section or the flag is missing, the value defaults to true,
            // so the hub stays connected unless the flag is explicitly false.
            var iotHubAlwaysConnected = remotePlatformConfigDAO.RemotePlatformConfigData?.AzureConfig?.IoTHubAlwaysConnected ?? true;

            if (iotHubAlwaysConnected)
            {
                Log.Debug(LogEnum.C0802);
                return true;
            }

            return false;
        }
        #endregion private methods
    }
}

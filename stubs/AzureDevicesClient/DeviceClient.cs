// Stand-in for Microsoft.Azure.Devices.Client (not served here): the members that
// Cytebex.Services.Platform/Azure/IoTHub.shared.cs calls, speaking HTTP to the IoT hub of stubs/Cloud
// named by the connection string's HostName (for example HostName=127.0.0.1:5080).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Shared;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices.Client
{
    /// <summary>
    /// Transport named by the caller. Every transport here is HTTP to the local hub.
    /// </summary>
    public enum TransportType
    {
        Amqp,
        Http1,
        Mqtt
    }

    /// <summary>
    /// State of the client's link to the hub, reported through the status handler.
    /// </summary>
    public enum ConnectionStatus
    {
        Disconnected,
        Connected,
        Disconnected_Retrying,
        Disabled
    }

    /// <summary>
    /// Why the connection status changed.
    /// </summary>
    public enum ConnectionStatusChangeReason
    {
        Connection_Ok,
        Expired_SAS_Token,
        Device_Disabled,
        Bad_Credential,
        Retry_Expired,
        No_Network,
        Communication_Error,
        Client_Close
    }

    /// <summary>
    /// Called when the connection status changes.
    /// </summary>
    public delegate void ConnectionStatusChangesHandler(ConnectionStatus status, ConnectionStatusChangeReason reason);

    /// <summary>
    /// Called with each cloud-to-device message.
    /// </summary>
    public delegate Task ReceiveMessageCallback(Message message, object userContext);

    /// <summary>
    /// Called with the desired properties when the hub's twin changes.
    /// </summary>
    public delegate Task DesiredPropertyUpdateCallback(TwinCollection desiredProperties, object userContext);

    /// <summary>
    /// A device's client of the hub. Once open it polls the hub for cloud-to-device messages, and the
    /// hub's reply carries the twin version, so a changed twin is fetched and handed to the desired
    /// property callback.
    /// </summary>
    public sealed class DeviceClient : IDisposable
    {
        #region membervariables
        private readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly string hostName;
        private readonly string deviceId;
        private readonly byte[] key;
        private ConnectionStatusChangesHandler statusHandler;
        private ReceiveMessageCallback receiveCallback;
        private object receiveContext;
        private DesiredPropertyUpdateCallback desiredCallback;
        private object desiredContext;
        private CancellationTokenSource pollCancellation;
        private long twinVersion = -1;
        private ConnectionStatus status = ConnectionStatus.Disconnected;
        #endregion membervariables

        private DeviceClient(string hostName, string deviceId, byte[] key)
        {
            this.hostName = hostName;
            this.deviceId = deviceId;
            this.key = key;
        }

        #region public methods
        /// <summary>
        /// Creates a client from "HostName=...;DeviceId=...;SharedAccessKey=...".
        /// </summary>
        public static DeviceClient CreateFromConnectionString(string connectionString, TransportType transportType)
        {
            var parts = connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries)
                                        .Select(p => p.Split('=', 2))
                                        .ToDictionary(p => p[0].Trim(), p => p.Length > 1 ? p[1].Trim() : string.Empty, StringComparer.OrdinalIgnoreCase);

            if (!parts.TryGetValue("HostName", out var host) || !parts.TryGetValue("DeviceId", out var id) || !parts.TryGetValue("SharedAccessKey", out var sharedKey))
            {
                throw new ArgumentException("The connection string needs HostName, DeviceId and SharedAccessKey", nameof(connectionString));
            }

            return new DeviceClient(host, id, Convert.FromBase64String(sharedKey));
        }

        /// <summary>
        /// Sets the handler told of each connection status change.
        /// </summary>
        public void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler handler) => statusHandler = handler;

        /// <summary>
        /// Sets the callback for desired property changes.
        /// </summary>
        public Task SetDesiredPropertyUpdateCallbackAsync(DesiredPropertyUpdateCallback callback, object userContext)
        {
            desiredCallback = callback;
            desiredContext = userContext;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets the callback for cloud-to-device messages.
        /// </summary>
        public Task SetReceiveMessageHandlerAsync(ReceiveMessageCallback callback, object userContext)
        {
            receiveCallback = callback;
            receiveContext = userContext;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reaches the hub with the device's credentials, reports Connected and starts polling.
        /// Throws IotHubException when the hub refuses or cannot be reached.
        /// </summary>
        public async Task OpenAsync()
        {
            twinVersion = (await GetTwinAsync().ConfigureAwait(false)).Version;
            pollCancellation?.Cancel();
            pollCancellation = new CancellationTokenSource();
            ChangeStatus(ConnectionStatus.Connected, ConnectionStatusChangeReason.Connection_Ok);
            var token = pollCancellation.Token;
            _ = Task.Run(() => PollAsync(token));
        }

        /// <summary>
        /// Stops polling and reports Disabled.
        /// </summary>
        public Task CloseAsync()
        {
            pollCancellation?.Cancel();
            ChangeStatus(ConnectionStatus.Disabled, ConnectionStatusChangeReason.Client_Close);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends a device-to-cloud message; its properties travel as iothub-app-* headers.
        /// </summary>
        public async Task SendEventAsync(Message message)
        {
            var request = NewRequest(HttpMethod.Post, $"devices/{deviceId}/messages/events");
            request.Content = new ByteArrayContent(message.GetBytes());
            if (message.ContentType != null)
            {
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(message.ContentType) { CharSet = message.ContentEncoding };
            }
            foreach (var property in message.Properties)
            {
                request.Headers.TryAddWithoutValidation("iothub-app-" + property.Key, property.Value);
            }
            await SendAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Tells the hub that a received message is done with, so it is not delivered again.
        /// </summary>
        public async Task CompleteAsync(Message message)
        {
            await SendAsync(NewRequest(HttpMethod.Delete, $"devices/{deviceId}/messages/deviceBound/{Uri.EscapeDataString(message.LockToken)}")).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the device's twin from the hub.
        /// </summary>
        public async Task<Twin> GetTwinAsync()
        {
            var response = await SendAsync(NewRequest(HttpMethod.Get, $"twins/{deviceId}")).ConfigureAwait(false);
            var json = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            return new Twin
            {
                Version = json.Value<long?>("version") ?? 0,
                Properties = new TwinProperties
                {
                    Desired = new TwinCollection((json["properties"]?["desired"] as JObject) ?? new JObject())
                }
            };
        }

        /// <summary>
        /// Stops polling and releases the HTTP client.
        /// </summary>
        public void Dispose()
        {
            pollCancellation?.Cancel();
            httpClient.Dispose();
        }
        #endregion public methods

        #region private methods
        /// <summary>
        /// Asks the hub for the next message, waiting on the hub's side up to 20 s. A failed request
        /// reports Disconnected_Retrying and is tried again every 5 s; a refused device ends the poll.
        /// </summary>
        private async Task PollAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var response = await httpClient.SendAsync(NewRequest(HttpMethod.Get, $"devices/{deviceId}/messages/deviceBound?wait=20&twinVersion={twinVersion}"), token).ConfigureAwait(false);
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.NotFound)
                    {
                        ChangeStatus(ConnectionStatus.Disconnected, response.StatusCode == HttpStatusCode.NotFound ? ConnectionStatusChangeReason.Device_Disabled : ConnectionStatusChangeReason.Bad_Credential);
                        return;
                    }
                    response.EnsureSuccessStatusCode();
                    if (status != ConnectionStatus.Connected)
                    {
                        ChangeStatus(ConnectionStatus.Connected, ConnectionStatusChangeReason.Connection_Ok);
                    }

                    if (response.Headers.TryGetValues("iothub-twin-version", out var versions) && long.TryParse(versions.First(), out var version) && version != twinVersion)
                    {
                        var twin = await GetTwinAsync().ConfigureAwait(false);
                        twinVersion = twin.Version;
                        if (desiredCallback != null)
                        {
                            await desiredCallback(twin.Properties.Desired, desiredContext).ConfigureAwait(false);
                        }
                    }

                    if (response.StatusCode == HttpStatusCode.OK && receiveCallback != null)
                    {
                        var message = new Message(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false))
                        {
                            LockToken = response.Headers.ETag?.Tag.Trim('"'),
                            ContentType = response.Content.Headers.ContentType?.MediaType,
                            ContentEncoding = response.Content.Headers.ContentType?.CharSet
                        };
                        foreach (var header in response.Headers.Where(h => h.Key.StartsWith("iothub-app-", StringComparison.OrdinalIgnoreCase)))
                        {
                            message.Properties[header.Key.Substring("iothub-app-".Length)] = header.Value.First();
                        }
                        await receiveCallback(message, receiveContext).ConfigureAwait(false);
                    }
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    if (status != ConnectionStatus.Disconnected_Retrying)
                    {
                        ChangeStatus(ConnectionStatus.Disconnected_Retrying, ConnectionStatusChangeReason.Communication_Error);
                    }
                    await Task.Delay(TimeSpan.FromSeconds(5), token).ContinueWith(_ => { }).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private void ChangeStatus(ConnectionStatus newStatus, ConnectionStatusChangeReason reason)
        {
            status = newStatus;
            statusHandler?.Invoke(newStatus, reason);
        }

        /// <summary>
        /// Builds a request signed with a shared access signature, as the hub expects:
        /// sr=host/devices/id, sig=HMAC-SHA256(key, sr + "\n" + se), se=expiry in Unix seconds.
        /// </summary>
        private HttpRequestMessage NewRequest(HttpMethod method, string path)
        {
            string resource = $"{hostName}/devices/{deviceId}";
            string expiry = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds().ToString();
            string signature;
            using (var hmac = new HMACSHA256(key))
            {
                signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(resource + "\n" + expiry)));
            }

            var request = new HttpRequestMessage(method, $"http://{hostName}/{path}");
            request.Headers.TryAddWithoutValidation("Authorization",
                $"SharedAccessSignature sr={Uri.EscapeDataString(resource)}&sig={Uri.EscapeDataString(signature)}&se={expiry}");
            return request;
        }

        /// <summary>
        /// Sends a request and turns a failure into IotHubException.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            HttpResponseMessage response;
            try
            {
                response = await httpClient.SendAsync(request).ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                throw new IotHubException(e.Message, e, isTransient: true);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new IotHubException($"The hub answered {(int)response.StatusCode} {response.ReasonPhrase}", isTransient: (int)response.StatusCode >= 500);
            }
            return response;
        }
        #endregion private methods
    }

    /// <summary>
    /// A message to or from the hub: a body and string properties.
    /// </summary>
    public sealed class Message : IDisposable
    {
        private readonly byte[] body;

        /// <summary>
        /// Creates a message with the given body.
        /// </summary>
        public Message(byte[] body)
        {
            this.body = body ?? new byte[0];
        }

        /// <summary>
        /// Application properties of the message.
        /// </summary>
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Encoding of the body, for example utf-8.
        /// </summary>
        public string ContentEncoding { get; set; }

        /// <summary>
        /// Media type of the body, for example application/json.
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// The hub's token for a received message, which CompleteAsync hands back.
        /// </summary>
        public string LockToken { get; internal set; }

        /// <summary>
        /// The body.
        /// </summary>
        public byte[] GetBytes() => body;

        /// <summary>
        /// Nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Microsoft.Azure.Devices.Client.Exceptions
{
    /// <summary>
    /// A failure talking to the hub.
    /// </summary>
    public class IotHubException : Exception
    {
        /// <summary>
        /// Creates the exception.
        /// </summary>
        public IotHubException(string message, Exception innerException = null, bool isTransient = false) : base(message, innerException)
        {
            IsTransient = isTransient;
        }

        /// <summary>
        /// Creates the exception.
        /// </summary>
        public IotHubException(string message, bool isTransient) : this(message, null, isTransient)
        {
        }

        /// <summary>
        /// True when trying again may succeed.
        /// </summary>
        public bool IsTransient { get; }
    }
}

namespace Microsoft.Azure.Devices.Shared
{
    /// <summary>
    /// A device's twin as the hub holds it.
    /// </summary>
    public class Twin
    {
        /// <summary>
        /// Version of the twin, raised by the hub on every change.
        /// </summary>
        public long Version { get; set; }

        /// <summary>
        /// Its desired properties.
        /// </summary>
        public TwinProperties Properties { get; set; } = new TwinProperties();
    }

    /// <summary>
    /// The twin's desired properties.
    /// </summary>
    public class TwinProperties
    {
        /// <summary>
        /// Properties the back end asks for.
        /// </summary>
        public TwinCollection Desired { get; set; } = new TwinCollection();
    }

    /// <summary>
    /// A JSON object of twin properties.
    /// </summary>
    public class TwinCollection
    {
        private readonly JObject json;

        /// <summary>
        /// An empty collection.
        /// </summary>
        public TwinCollection() : this(new JObject())
        {
        }

        internal TwinCollection(JObject json)
        {
            this.json = json;
        }

        /// <summary>
        /// The properties as JSON text.
        /// </summary>
        public string ToJson() => json.ToString(Newtonsoft.Json.Formatting.None);
    }
}

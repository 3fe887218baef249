/*
 * Declares the connection and per-message status enums and the IoT hub client contract: connect
 * with a connection string, disconnect, send messages asynchronously, and raise events for
 * received messages and twin updates.
 */
using System;
using System.Threading.Tasks;

namespace Cytebex.Services.Platform.Azure
{
    public enum ConnectionStatus
	{
		Disconnected,
		Connected,
		Disconnected_Retrying,
		Disabled,
		Connecting
	}

	public enum MessageStatus
	{
		Success,
		Failure,
		Timeout,
		Error,
		/// <summary>
		/// The hub does not know this device.
		/// </summary>
		DeviceNotFound
	}

    public interface IIoTHub
    {
        event EventHandler<MessageEventArgs> OnMessageReceived;
        event EventHandler<TwinUpdateEventArgs> OnDeviceTwinUpdated;

        ConnectionStatus Status { get; }
        /// <summary>
        /// Returns the resulting ConnectionStatus rather than only updating Status.
        /// </summary>
        Task<ConnectionStatus> Connect(string connectionString, bool forceConnect = false);
        void Disconnect();
        Task<IoTHubResult> SendMessageAsync(Message message, bool retryOnException = true);
        bool AlwaysConnectedOrHasPendingMessage();
    }
}

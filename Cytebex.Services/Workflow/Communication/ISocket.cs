namespace Cytebex.Services.Workflow.Communication
{
    using System;

    /// <summary>
    /// The socket interface which provides an abstraction for data communication channels.
    /// </summary>
    public interface ISocket
    {
        /// <summary>
        /// Reconnecting event signaled when the socket has been lost.
        /// </summary>
        event EventHandler ReconnectingEvent;

        /// <summary>
        /// Reconnected event signaled when the socket and associated channels have been reconnected.
        /// </summary>
        event EventHandler ReconnectedEvent;

        /// <summary>
        /// Disconnected event is signaled when the socket has been closed.
        /// </summary>
        event EventHandler DisconnectedEvent;

        /// <summary>
        /// Gets the socket name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Reads N bytes from the communication channel (throws TimeoutExeption if timeout occurs first).
        /// </summary>
        /// <param name="timeout">The maximum time to block for data before throwing.</param>
        /// <returns>The read result.</returns>
        ReadResult Read(int timeout);

        /// <summary>
        /// Writes the supplied data (blocking until complete) to the communication channel.
        /// Raw packet format: H , Data (N length copied into data), CRC.
        /// </summary>
        /// <param name="data">The data to be sent.</param>
        /// <param name="forced">A value indicating whether the write should be forced regardless of state.</param>
        void Write(byte[] data, bool forced);

        /// <summary>
        /// For message sending and receiving concerns. This function calls and bypasses all the current read/write protections in order to perform such task.
        /// </summary>
        /// <param name="abortCommand">The transport protocol abort command and associated meta data.</param>
        /// <returns>The read result.</returns>
        ReadResult AbortLastCommand(byte[] abortCommand);

        /// <summary>
        /// Gets a value indicating whether socket is currently reconnecting.
        /// </summary>
        bool IsReconnecting { get; }

        /// <summary>
        /// Gets a value indicating whether socket is currently disconnected.
        /// </summary>
        bool IsDisconnected { get; }
    }
}

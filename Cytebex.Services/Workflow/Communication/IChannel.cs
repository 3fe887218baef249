namespace Cytebex.Services.Workflow.Communication
{
    /// <summary>
    /// The response status of reading.
    /// </summary>
    public enum ReadResultCode
    {
        /// <summary>
        /// Default value indicates that the value has not been set.
        /// </summary>
        NotSet,

        /// <summary>
        /// Successfully read new data.
        /// </summary>
        Successful,

        /// <summary>
        /// Failed to read new data.
        /// </summary>
        Failed,

        /// <summary>
        /// Timeout while waiting to read new data.
        /// </summary>
        Timeout,

        /// <summary>
        /// Read was aborted by external requester.
        /// </summary>
        Aborted,

        /// <summary>
        /// Message is invalid.
        /// </summary>
        InvalidMessageLength,

        /// <summary>
        /// CRC mismatched.
        /// </summary>
        CrcCorruption
    }

    /// <summary>
    /// The channel interface which provides an abstract data channel.
    /// </summary>
    public interface IChannel
    {
        /// <summary>
        /// Gets the socket maintaining the channel (only valid after the channel has been opened).
        /// </summary>
        ISocket Socket { get; }
    }
}

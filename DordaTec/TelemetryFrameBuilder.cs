namespace DordaTec
{
    /// <summary>
    /// Telemetry frame data identifier.
    /// </summary>
    internal enum TelemetryFrameDataIdentifier : byte
    {
        /// <summary>
        /// Complete.
        /// </summary>
        Complete = 0x00,

        /// <summary>
        /// Start.
        /// </summary>
        Start = 0x01,

        /// <summary>
        /// Continue.
        /// </summary>
        Continue = 0x02,

        /// <summary>
        /// End.
        /// </summary>
        End = 0x03
    };

    /// <summary>
    /// Telemetry frame type.
    /// </summary>
    internal enum TelemetryFrameType : byte
    {
        /// <summary>
        /// Service application.
        /// </summary>
        ServiceApp = 0x01,

        /// <summary>
        /// DIM.
        /// </summary>
        DIM = 0x02,

        /// <summary>
        /// RT.
        /// </summary>
        RT = 0x03,

        /// <summary>
        /// Invalid.
        /// </summary>
        Invalid = 0xFF
    }
}

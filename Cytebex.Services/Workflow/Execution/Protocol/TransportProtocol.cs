namespace Cytebex.Services.Workflow.Execution.Protocol
{
    /// <summary>
    /// The set of transport layer response types.
    /// </summary>
    public enum ResponseType : byte
    {
        /// <summary>
        /// Get response type.
        /// </summary>
        Get = 0x60,

        /// <summary>
        /// Set response type.
        /// </summary>
        Set = 0x61,

        /// <summary>
        /// Execute response type.
        /// </summary>
        Execute = 0x62,

        /// <summary>
        /// Abort response type.
        /// </summary>
        Abort = 0x63
    }

    /// <summary>
    /// The set of transport layer request types.
    /// </summary>
    public enum RequestType : byte
    {
        /// <summary>
        /// Get attribute respond type.
        /// </summary>
        GetAttribute = 0x60,

        /// <summary>
        /// Get object respond type.
        /// </summary>
        GetObject = 0x61,

        /// <summary>
        /// Set attribute respond type.
        /// </summary>
        SetAttribute = 0x62,

        /// <summary>
        /// Set attribute mask respond type.
        /// </summary>
        SetAttributeMask = 0x63,

        /// <summary>
        /// Execute respond type.
        /// </summary>
        Execute = 0x64,

        /// <summary>
        /// Abort respond type.
        /// </summary>
        Abort = 0x65
    }

    /// <summary>
    /// The set of transport layer responses.
    /// </summary>
    public enum ResponseStatus : byte
    {
        // Application Layer Errors	00-09	30-39	The transport protocol was able to deliver the request to the application layer but the
        // application Reject or failed to execute the request. The responds status code is returned
        /// <summary>
        /// Command has been completed.
        /// </summary>
        Completed = 0x00,

        /// <summary>
        /// Invalid application layer state Reject or failed to execute the request.
        /// </summary>
        InvalidState = 0x01,

        /// <summary>
        /// The application layer rejected the request.
        /// </summary>
        Rejected = 0x02,

        /// <summary>
        /// The application layer failed the request.
        /// </summary>
        Failed = 0x03,

        /// <summary>
        /// The request was aborted.
        /// </summary>
        Aborted = 0x04,

        /// <summary>
        /// The request is pending.
        /// </summary>
        Pending = 0x05,

        /// <summary>
        /// The request is out of sequence.
        /// </summary>
        OutOfSequence = 0x06,

        /// <summary>
        /// The request is malformed.
        /// </summary>
        Malformed = 0x07,

        /// <summary>
        /// There is a command collision.
        /// </summary>
        FailedCommandCollision = 0x08,

        /// <summary>
        /// No command is currently ongoing.
        /// </summary>
        FailedNoCommandOngoing = 0x09
    }

    /// <summary>
    /// The set of method layer responses.
    /// </summary>
    public enum MethodResultEnum : byte
    {
        /// <summary>
        /// An illegal method was requested.
        /// </summary>
        IllegalMethod = 0x02
    }

    /// <summary>
    /// The set of attribute layer failure codes.
    /// </summary>
    public enum AttributeFailureCode : byte
    {
        /// <summary>
        /// An illegal attribute id was requested.
        /// </summary>
        IllegalId = 0x01
    }
}

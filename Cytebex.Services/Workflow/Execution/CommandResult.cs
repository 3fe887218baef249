namespace Cytebex.Services.Workflow.Execution
{
    using Cytebex.Services.Workflow.Execution.Protocol;

    /// <summary>
    /// The set of command results.
    /// </summary>
    public enum CommandResult
    {
        /// <summary>
        /// Command is completed.
        /// </summary>
        Completed = (int)ResponseStatus.Completed,

        /// <summary>
        /// Command is invalid.
        /// </summary>
        InvalidState = (int)ResponseStatus.InvalidState,

        /// <summary>
        /// Command is rejected.
        /// </summary>
        Rejected = (int)ResponseStatus.Rejected,

        /// <summary>
        /// Command has failed.
        /// </summary>
        Failed = (int)ResponseStatus.Failed,

        /// <summary>
        /// Command is aborted.
        /// </summary>
        Aborted = (int)ResponseStatus.Aborted,

        /// <summary>
        /// Command is pending.
        /// </summary>
        Pending = (int)ResponseStatus.Pending,

        /// <summary>
        /// Command is out of sequence.
        /// </summary>
        OutOfSequence = (int)ResponseStatus.OutOfSequence,

        /// <summary>
        /// Command is malformed.
        /// </summary>
        Malformed = (int)ResponseStatus.Malformed,

        /// <summary>
        /// Values up to here mirror the ResponseStatus byte codes 0x00 to 0x09, so a device status
        /// can be cast straight to CommandResult.
        /// </summary>
        FailedCommandCollision = (int)ResponseStatus.FailedCommandCollision,

        FailedNoCommandOngoing = (int)ResponseStatus.FailedNoCommandOngoing,

        /// <summary>
        /// Values from 10 upward are local failures with no ResponseStatus counterpart. They start
        /// above 0x09 so they never collide with a device code.
        /// </summary>
        FailedUndefined = 10,

        FailedBluetoothOff = 11,

        FailedBleSessionChanged = 12,

        FailedBleSessionConfirmationError = 13,

        /// <summary>
        /// Each local failure keeps its own number, so a cast from a ResponseStatus value maps to
        /// the matching entry. New device codes added to ResponseStatus would clash with these.
        /// </summary>
        FailedConnectionInterrupted = 14,

        CommunicationFailure = 15,

        /// <summary>
        /// A dynamic command whose generated commands have not run yet.
        /// </summary>
        Skipped = 16
    }
}

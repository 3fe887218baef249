namespace Cytebex.Services.Workflow.Execution
{
    /// <summary>
    /// The set of ble session confirmation results.
    /// </summary>
    internal enum BleSessionConfirmationResult
    {
        /// <summary>
        /// The session was confirmed.
        /// </summary>
        Success,

        /// <summary>
        /// The session confirmation failed.
        /// </summary>
        Failed,

        /// <summary>
        /// The session confirmation had an error.
        /// </summary>
        Error,

        /// <summary>
        /// The connection was interrupted during confirmation.
        /// </summary>
        ConnectionInterupted
    }
}

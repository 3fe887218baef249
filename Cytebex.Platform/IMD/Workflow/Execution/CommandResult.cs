/*
 * Results of running a command. The first ten members follow the same order as ResponseStatus 0–9,
 * so Completed is 0 and FailedNoCommandOngoing is 9 in both. The members after those add local
 * failures such as Bluetooth off or a changed session.
 */
namespace Cytebex.Platform.IMD.Workflow.Execution
{
    public enum CommandResult
    {
        Completed,
        InvalidState,
        Rejected,
        Failed,
        Aborted,
        Pending,
        OutOfSequence,
        Malformed,
        FailedCommandCollision,
        FailedNoCommandOngoing,
        FailedUndefined,
        FailedBluetoothOff,
        FailedBleSessionChanged,
        FailedBleSessionConfirmationError,
        FailedConnectionInterrupted,
        CommunicationFailure
    }
}

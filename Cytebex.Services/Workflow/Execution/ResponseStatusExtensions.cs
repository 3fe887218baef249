/*
 * Maps a protocol response status to the command result with the same name, one case for each
 * listed status. Any other value, such as an undefined integer cast to the enum, becomes
 * CommunicationFailure instead of throwing.
 */
using Cytebex.Services.Workflow.Execution.Protocol;

namespace Cytebex.Services.Workflow.Execution
{
    public static class ResponseStatusExtensions
    {
        public static CommandResult AsCommandResult(this ResponseStatus responseStatus)
        {
            switch (responseStatus)
            {
                case ResponseStatus.Aborted:
                    return CommandResult.Aborted;
                case ResponseStatus.Completed:
                    return CommandResult.Completed;
                case ResponseStatus.Failed:
                    return CommandResult.Failed;
                case ResponseStatus.FailedCommandCollision:
                    return CommandResult.FailedCommandCollision;
                case ResponseStatus.FailedNoCommandOngoing:
                    return CommandResult.FailedNoCommandOngoing;
                case ResponseStatus.InvalidState:
                    return CommandResult.InvalidState;
                case ResponseStatus.Malformed:
                    return CommandResult.Malformed;
                case ResponseStatus.OutOfSequence:
                    return CommandResult.OutOfSequence;
                case ResponseStatus.Pending:
                    return CommandResult.Pending;
                case ResponseStatus.Rejected:
                    return CommandResult.Rejected;
                // An unmapped status is reported as a communication failure, so a new
                // ResponseStatus member needs its own case here to keep its meaning.
                default:
                    return CommandResult.CommunicationFailure;
            }
        }
    }
}

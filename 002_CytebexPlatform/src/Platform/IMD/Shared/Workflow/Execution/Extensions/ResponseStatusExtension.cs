/*
 * Translates a protocol ResponseStatus into the workflow's CommandResult, mapping each listed
 * status to the result of the same name.
 */
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;

namespace Cytebex.Platform.IMD.Workflow.Execution
{
    /// <summary>
    /// Extensions to the response status
    /// </summary>
    public static class ResponseStatusExtensions
    {
        /// <summary>
        /// DecodingProtocol.DecodeResponseStatus casts any byte without checking it, so a status
        /// byte matching none of the listed names falls to the discard arm and is reported as
        /// CommunicationFailure.
        /// </summary>
        public static CommandResult AsCommandResult(this ResponseStatus responseStatus) => responseStatus switch
        {
            ResponseStatus.Aborted => CommandResult.Aborted,
            ResponseStatus.Completed => CommandResult.Completed,
            ResponseStatus.Failed => CommandResult.Failed,
            ResponseStatus.FailedCommandCollision => CommandResult.FailedCommandCollision,
            ResponseStatus.FailedNoCommandOngoing => CommandResult.FailedNoCommandOngoing,
            ResponseStatus.InvalidState => CommandResult.InvalidState,
            ResponseStatus.Malformed => CommandResult.Malformed,
            ResponseStatus.OutOfSequence => CommandResult.OutOfSequence,
            ResponseStatus.Pending => CommandResult.Pending,
            ResponseStatus.Rejected => CommandResult.Rejected,
            _ => CommandResult.CommunicationFailure,
        };
    }
}

namespace Cytebex.Platform.IMD.Workflow.Execution.Protocol
{
    /// <summary>
    /// Status byte of a response frame from the device
    /// </summary>
    public enum ResponseStatus : byte
    {
        Malformed = 0,
        OutOfSequence = 1,
        Pending = 2,
        Completed = 3,
        Success = Completed,
        Failed = 4,
        Aborted = 5,
        Rejected = 6,
        FailedCommandCollision = 7,
        FailedNoCommandOngoing = 8,
        InvalidState = 9
    }
}

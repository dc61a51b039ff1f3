namespace Cytebex.Platform.IMD.Workflow.Execution
{
    /// <summary>
    /// How the execution of one command on the implant ended
    /// </summary>
    public enum CommandResult
    {
        Completed,
        Pending,
        Failed,
        FailedNoRetry,
        FailedUndefined,
        FailedCommandCollision,
        FailedNoCommandOngoing,
        FailedConnectionInterrupted,
        FailedBleSessionChanged,
        FailedBleSessionConfirmationError,
        FailedBluetoothOff,
        CommunicationFailure,
        RestartScript,
        Aborted,
        OutOfSequence,
        InvalidState,
        Malformed,
        Rejected
    }
}

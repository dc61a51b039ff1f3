namespace Cytebex.Platform.IMD.Workflow
{
    /// <summary>
    /// How a workflow ended
    /// </summary>
    public enum WorkflowResultCode
    {
        Successful,
        LoadingError,
        Disconnected,
        UnsuccessfulCommit,
        Aborted,
        BleSessionConfirmationError,
        FailedCommand,
        FailedNoRetry,
        ExecutionError
    }
}

namespace Cytebex.Platform.IMD.Workflow.Execution
{
    /// <summary>
    /// The kind of failure a script's failure handling applies to: the implant refused the command, or the telemetry failed
    /// </summary>
    public enum FailureEvent
    {
        DimFailure,
        TelemFailure
    }
}

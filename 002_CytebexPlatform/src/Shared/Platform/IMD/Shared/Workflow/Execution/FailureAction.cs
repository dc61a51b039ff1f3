namespace Cytebex.Platform.IMD.Workflow.Execution
{
    /// <summary>
    /// What a script does on a failure
    /// </summary>
    public enum FailureAction
    {
        Default,
        IgnoreAndProceed,
        RestartScript,
        TerminateNoRetry
    }
}

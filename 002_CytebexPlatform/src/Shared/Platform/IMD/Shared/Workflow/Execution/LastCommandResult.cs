namespace Cytebex.Platform.IMD.Workflow.Execution
{
    /// <summary>
    /// Whether the implant executed the last command, as its last-executed-command attribute tells
    /// </summary>
    public enum LastCommandResult
    {
        Executed,
        NotExecuted,
        Pending,
        Unknown
    }
}

namespace Cytebex.Platform.IMD.Workflow.Communication
{
    /// <summary>
    /// How a read from the implant ended
    /// </summary>
    public enum ReadResultCode
    {
        NotSet,
        Successful,
        Timeout,
        Aborted,
        Failed,
        InvalidMessageLength,
        CrcCorruption
    }
}

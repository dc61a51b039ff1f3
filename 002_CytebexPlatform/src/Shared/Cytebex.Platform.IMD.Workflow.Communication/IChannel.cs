namespace Cytebex.Platform.IMD.Workflow.Communication
{
    /// <summary>
    /// The channel the workflow talks to the implant through
    /// </summary>
    public interface IChannel
    {
        ISocket Socket { get; }
    }
}

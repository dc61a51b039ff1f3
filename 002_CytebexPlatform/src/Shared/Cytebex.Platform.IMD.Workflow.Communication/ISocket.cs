namespace Cytebex.Platform.IMD.Workflow.Communication
{
    /// <summary>
    /// The byte link to the implant that the workflow writes commands to and reads responses from
    /// </summary>
    public interface ISocket
    {
        bool IsReconnecting { get; }

        bool IsDisconnected { get; }

        /// <param name="forced">Write even if communication has not been established</param>
        void Write(byte[] data, bool forced = false);

        ReadResult Read(int timeout);

        ReadResult AbortLastCommand(byte[] abortCommand);

        void WaitForPendingResponse();
    }
}

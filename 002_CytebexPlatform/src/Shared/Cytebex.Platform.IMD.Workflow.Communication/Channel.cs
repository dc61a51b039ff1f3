/*
 * Holds the one ISocket given at construction; it cannot be replaced later.
 */
namespace Cytebex.Platform.IMD.Workflow.Communication
{
    public class Channel : IChannel
    {
        public Channel(ISocket socket)
        {
            Socket = socket;
        }

        public ISocket Socket { get; }
    }
}

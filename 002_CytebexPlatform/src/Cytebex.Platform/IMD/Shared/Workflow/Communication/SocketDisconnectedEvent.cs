/*
 * Payload-free event; subscribers act on its type with no data.
 */
using Cytebex.Core.Event;

namespace Cytebex.Platform.IMD.Shared.Workflow.Communication;
public class SocketDisconnectedEvent : BaseEvent
{
}

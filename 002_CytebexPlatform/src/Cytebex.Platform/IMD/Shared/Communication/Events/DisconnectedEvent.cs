/*
 * Event whose payload is a DisconnectReason, passed straight to BaseEvent.
 */
using Cytebex.Core.Event;

namespace Cytebex.Platform.IMD.Communication;

public class DisconnectedEvent : BaseEvent<DisconnectReason>
{
	public DisconnectedEvent(DisconnectReason payload) : base(payload)
	{
	}
}

/*
 * Event whose payload is a SecureConnectedArgs instance, passed to BaseEvent.
 */
using Cytebex.Core.Event;

namespace Cytebex.Platform.IMD.Communication;

public class SecureConnectedEvent : BaseEvent<SecureConnectedArgs>
{
	public SecureConnectedEvent(SecureConnectedArgs payload) : base(payload)
	{
	}
}

/*
 * Event with no payload and no members of its own.
 */
using Cytebex.Platform.IMD.Data;
using Cytebex.Core.Event;

namespace Cytebex.Platform.IMD.Communication;

public class DeviceAlreadyAvailableEvent : BaseEvent
{
}

/*
 * Event whose payload is an AdvertisedDeviceData instance, passed to BaseEvent.
 */
using Cytebex.Core.Event;

namespace Cytebex.Platform.IMD.Communication;

public class ReadyForCommandsEvent : BaseEvent<AdvertisedDeviceData>
{
	public ReadyForCommandsEvent(AdvertisedDeviceData payload) : base(payload)
	{
	}
}

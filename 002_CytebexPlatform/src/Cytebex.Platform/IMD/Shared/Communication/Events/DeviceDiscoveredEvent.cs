/*
 * Defines an event whose payload, DeviceDiscoveredArgs, pairs advertised device data with a
 * LastDiscovered string; both are set once in the constructor and exposed read-only.
 */
using Cytebex.Core.Event;

namespace Cytebex.Platform.IMD.Communication;

public class DeviceDiscoveredEvent : BaseEvent<DeviceDiscoveredArgs>
{
	public DeviceDiscoveredEvent(DeviceDiscoveredArgs payload) : base(payload)
	{
	}
}

public class DeviceDiscoveredArgs
{
    public AdvertisedDeviceData AdvertisedDeviceData { get; }
    public string LastDiscovered { get; }

    public DeviceDiscoveredArgs(AdvertisedDeviceData advertisedDeviceData, string lastDiscovered)
    {
        AdvertisedDeviceData = advertisedDeviceData;
        LastDiscovered = lastDiscovered;
    }
}

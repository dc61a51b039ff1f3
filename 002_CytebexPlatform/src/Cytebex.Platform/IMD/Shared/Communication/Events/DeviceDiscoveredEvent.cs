using Cytebex.Core.Event;

namespace Cytebex.Platform.IMD.Communication;

public class DeviceDiscoveredEvent : BaseEvent<DevicedDiscoveredArgs>
{
	public DeviceDiscoveredEvent(DevicedDiscoveredArgs payload) : base(payload)
	{
	}
}

public class DevicedDiscoveredArgs
{
    public AdvertisedDeviceData AdvertisedDeviceData { get; }
    public string LastDiscovered { get; }

    public DevicedDiscoveredArgs(AdvertisedDeviceData advertisedDeviceData, string lastDiscovered)
    {
        AdvertisedDeviceData = advertisedDeviceData;
        LastDiscovered = lastDiscovered;
    }
}

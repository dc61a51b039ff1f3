// Stand-in for the Azure IoT SDK's shared types (Microsoft.Azure.Devices.Shared) over an in-memory IoT hub and DPS:
// the device twin as GetTwinAsync returns it.
namespace Microsoft.Azure.Devices.Shared;

/// <summary>A device twin.</summary>
public class Twin
{
    public TwinProperties Properties { get; set; } = new TwinProperties();
}

/// <summary>The twin's properties.</summary>
public class TwinProperties
{
    /// <summary>The desired properties the cloud set, with their "$version".</summary>
    public TwinCollection Desired { get; set; }
}

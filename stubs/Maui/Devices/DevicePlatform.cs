// Stand-in for Microsoft.Maui.Devices.DevicePlatform (MAUI Essentials).
namespace Microsoft.Maui.Devices;

public readonly record struct DevicePlatform(string Name)
{
    public static DevicePlatform Android { get; } = new("Android");

    public static DevicePlatform iOS { get; } = new("iOS");

    public static DevicePlatform Unknown { get; } = new("Unknown");

    public override string ToString() => Name;
}

// Stand-in for Microsoft.Maui.Devices.DeviceInfo (MAUI Essentials): the app runs as on an Android phone,
// this machine's OS version, vendor and name standing for the phone's.
namespace Microsoft.Maui.Devices;

public readonly record struct DeviceIdiom(string Name)
{
    public static DeviceIdiom Phone { get; } = new("Phone");

    public override string ToString() => Name;
}

public static class DeviceInfo
{
    public static DevicePlatform Platform => DevicePlatform.Android;

    public static string VersionString => Environment.OSVersion.Version.ToString();

    public static string Manufacturer => File.Exists("/sys/class/dmi/id/sys_vendor") ? File.ReadAllText("/sys/class/dmi/id/sys_vendor").Trim() : "unknown";

    public static string Model => Environment.MachineName;

    public static DeviceIdiom Idiom => DeviceIdiom.Phone;
}

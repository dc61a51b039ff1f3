// Stand-in for Microsoft.Maui.Devices.DeviceInfo (MAUI Essentials): the app runs as on an Android phone.
namespace Microsoft.Maui.Devices;

public static class DeviceInfo
{
    public static DevicePlatform Platform => DevicePlatform.Android;
}

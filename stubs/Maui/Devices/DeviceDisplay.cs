// Stand-in for Microsoft.Maui.Devices.DeviceDisplay (MAUI Essentials): this machine has no screen
// for the phone's display, so its size is zero at the default density.
namespace Microsoft.Maui.Devices;

public enum DisplayOrientation
{
    Portrait = 1
}

public enum DisplayRotation
{
    Rotation0 = 1
}

public readonly record struct DisplayInfo(double Width, double Height, double Density, DisplayOrientation Orientation, DisplayRotation Rotation);

public static class DeviceDisplay
{
    public static bool KeepScreenOn { get; set; }

    public static DisplayInfo MainDisplayInfo => new(0, 0, 1, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
}

// Stand-in for Microsoft.Maui.Devices.Battery (MAUI Essentials): the first battery the Linux kernel
// reports under /sys/class/power_supply; a machine without one is on AC power at full charge.
namespace Microsoft.Maui.Devices;

public enum BatteryState
{
    Unknown = 0,
    Charging = 1,
    Discharging = 2,
    Full = 3,
    NotCharging = 4,
    NotPresent = 5
}

public enum BatteryPowerSource
{
    Battery = 1,
    AC = 2
}

public enum EnergySaverStatus
{
    On = 1,
    Off = 2
}

public class BatteryInfoChangedEventArgs : EventArgs
{
    public double ChargeLevel { get; }

    public BatteryState State { get; }

    public BatteryPowerSource PowerSource { get; }
}

public class EnergySaverStatusChangedEventArgs : EventArgs
{
    public EnergySaverStatus EnergySaverStatus { get; }
}

public class Battery
{
    public static Battery Default { get; } = new();

    public static event EventHandler<BatteryInfoChangedEventArgs> BatteryInfoChanged;

    public static event EventHandler<EnergySaverStatusChangedEventArgs> EnergySaverStatusChanged;

    public double ChargeLevel => Read("capacity") is { } capacity ? int.Parse(capacity) / 100.0 : 1.0;

    public BatteryState State => Read("status") switch
    {
        null => BatteryState.NotPresent,
        "Charging" => BatteryState.Charging,
        "Discharging" => BatteryState.Discharging,
        "Full" => BatteryState.Full,
        "Not charging" => BatteryState.NotCharging,
        _ => BatteryState.Unknown
    };

    public BatteryPowerSource PowerSource => State == BatteryState.Discharging ? BatteryPowerSource.Battery : BatteryPowerSource.AC;

    public EnergySaverStatus EnergySaverStatus => EnergySaverStatus.Off;

    private static string Read(string name)
    {
        var supplies = Directory.Exists("/sys/class/power_supply") ? Directory.GetDirectories("/sys/class/power_supply", "BAT*") : Array.Empty<string>();
        var path = supplies.Select(s => Path.Combine(s, name)).FirstOrDefault(File.Exists);
        return path == null ? null : File.ReadAllText(path).Trim();
    }
}

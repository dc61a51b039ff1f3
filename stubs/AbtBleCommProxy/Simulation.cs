// Stand-in for the device maker's BLE library (AbtBleCommProxy) over a simulated implant: what the phone stand-in does
// to the world around the library.
namespace AbtBleCommProxy;

/// <summary>
/// The simulated world around the library, for the phone stand-in: the implants in range, the phone's Bluetooth, the link.
/// An implant's attribute store: (1,1) serial number, (1,2) application mode, (1,6) firmware version, (1,8) DIM version,
/// (2,1) real-time clock (int32 LE seconds, running), (5,1) BLE session id (new at each connect), (0x10,6) segmentation
/// offset, (0x20,1) list of the episode objects 256-258 (entries of startId u16 LE, count u16 LE), each with (id,1) summary,
/// (id,2) its detail object 512-514 as O(id), (id,3) a mark to set; (512-514,1) detail of 40, 120 and 600 bytes;
/// (777,1) last executed command.
/// </summary>
public static class Simulation
{
    /// <summary>Places an implant in range (ICM: ICM 1.0, ICM2: ICM 2.0), as its file in CYTEBEX_HOME left it if there is one</summary>
    public static void AddImplant(string serialNumber, DeviceType type)
    {
        var manager = DeviceManager.Instance;

        lock (manager.Gate)
        {
            manager.Implants.RemoveAll(implant => implant.SerialNumber == serialNumber);
            manager.Implants.Add(Implant.Open(serialNumber, type));
        }
    }

    /// <summary>Turns the phone's Bluetooth on or off; off ends the scan, the link and the session</summary>
    public static void SetBluetooth(bool on) => DeviceManager.Instance.SetRadio(on);

    /// <summary>The implant drops the link (Reconnecting) and comes back a second later; false when no link is up</summary>
    public static bool DropLink()
    {
        var manager = DeviceManager.Instance;

        lock (manager.Gate)
        {
            return manager.Entries.Values.Any(entry => entry.Drop());
        }
    }
}

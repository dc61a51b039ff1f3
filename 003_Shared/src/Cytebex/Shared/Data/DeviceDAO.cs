/*
 * Persists the device record under the key "DeviceData" and can reset it to an unpaired state.
 */
using Cytebex.Core.Data;
using Cytebex.Platform.IMD.Data;

namespace Cytebex.Shared.Data;

public class DeviceDAO : Properties<DeviceData>, IDeviceDAO
{
    public override string Key => "DeviceData";

    public IDeviceData DeviceData => NewObject;

    /// <summary>
    /// Nulls the identifiers, versions and keys, clears the flags, sets RelationshipTimestamp to 0,
    /// then calls Save so the cleared state is persisted immediately. Fields not listed here keep
    /// their values.
    /// </summary>
    public void Reset()
    {
        NewObject.RelationshipKey = null;
        NewObject.BleIdentifier = null;
        NewObject.Bonded = false;
        NewObject.DeviceAtERI = false;
        NewObject.DimVersion = null;
        NewObject.FwVersion = null;
        NewObject.ModelNumber = null;
        NewObject.SerialNumber = null;
        NewObject.ServiceApp = false;
        NewObject.RelationshipTimestamp = 0;
        NewObject.AuthenticationKey = null;
        Save();
    }
}

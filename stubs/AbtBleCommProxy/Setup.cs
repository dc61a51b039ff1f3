// Stand-in for the device maker's BLE library (AbtBleCommProxy) over a simulated implant: what a scan and a connect ask for.
namespace AbtBleCommProxy;

/// <summary>
/// What to scan for: implants of the device type whose serial number or BLE identifier matches (a null criterion matches
/// any), and of the model when one is given. The simulated radio scans until StopFindDevices, whatever the timeout.
/// </summary>
public class FindDevicesSetup
{
    public FindDevicesSetup(int timeout, string serialNumber, string modelNumber, string bleIdentifier, ScanOptions scanOptions, DeviceType deviceType)
    {
        SerialNumber = serialNumber;
        ModelNumber = modelNumber;
        BleIdentifier = bleIdentifier;
        DeviceType = deviceType;
    }

    internal string SerialNumber { get; }
    internal string ModelNumber { get; }
    internal string BleIdentifier { get; }
    internal DeviceType DeviceType { get; }

    internal bool Matches(Implant implant) =>
        implant.Type == DeviceType &&
        (ModelNumber == null || ModelNumber.Equals(implant.ModelNumber, StringComparison.OrdinalIgnoreCase)) &&
        ((SerialNumber == null && BleIdentifier == null) ||
         implant.SerialNumber.Equals(SerialNumber, StringComparison.OrdinalIgnoreCase) ||
         implant.Uuid.Equals(BleIdentifier, StringComparison.OrdinalIgnoreCase));

    public override string ToString() => $"FindDevicesSetup[SerialNumber={SerialNumber} ModelNumber={ModelNumber} BleIdentifier={BleIdentifier} DeviceType={DeviceType}]";
}

/// <summary>
/// How to connect to an ICM 1.0 implant. The implant keeps the link for connectionDuration seconds (NO_TIMEOUT: until it is
/// disconnected) and waits reconnectTimeout seconds for a dropped link to come back. With bond credentials it bonds first.
/// </summary>
public class ConnectionSetup
{
    public const int NO_TIMEOUT = int.MaxValue;

    public ConnectionSetup(ExternalApplicationRoleType role, int connectionDuration, int reconnectTimeout)
    {
        Role = role;
        ConnectionDuration = connectionDuration;
        ReconnectTimeout = reconnectTimeout;
    }

    public ConnectionSetup(ExternalApplicationRoleType role, int connectionDuration, int reconnectTimeout, int platformId, byte[] bondCredentials)
        : this(role, connectionDuration, reconnectTimeout)
    {
        BondCredentials = bondCredentials;
    }

    internal ExternalApplicationRoleType Role { get; }
    internal int ConnectionDuration { get; }
    internal int ReconnectTimeout { get; }
    internal byte[] BondCredentials { get; init; }

    public override string ToString() =>
        $"{GetType().Name}[Role={Role} ConnectionDuration={(ConnectionDuration == NO_TIMEOUT ? "NoTimeout" : ConnectionDuration)} " +
        $"ReconnectTimeout={ReconnectTimeout} Bonding={BondCredentials != null}]";
}

/// <summary>
/// How to connect to an ICM 2.0 implant: bonding with the phone's identity record, bond credentials and private key,
/// or connecting with the identity record and the relationship key that the bonding gave
/// </summary>
public class ConnectionSetupV2 : ConnectionSetup
{
    public ConnectionSetupV2(ExternalApplicationRoleType role, int connectionDuration, int reconnectTimeout, byte[] publicIdentityRecord, byte[] bondCredentials, byte[] privateKey)
        : base(role, connectionDuration, reconnectTimeout)
    {
        BondCredentials = bondCredentials;
    }

    public ConnectionSetupV2(ExternalApplicationRoleType role, int connectionDuration, int reconnectTimeout, byte[] publicIdentityRecord, byte[] relationshipKey)
        : base(role, connectionDuration, reconnectTimeout)
    {
        RelationshipKey = relationshipKey;
    }

    internal byte[] RelationshipKey { get; }
}

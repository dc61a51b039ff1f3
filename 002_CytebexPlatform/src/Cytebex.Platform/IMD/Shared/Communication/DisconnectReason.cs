namespace Cytebex.Platform.IMD.Communication;

/// <summary>
/// Why the Bluetooth session with the implant ended
/// </summary>
public enum DisconnectReason
{
    Unknown,
    Normal,
    BondLost,
    BlePoweredOff,
    NearbyPermissionRequired,
    LocationPermissionRequired,
    LocationServicesDisabled,
    CouldNotStartSession,
    FindDeviceFailed,
    ConnectFailed,
    StaleBond,
    BleStackIssue,
    BondingFailed,
    PasskeyEntryTimeout,
    WrongPasskey,
    Interrupted,
    Timeout,
    IdleTimeout,
    InsufficientEncryption,
    AuthorizationError,
    MissingBondCredential,
    PairingCancelled,
    PirExpired,
    ExpiredBondCredentials,
    InvalidBondCredentials,
    RelationshipExpired
}

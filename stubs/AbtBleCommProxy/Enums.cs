// Stand-in for the device maker's BLE library (AbtBleCommProxy) over a simulated implant: its enums.
namespace AbtBleCommProxy;

public enum CommProxyStatus
{
    OK, Ok = OK, Success = OK, Fail, UNKNOWN, AlreadyExists, INVALID_ARGUMENTS, InvalidState, TooMany, Clear,
    COMMUNICATION_ERROR, RequestAborted, CommProxyDisconected, BleWriteCharRequested, DecodeMsgChecksumError,
    BluetoothLowEnergyUnavailable, NearbyPermissionRequired, LocationPermissionRequired, LocationProviderUnavailable,
    Pairing_Failed, PairingRequestRejected, PasskeyEntryTimeout, WrongPasskey, REMOTE_TERMINATED_CONNECTION,
    IdleConnectionTimeout, INSUFFICIENT_ENCRYPTION, NotAuthorized, PermissionDenied, RELATIONSHIP_KEY_MISSING,
    RELATIONSHIP_KEY_INVALID, RELATIONSHIP_CREATION_FAILED, RELATIONSHIP_EXPIRED, INITIATE_RELATIONSHIP_FAILED,
    BOND_DATA_STALE, PIR_REQUEST_TIMEOUT, EXTERNAL_DEVICE_ID_INVALID, INVALID_PIR_CHALLENGE, INVALID_PIR_RESPONSE
}

public enum DeviceManagerState
{
    UNKNOWN, OFF, READY, SEARCHING, STANDBY, CONNECTING, CONNECTED, DISCONNECTING,
    Connected = CONNECTED, Session = CONNECTED
}

public enum DeviceConnectionState { DISCONNECTED, CONNECTING, CONNECTED, AUTHENTICATED }

public enum DataTransferStatus { Complete, Start, Continue, End, Abort, Interrupted, TransportLayerError, Timeout }

public enum SessionAttribute
{
    SUPERVISION_TIMEOUT_DELAY, SUPERVISION_TIMEOUT_LOW_BATT_V1, LATENCY_LOW_BATT_V1, MAX_INTERVAL_LOW_BATT_V1,
    MIN_INTERVAL_LOW_BATT_V1, SUPERVISION_TIMEOUT_NORMAL_V1, LATENCY_NORMAL_V1, MAX_INTERVAL_NORMAL_V1,
    MIN_INTERVAL_NORMAL_V1, OS_BOND_CONFIRM_TIMEOUT, LINK_ENCRYPTION_TIMEOUT, ATT_MTU, FIND_DEVICES_RETRY_TIMEOUT,
    CONN_PARAM_NORMAL_MIN_INTERVAL_V2, CONN_PARAM_NORMAL_MAX_INTERVAL_V2, CONN_PARAM_NORMAL_LATENCY_V2,
    CONN_PARAM_NORMAL_SUPERVISION_TIMEOUT_V2, CONN_PARAM_LOW_BATT_MIN_INTERVAL_V2, CONN_PARAM_LOW_BATT_MAX_INTERVAL_V2,
    CONN_PARAM_LOW_BATT_LATENCY_V2, CONN_PARAM_LOW_BATT_SUPERVISION_TIMEOUT_V2, ADV_WINDOW_DELTA, ADV_INT_TO_REMOTE_V1,
    ADV_INT_TO_REMOTE_V2, CONNECT_RETRIES_V1, CONNECT_RETRIES_V2, AUTH_KEY, CA_PUBLIC_KEY
}

public enum ScanOptions { NONE }

/// <summary>
/// Implant generation: ICM is the ICM 1.0 implant, ICM2 the ICM 2.0 implant
/// </summary>
public enum DeviceType { ICM, ICM2 }

public enum ExternalApplicationRoleType { PATIENT_APP }

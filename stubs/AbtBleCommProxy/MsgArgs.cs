// Stand-in for the device maker's BLE library (AbtBleCommProxy) over a simulated implant: the callback arguments.
namespace AbtBleCommProxy;

public class CommProxyMsgArgs
{
    public CommProxyStatus Status { get; internal init; }
}

public class AgentModeUpdateMsgArgs : CommProxyMsgArgs
{
    public int AgentMode { get; internal init; }
}

public class AlertStatusMsgArgs : CommProxyMsgArgs
{
    public ushort AlertStatus { get; internal init; }
}

public class BondedMsgArgs : CommProxyMsgArgs
{
    public byte[] RelationshipKey { get; internal init; }
    public byte[] ImdIdentityRecord { get; internal init; }
}

public class ConnectionParamsUpdateMsgArgs : CommProxyMsgArgs
{
    public string ConnParams { get; internal init; }
}

public class DataReceivedMsgArgs : CommProxyMsgArgs
{
    public byte[] Data { get; internal init; }
    public DataTransferStatus DataTransferStatus { get; internal init; }
}

public class FirmwareAppTypeUpdateMsgArgs : CommProxyMsgArgs
{
    public int FwAppType { get; internal init; }
    public string FwVersion { get; internal init; }
}

public class PasskeyMsgArgs : CommProxyMsgArgs
{
    public string Passkey { get; internal init; }
}

public class ProgressChangedMsgArgs : CommProxyMsgArgs
{
}

public class DeviceEntryMsgArgs : CommProxyMsgArgs
{
    public DeviceEntry DeviceEntry { get; internal init; }
    public ushort JunoAlertStatus { get; internal init; }

    public override string ToString() => $"DeviceEntryMsgArgs[{DeviceEntry} AlertStatus=0x{JunoAlertStatus:X4} Status={Status}]";
}

public class DeviceManagerStateChangeMsgArgs : CommProxyMsgArgs
{
    public DeviceManagerState PreviousState { get; internal init; }
    public DeviceManagerState CurrentState { get; internal init; }

    public override string ToString() => $"DeviceManagerStateChangeMsgArgs[{PreviousState} -> {CurrentState}]";
}

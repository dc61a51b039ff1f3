// Stand-in for the device maker's BLE library (AbtBleCommProxy) over a simulated implant: the callback interfaces.
namespace AbtBleCommProxy;

/// <summary>
/// Receives the session's callbacks, in order, on the library's one callback thread
/// </summary>
public interface DeviceManagerDelegate
{
    void DeviceFound(DeviceManager deviceManager, DeviceEntryMsgArgs args);
    void StateChanged(DeviceManager deviceManager, DeviceManagerStateChangeMsgArgs args);
}

/// <summary>
/// Receives a device's callbacks, in order, on the library's one callback thread
/// </summary>
public interface DeviceEntryDelegate
{
    void AlertStatusUpdate(DeviceEntry deviceEntry, AlertStatusMsgArgs args);
    void Connected(DeviceEntry deviceEntry, BondedMsgArgs msgArgs);
    void DataReceived(DeviceEntry deviceEntry, DataReceivedMsgArgs args);
    void DataWritten(DeviceEntry deviceEntry);
    void Disconnected(DeviceEntry deviceEntry, CommProxyMsgArgs args);
    void FailedToWrite(DeviceEntry deviceEntry, CommProxyMsgArgs args);
    void PassKeyUpdate(DeviceEntry deviceEntry, PasskeyMsgArgs args);
    void Reconnecting(DeviceEntry deviceEntry);
}

public interface TraceListenerDelegate
{
    void WriteLog(TraceListener.TraceLevel level, string logMsgEnumName, object[] logMsgArgs);
}

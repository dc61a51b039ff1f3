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
    void AbortDataReceived(DeviceEntry deviceEntry, CommProxyMsgArgs args);
    void AgentModeUpdate(DeviceEntry deviceEntry, AgentModeUpdateMsgArgs msgArgs);
    void AlertStatusUpdate(DeviceEntry deviceEntry, AlertStatusMsgArgs args);
    void Connected(DeviceEntry deviceEntry, BondedMsgArgs msgArgs);
    void ConnParamsUpdate(DeviceEntry deviceEntry, ConnectionParamsUpdateMsgArgs args);
    void DataReceived(DeviceEntry deviceEntry, DataReceivedMsgArgs args);
    void DataWritten(DeviceEntry deviceEntry);
    void Disconnected(DeviceEntry deviceEntry, CommProxyMsgArgs args);
    void FailedToWrite(DeviceEntry deviceEntry, CommProxyMsgArgs args);
    void FirmwareAppTypeUpdate(DeviceEntry deviceEntry, FirmwareAppTypeUpdateMsgArgs args);
    void PassKeyUpdate(DeviceEntry deviceEntry, PasskeyMsgArgs args);
    void Reconnecting(DeviceEntry deviceEntry);
    void RtDataReceived(DeviceEntry deviceEntry, DataReceivedMsgArgs args);
    void FailedToUpdateFirmwareApp(DeviceEntry device, CommProxyMsgArgs msgArgs);
    void FwDownloadProgressUpdate(DeviceEntry device, ProgressChangedMsgArgs progressMsgArgs);
    void TestDataReceived(DeviceEntry device, DataReceivedMsgArgs dataReceivedMsgArgs);
    void UpdateFwAppComplete(DeviceEntry deviceEntry);
}

public interface TraceListenerDelegate
{
    void WriteLog(TraceListener.TraceLevel level, string logMsgEnumName, object[] logMsgArgs);
}

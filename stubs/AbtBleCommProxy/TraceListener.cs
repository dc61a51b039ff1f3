// Stand-in for the device maker's BLE library (AbtBleCommProxy) over a simulated implant: its traces.
namespace AbtBleCommProxy;

/// <summary>
/// The library's traces: each goes to <see cref="Delegate"/>, on the callback thread, when its level is at least <see cref="Level"/>
/// </summary>
public static class TraceListener
{
    public enum TraceLevel { Trace, Handshake, Info, Error, Fault }

    public static TraceLevel Level { get; set; } = TraceLevel.Info;

    public static TraceListenerDelegate Delegate { internal get; set; }

    internal static void Write(TraceLevel level, string logMsgEnumName, object[] logMsgArgs)
    {
        if (level >= Level)
        {
            Delegate?.WriteLog(level, logMsgEnumName, logMsgArgs);
        }
    }
}

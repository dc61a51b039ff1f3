/*
 * Receives log callbacks from the Bluetooth proxy's TraceListener and writes them to the app log
 * under the "BCP" tag, mapping proxy trace levels onto app log levels. Repeated device-found
 * messages for the same serial number are dropped within a short blanking period. The last serial
 * number and its time are kept in fields between calls.
 */
using AbtBleCommProxy;
using Cytebex.Core.Logging;
using System;

namespace Cytebex.Platform.IMD
{
    internal class ProxyTraceDelegate : TraceListenerDelegate
    {
        readonly string DeviceFoundMessage = "CP387";
        /// <summary>
        /// Measured in seconds against TotalSeconds below.
        /// </summary>
        const int DeviceFoundMessageBlankingPeriod = 5;
        string lastSerialNo = "";
        DateTimeOffset lastDeviceFoundMessage;

        public void WriteLog(TraceListener.TraceLevel level,
                             string logMsgEnumName,
                             object[] logMsgArgs)

        {
            if (logMsgEnumName.StartsWith(DeviceFoundMessage, StringComparison.Ordinal))
            {
                // The second argument is taken as the serial number. For the same serial, a
                // message at t=0 is logged and one at t=3 is dropped. One at t=6 is logged and
                // starts a new window, because dropped messages do not move the timestamp.
                if (logMsgArgs[1].ToString().Equals(lastSerialNo, StringComparison.Ordinal))
                {
                    if ((DateTimeOffset.UtcNow.Subtract(lastDeviceFoundMessage).TotalSeconds) < DeviceFoundMessageBlankingPeriod)
                    {
                        return; // if within 5 seconds of last found message, don't display - printing too much
                    }
                }
                // A different serial resets both fields, so two alternating devices are each
                // logged every time.
                lastDeviceFoundMessage = DateTimeOffset.UtcNow;
                lastSerialNo = logMsgArgs[1].ToString();
            }

            // Handshake and Info both become Debug. Any level not matched here falls through
            // without being written.
            if (level == TraceListener.TraceLevel.Trace)
            {
                Log.WriteProxyLog(logMsgEnumName, LogLevel.Trace, "BCP", null, logMsgArgs); 
            }
            else if (level == TraceListener.TraceLevel.Handshake || level == TraceListener.TraceLevel.Info)
            {
                Log.WriteProxyLog(logMsgEnumName, LogLevel.Debug, "BCP", null, logMsgArgs);
            }
            else if (level == TraceListener.TraceLevel.Error || level == TraceListener.TraceLevel.Fault)
            {
                Log.WriteProxyLog(logMsgEnumName, LogLevel.Error, "BCP", null, logMsgArgs);
            }
        }   
    }
}

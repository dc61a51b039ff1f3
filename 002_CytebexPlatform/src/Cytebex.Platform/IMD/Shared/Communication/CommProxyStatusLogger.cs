/*
 * Logs a comm proxy status: Ok writes code B001 at debug level, Fail writes B002 at info level,
 * and any other value logs nothing.
 */
using AbtBleCommProxy;
using Cytebex.Core.Logging;

namespace Cytebex.Platform.IMD.Communication;

public class CommProxyStatusLogger
{
    public static void LogCommProxyStatus(CommProxyStatus commProxyStatus)
    {
        switch (commProxyStatus)
        {
            case CommProxyStatus.Ok:
                Log.Debug(LogEnum.B001);
                break;
            case CommProxyStatus.Fail:
                Log.Info(LogEnum.B002);
                break;
        }
    }
}

namespace Cytebex.Core.Logging;

/// <summary>
/// This class defines the default constants for the logging subsystem
/// </summary>
public static class LoggingConstants
{
    public  const string App              = "app";
    /// <summary>
    /// Timestamp pattern with a 24-hour clock and millisecond precision.
    /// </summary>
    public  const string DateFormat       = "yyyy-MM-dd HH:mm:ss.fff";
    public  const string LogPayloadName   = "payload";
}

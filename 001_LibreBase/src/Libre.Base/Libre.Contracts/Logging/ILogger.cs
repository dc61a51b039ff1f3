using System.Diagnostics;

namespace Cytebex.Core.Logging;

/// <summary>
/// This interface describes a logger.  In a logger you can define the levels of messages that it
/// will write to the log file.
/// 
/// All instances of a logger should be handled by the ILogging implementation class
/// </summary>
public interface ILogger
{
    /// <summary>
    /// Name of this logger
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Log levels this logger writes
    /// </summary>
    LogLevel Level { get; set; }

    /// <summary>
    /// Write to log file
    /// </summary>
    void Write(LogLevel level, string sourceString, string message,
               Exception? exception = null, params object[] args);

    /// <summary>
    /// Get all the TraceListener to report the log source
    /// </summary>
    TraceListenerCollection Listeners { get; }
}

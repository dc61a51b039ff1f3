using System.Diagnostics;

namespace Cytebex.Core.Logging;

/// <summary>
/// This describes a logging implementation to manage ILoggers
/// </summary>
public interface ILogging
{
    /// <summary>
    /// Get default ILogger
    /// </summary>
    ILogger DefaultLogger { get; }
    /// <summary>
    /// Find a logger by its name
    /// </summary>
    ILogger? FindLogger(string name);

    /// <summary>
    /// Create a Logger by its name
    /// </summary>
    ILogger CreateLogger(string name, LogLevel level = LogLevel.All, params TraceListener[] listeners);

    /// <summary>
    /// Add additional listener to a logger. This can be added as a new transport method such
    /// as event listener for raising events
    /// </summary>
    void AddListener(TraceListener listener, ILogger? logger = null);
    /// <summary>
    /// Undoes AddListener. CreateLogger defaults to LogLevel.All, which leaves out Phi and Trace,
    /// so pass those flags explicitly to write them.
    /// </summary>
    void RemoveListener(TraceListener listener, ILogger? logger = null);

    /// <summary>
    /// Set logging to Verbose mode
    /// </summary>
    void SetAppLoggingVerbose(bool isVerbose);
}

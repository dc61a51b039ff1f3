namespace Cytebex.Core.Logging;

[Flags]
public enum LogLevel
{
    Info = 1,        // Info level
    Debug = 1 << 1,  // Debug level
    Error = 1 << 2,  // Error level
    Phi = 1 << 3,    // PHI Logs
    Verify = 1 << 4,    // Verify Logs
    Init = 1 << 5,    // Init Logs
    Trace = 1 << 6,    // BLE proxy trace Logs
    /// <summary>
    /// Phi and Trace are left out. Verbose equals All, and NonVerbose is All without Debug.
    /// </summary>
    All = Info | Debug | Error | Verify | Init,  // All levels except PHI
    Verbose = All,
    NonVerbose = All & ~Debug
}

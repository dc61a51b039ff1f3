namespace Cytebex.Platform.IMD.Communication;

/// <summary>
/// Figures of one Bluetooth session: speeds in bytes per second, times in unix milliseconds, durations in
/// milliseconds (-1 while unknown)
/// </summary>
public class PerformanceData
{
    public double MinReadSpeed { get; set; }
    public double AvgReadSpeed { get; set; }
    public double MaxReadSpeed { get; set; }
    public double MinWriteSpeed { get; set; }
    public double AvgWriteSpeed { get; set; }
    public double MaxWriteSpeed { get; set; }
    public long ConnectDuration { get; set; } = -1;
    public long SessionStartTime { get; set; } = -1;
    public long SessionEndTime { get; set; } = -1;
    public long SessionDuration { get; set; } = -1;
    public int ReadSuccessCount { get; set; }
    public int ReadFailureCount { get; set; }
    public int WriteSuccessCount { get; set; }
    public int WriteFailureCount { get; set; }
    public int TelemetryBreaks { get; set; }
    public int TotalBytesRead { get; set; }
    public int TotalBytesWritten { get; set; }
}

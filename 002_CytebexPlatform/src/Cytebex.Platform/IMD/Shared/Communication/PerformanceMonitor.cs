using System.Diagnostics;

namespace Cytebex.Platform.IMD.Communication;

/// <summary>
/// Collects the <see cref="PerformanceData"/> of a Bluetooth session from the connection and I/O it is told of
/// </summary>
public class PerformanceMonitor
{
    private readonly object locker = new();
    private readonly Stopwatch connect = new();
    private readonly Stopwatch write = new();
    private readonly Stopwatch read = new();
    private double readTime;
    private double writeTime;

    public PerformanceData PerformanceData { get; } = new();

    public void OnConnect()
    {
        lock (locker)
        {
            connect.Restart();
        }
    }

    public void OnConnected()
    {
        lock (locker)
        {
            PerformanceData.ConnectDuration = connect.ElapsedMilliseconds;
            PerformanceData.SessionStartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }

    public void OnReconnecting()
    {
        lock (locker)
        {
            PerformanceData.TelemetryBreaks++;
        }
    }

    public void OnDisconnected()
    {
        lock (locker)
        {
            PerformanceData.SessionEndTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (PerformanceData.SessionStartTime != -1)
            {
                PerformanceData.SessionDuration = PerformanceData.SessionEndTime - PerformanceData.SessionStartTime;
            }
        }
    }

    public void OnWriteStarted()
    {
        lock (locker)
        {
            write.Restart();
        }
    }

    public void OnWriteCompleted(int bytes)
    {
        lock (locker)
        {
            var data = PerformanceData;
            var speed = Speed(bytes, write);
            writeTime += write.Elapsed.TotalSeconds;
            data.WriteSuccessCount++;
            data.TotalBytesWritten += bytes;
            data.MinWriteSpeed = data.WriteSuccessCount == 1 ? speed : Math.Min(data.MinWriteSpeed, speed);
            data.MaxWriteSpeed = Math.Max(data.MaxWriteSpeed, speed);
            data.AvgWriteSpeed = writeTime > 0 ? data.TotalBytesWritten / writeTime : speed;
        }
    }

    public void OnWriteFailed()
    {
        lock (locker)
        {
            PerformanceData.WriteFailureCount++;
        }
    }

    public void OnReadStarted()
    {
        lock (locker)
        {
            read.Restart();
        }
    }

    public void OnReadCompleted(int bytes)
    {
        lock (locker)
        {
            var data = PerformanceData;
            var speed = Speed(bytes, read);
            readTime += read.Elapsed.TotalSeconds;
            data.ReadSuccessCount++;
            data.TotalBytesRead += bytes;
            data.MinReadSpeed = data.ReadSuccessCount == 1 ? speed : Math.Min(data.MinReadSpeed, speed);
            data.MaxReadSpeed = Math.Max(data.MaxReadSpeed, speed);
            data.AvgReadSpeed = readTime > 0 ? data.TotalBytesRead / readTime : speed;
        }
    }

    /// <param name="bytesSoFar">The bytes that arrived before the read failed</param>
    public void OnReadFailed(int bytesSoFar)
    {
        lock (locker)
        {
            PerformanceData.ReadFailureCount++;
            PerformanceData.TotalBytesRead += bytesSoFar;
            readTime += read.Elapsed.TotalSeconds;
        }
    }

    private static double Speed(int bytes, Stopwatch stopwatch)
    {
        return stopwatch.Elapsed.TotalSeconds > 0 ? bytes / stopwatch.Elapsed.TotalSeconds : bytes;
    }
}

using System.Diagnostics;
using System.Globalization;
using Cytebex.Core.Logging;

namespace Cytebex.Tests;

public class LoggingTests
{
    /// <summary>
    /// The lines of the given ids; the app's background work may log other lines meanwhile
    /// </summary>
    internal sealed class Lines(params string[] ids) : TraceListener
    {
        public readonly List<string> Written = new();

        public override void Write(string message) => WriteLine(message);

        public override void WriteLine(string message)
        {
            if (ids.Any(message.Contains))
            {
                lock (Written) Written.Add(message);
            }
        }
    }

    [Fact]
    public void LineStartsWithItsTimestampAndStaysOnOneLine()
    {
        TestApp.Start();
        var lines = new Lines(": A0007", "]: failed:");
        Log.Logging.AddListener(lines);
        try
        {
            Log.Info(LogEnum.A0007, "first\nsecond", 5);
            Log.Exception("failed", new InvalidOperationException("line one\nline two"));
        }
        finally
        {
            Log.Logging.RemoveListener(lines);
        }

        Assert.Equal(2, lines.Written.Count);
        Assert.StartsWith(" A0007", lines.Written[0].Substring(lines.Written[0].IndexOf(':', 20) + 1));
        foreach (var line in lines.Written)
        {
            Assert.DoesNotContain('\n', line);
            var stamp = line.Substring(0, line.IndexOf('['));
            Assert.Equal(LoggingConstants.DateFormat.Length, stamp.Length);
            Assert.InRange(DateTimeOffset.Parse(stamp, CultureInfo.InvariantCulture), DateTimeOffset.Now.AddMinutes(-1), DateTimeOffset.Now);
        }
        Assert.Contains("[Error]: failed: System.InvalidOperationException: line one line two", lines.Written[1]);
    }

    [Fact]
    public void NonVerboseLoggingDropsDebugOnly()
    {
        TestApp.Start();
        var lines = new Lines(": A0008", ": A0010", ": A0011");
        Log.Logging.AddListener(lines);
        try
        {
            Log.Logging.SetAppLoggingVerbose(false);
            Log.Debug(LogEnum.A0008);
            Log.Verify(LogEnum.A0010);
            Log.Logging.SetAppLoggingVerbose(true);
            Log.Debug(LogEnum.A0011);
        }
        finally
        {
            Log.Logging.SetAppLoggingVerbose(true);
            Log.Logging.RemoveListener(lines);
        }

        Assert.Equal(2, lines.Written.Count);
        Assert.Contains("[Verify]: A0010", lines.Written[0]);
        Assert.Contains("[Debug]: A0011", lines.Written[1]);
    }
}

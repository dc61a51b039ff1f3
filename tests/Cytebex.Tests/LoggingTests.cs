using System.Diagnostics;
using System.Globalization;
using Cytebex.Core.Logging;

namespace Cytebex.Tests;

public class LoggingTests
{
    private sealed class Lines : TraceListener
    {
        public readonly List<string> Written = new();

        public override void Write(string message) => Written.Add(message);

        public override void WriteLine(string message) => Written.Add(message);
    }

    [Fact]
    public void LineStartsWithItsTimestampAndStaysOnOneLine()
    {
        TestApp.Start();
        var lines = new Lines();
        Log.Logging.AddListener(lines);
        try
        {
            Log.Info(LogEnum.S0153, "first\nsecond", 5);
            Log.Exception("failed", new InvalidOperationException("line one\nline two"));
        }
        finally
        {
            Log.Logging.RemoveListener(lines);
        }

        Assert.Equal(2, lines.Written.Count);
        Assert.StartsWith(" S0153", lines.Written[0].Substring(lines.Written[0].IndexOf(':', 20) + 1));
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
        var lines = new Lines();
        Log.Logging.AddListener(lines);
        try
        {
            Log.Logging.SetAppLoggingVerbose(false);
            Log.Debug(LogEnum.C0001);
            Log.Verify(LogEnum.C0002);
            Log.Logging.SetAppLoggingVerbose(true);
            Log.Debug(LogEnum.C0003);
        }
        finally
        {
            Log.Logging.SetAppLoggingVerbose(true);
            Log.Logging.RemoveListener(lines);
        }

        Assert.Equal(2, lines.Written.Count);
        Assert.Contains("[Verify]: C0002", lines.Written[0]);
        Assert.Contains("[Debug]: C0003", lines.Written[1]);
    }
}

using System.Diagnostics;

namespace Cytebex.Core.Logging
{
    /// <summary>
    /// A trace listener that takes whole <see cref="LogEntry"/> objects from the loggers
    /// </summary>
    public abstract class LogListener : TraceListener
    {
        public abstract void Write(LogEntry logEntry);

        public override void Write(string message)
        {
            Write(new LogEntry(LogLevel.Info, null, message));
        }

        public override void WriteLine(string message)
        {
            Write(message);
        }
    }
}

using System.Diagnostics;

namespace Cytebex.Core.Logging
{
    /// <summary>
    /// A named logger that hands the entries of its levels to its listeners
    /// </summary>
    public class Logger : ILogger
    {
        private readonly TraceSource traceSource;

        public Logger(string name, LogLevel level, params TraceListener[] listeners)
        {
            traceSource = new TraceSource(name);
            traceSource.Listeners.Clear();
            traceSource.Listeners.AddRange(listeners);
            Name = name;
            Level = level;
        }

        public string Name { get; }

        public LogLevel Level { get; set; }

        public TraceListenerCollection Listeners => traceSource.Listeners;

        public void Write(LogLevel level, string sourceString, string message,
                          System.Exception exception = null, params object[] args)
        {
            if ((Level & level) == 0)
            {
                return;
            }

            var entry = new LogEntry(level, sourceString, message, exception, args);
            TraceListener[] listeners;
            lock (Listeners)
            {
                listeners = new TraceListener[Listeners.Count];
                Listeners.CopyTo(listeners, 0);
            }

            foreach (var listener in listeners)
            {
                if (listener is LogListener logListener)
                {
                    logListener.Write(entry);
                }
                else
                {
                    listener.WriteLine(entry.ToString());
                }
            }
        }
    }
}

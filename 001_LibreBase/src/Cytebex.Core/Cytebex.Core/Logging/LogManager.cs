using System.Collections.Concurrent;
using System.Diagnostics;

namespace Cytebex.Core.Logging
{
    /// <summary>
    /// Keeps the app's named loggers; the default logger is the one <see cref="Log"/> writes through
    /// </summary>
    public class LogManager : ILogging
    {
        private readonly ConcurrentDictionary<string, ILogger> loggers = new();

        public LogManager()
        {
            DefaultLogger = CreateLogger(LoggingConstants.App);
        }

        public ILogger DefaultLogger { get; }

        public ILogger FindLogger(string name)
        {
            return loggers.TryGetValue(name, out var logger) ? logger : null;
        }

        public ILogger CreateLogger(string name, LogLevel level = LogLevel.All, params TraceListener[] listeners)
        {
            return loggers.GetOrAdd(name, _ => new Logger(name, level, listeners));
        }

        public void AddListener(TraceListener listener, ILogger logger = null)
        {
            var listeners = (logger ?? DefaultLogger).Listeners;
            lock (listeners)
            {
                listeners.Add(listener);
            }
        }

        public void RemoveListener(TraceListener listener, ILogger logger = null)
        {
            var listeners = (logger ?? DefaultLogger).Listeners;
            lock (listeners)
            {
                listeners.Remove(listener);
            }
        }

        public void SetAppLoggingVerbose(bool isVerbose)
        {
            foreach (var logger in loggers.Values)
            {
                logger.Level = isVerbose ? LogLevel.Verbose : LogLevel.NonVerbose;
            }
        }
    }
}

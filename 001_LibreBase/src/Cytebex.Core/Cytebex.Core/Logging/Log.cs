namespace Cytebex.Core.Logging
{
    /// <summary>
    /// The app's logging entry point: writes <see cref="LogEnum"/> ids with their arguments,
    /// exceptions and the BLE proxy's traces through the default logger of <see cref="Logging"/>
    /// </summary>
    public static class Log
    {
        public static ILogging Logging { get; } = new LogManager();

        public static void Info(LogId id, params object[] args)
        {
            Write(LogLevel.Info, id, args);
        }

        public static void Debug(LogId id, params object[] args)
        {
            Write(LogLevel.Debug, id, args);
        }

        public static void Verify(LogId id, params object[] args)
        {
            Write(LogLevel.Verify, id, args);
        }

        public static void Error(LogId id, params object[] args)
        {
            Write(LogLevel.Error, id, args);
        }

        public static void Init(LogId id, params object[] args)
        {
            Write(LogLevel.Init, id, args);
        }

        public static void Exception(string message, System.Exception ex, string source = null)
        {
            Logging.DefaultLogger.Write(LogLevel.Error, source, message, ex);
        }

        public static void WriteProxyLog(string msgName, LogLevel level, string source, System.Exception ex, params object[] args)
        {
            Logging.DefaultLogger.Write(level, source, msgName, ex, args);
        }

        private static void Write(LogLevel level, LogId id, object[] args)
        {
            Logging.DefaultLogger.Write(level, null, id?.Name, null, args);
        }
    }
}

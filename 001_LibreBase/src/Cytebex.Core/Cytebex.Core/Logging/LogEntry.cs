using System.Globalization;

namespace Cytebex.Core.Logging
{
    /// <summary>
    /// One log message, as handed to the listeners of a logger
    /// </summary>
    public class LogEntry
    {
        public LogEntry(LogLevel level, string source, string message, System.Exception exception = null, params object[] args)
        {
            Timestamp = DateTimeOffset.Now;
            Level = level;
            Source = source;
            Message = OneLine(exception is null ? message : $"{message}: {exception}");
            Exception = exception;
            Args = args ?? Array.Empty<object>();
        }

        public DateTimeOffset Timestamp { get; }

        public LogLevel Level { get; }

        public string Source { get; }

        /// <summary>
        /// The message name or text, with the exception if any, on one line
        /// </summary>
        public string Message { get; }

        public System.Exception Exception { get; }

        public object[] Args { get; }

        /// <summary>
        /// Local time stamp in <see cref="LoggingConstants.DateFormat"/> directly followed by "[level]" and "[source]"
        /// </summary>
        public string GeneratePrefixMessage()
        {
            var prefix = $"{Timestamp.ToString(LoggingConstants.DateFormat, CultureInfo.InvariantCulture)}[{Level}]";
            return string.IsNullOrEmpty(Source) ? prefix : $"{prefix}[{Source}]";
        }

        /// <summary>
        /// The whole entry as one plain line, arguments unencrypted
        /// </summary>
        public override string ToString()
        {
            var line = GeneratePrefixMessage() + ": " + Message;
            return Args.Length == 0 ? line : OneLine(line + " " + string.Join(", ", Args.Select(arg => arg?.ToString() ?? "n/a")));
        }

        private static string OneLine(string text)
        {
            return text?.Replace("\r\n", " | ").Replace('\n', ' ').Replace('\r', ' ');
        }
    }
}

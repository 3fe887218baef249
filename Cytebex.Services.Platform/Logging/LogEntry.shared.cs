using System;
using System.Threading;
using Cytebex.Services.Platform.Logging.Shared;

namespace Cytebex.Services.Platform.Logging
{
    /// <summary>
    /// Add the LogEntry type to take advantage of the structured logging
    /// instead of just sending strings
    /// </summary>
    public class LogEntry
    {
        /// <summary>
        /// Every property is set in the constructor. The thread id and name come from the thread
        /// that creates the entry, which is the logging caller.
        /// </summary>
        public string Source { get; set; }
        public int ManagedThreadId { get; }
        public string ThreadName { get; }
        public LogLevel Level { get; set; }
        public string Category { get; set; }
        public DateTimeOffset Date { get; set; }
        public string Logger { get; set; }
        public string Message { get; set; }
        public object[] Args { get; set; }
        public Exception Exception { get; set; }
        public string FormattedMessage
        {
            get
            {
                //x-24 format for the date time for alignment
                var formatted = Date.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ";

                //Tag the log level to standardize on the output; There will always be some log level performing the work, if you see (All) you didn't specify
                formatted += "[" + Level.ToString().ToUpper() + "] ";

                //Thread details include the managed thread id and the name
                formatted += $"({ManagedThreadId}:{ThreadName}) ";

                //Add the source string for developer context
                formatted += Source != null ? "[" + Source + "] " : "";

                // Message is normally a LogEnum name. It expands to its Description with Args
                // inserted, and any other string passes through unchanged.
                formatted += ": " + Message.decodeLogEnum(Args);

                //Compensate for exceptions; Exceptions are handled locally and therefore are passed through so we can have the stacktrace
                formatted += Exception != null ? " " + Exception : "";

                return formatted;
            }
        }

        /// <summary>
        /// Constructor takes all basic concepts of the log -- Log level, date, source, exceptions, format (as string) and a variable number of arguments
        /// </summary>
        /// <param name="date"></param>
        /// <param name="logger"></param>
        /// <param name="level"></param>
        /// <param name="source"></param>
        /// <param name="exception"></param>
        /// <param name="message"></param>
        /// <param name="args"></param>
        public LogEntry(DateTimeOffset date, string logger, LogLevel level, string source = null, Exception exception = null, string message = null, params object[] args)
        {
            Source = source;
            ManagedThreadId = Thread.CurrentThread.ManagedThreadId;
            ThreadName = Thread.CurrentThread.Name;
            Date = date;
            Level = level;
            Logger = logger;
            Message = message;
            Exception = exception;
            Args = args;
        }
    }
}

/*
 * Holds one log record and renders it as a single text line. Logger.Write builds each entry, and
 * listeners read FormattedMessage, which turns the message's LogEnum name into its category and
 * its formatted description.
 */
using System;
using System.Collections.Concurrent;

namespace Cytebex.Platform.Logging
{
    public class LogEntry
    {
        public string? Source { get; set; }
        public int ManagedThreadId { get; }
        public string? ThreadName { get; }
        public LogLevel Level { get; set; }
        public string? Category { get; set; }
        public DateTimeOffset Date { get; set; }
        public string? Logger { get; set; }
        public string? Message { get; set; }
        public object[] Args { get; set; }
        public Exception? Exception { get; set; }
        public string FormattedMessage
        {
            get
            {
                // The layout is: timestamp, [LEVEL], (threadId:threadName), [category], optional
                // [source], ": ", the description with Args filled in, then the exception text. A
                // Message that is not a LogEnum name is printed unchanged in both places.
                return (this.Date.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " +
                        "[" + this.Level.ToString().ToUpper() + "] " +
                        $"({ManagedThreadId}:{ThreadName}) " +
                        "[" + Shared.LogEnumerator.decodeLogEnum(this.Message) + "] " +
                        (this.Source != null ? "[" + this.Source + "] " : "")) +
                        ": " + Shared.LogEnumerator.decodeLogEnum(this.Message, this.Args) +
                        (this.Exception != null ? " " + this.Exception.ToString() : "");
            }
        }

        public LogEntry(DateTimeOffset date, string logger, LogLevel level, string? source = null, Exception? exception = null, string? message = null, params object[] args)
        {
            this.Source = source;
            // Thread data is captured at construction, so it names the thread that logged, not the
            // one a listener formats on.
            this.ManagedThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            this.ThreadName = System.Threading.Thread.CurrentThread.Name;
            this.Date = date;
            this.Level = level;
            this.Logger = logger;
            this.Message = message;
            this.Exception = exception;
            this.Args = args;
        }
    }
}

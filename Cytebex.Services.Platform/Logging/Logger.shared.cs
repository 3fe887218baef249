using System;
using System.Diagnostics;

namespace Cytebex.Services.Platform.Logging
{
    /// <summary>
    /// Basic Implementation of ILogger -- utilize annd extend trace source as the base logger for CIL and anything in .net; This also cuts down on
    /// any developer work necessary to write the base constructors and functions to handle logs
    /// </summary>
    public class Logger : TraceSource, ILogger
    {
        /// <summary>
        /// Capture the level to log on -- Info, Debug, All, etc.
        /// </summary>
        public LogLevel Level { get; set; }

        /// <summary>
        /// Create the logger with just a name; Default these from the log management
        /// </summary>
        /// <param name="name"></param>
        public Logger(string name) : base(name) { }

        /// <summary>
        /// Create the logger with a name and source level -- Default source is 'All'
        /// </summary>
        /// <param name="name"></param>
        /// <param name="levels"></param>
        public Logger(string name, SourceLevels levels) : base(name, levels) { }

        /// <summary>
        /// Create the logger with a name and log level -- Source level is 'All'
        /// </summary>
        /// <param name="name"></param>
        /// <param name="level"></param>
        public Logger(string name, LogLevel level) : base(name, SourceLevels.All)
        {
            Level = level;
        }

        /// <summary>
        /// Third implmentation of Write to support common params (LogLeveL and SourceString) where ILogger doesn't have them
        /// </summary>
        /// <param name="level"></param>
        /// <param name="sourceString"></param>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        /// <param name="args"></param>
        public void Write(LogLevel level, string sourceString, string message, Exception exception = null, params object[] args)
        {
            // Only Write the log if the level is enabled in the logger's level flags
            if ((Level & level) != 0)
            {
                // Every entry is traced as Verbose. Filtering happens through Level here, not
                // through the TraceSource switch.
                TraceData(TraceEventType.Verbose, 0, new LogEntry(DateTime.UtcNow, Name, level, sourceString, exception, message, args));
            }
        }
        /// <summary>
        /// The interface members are implemented explicitly so they map to the TraceSource Name and
        /// Listeners.
        /// </summary>
        string ILogger.Name => Name;

        TraceListenerCollection ILogger.Listeners => Listeners;
    }
}

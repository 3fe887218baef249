using System;
using System.Diagnostics;

namespace Cytebex.Platform.Logging
{
    public class Logger : System.Diagnostics.TraceSource, ILogger
    {
        public LogLevel Level { get; set; }

        public Logger(string name)
            :base(name)
        {
        }

        public Logger(string name, SourceLevels levels)
            :base(name, levels)
        {
        }

        public Logger(string name, LogLevel level)
            :base(name, System.Diagnostics.SourceLevels.All)
        {
            this.Level = level;
        }

        /// <summary>
        /// Checks the level of the log and writes the text to the log file.
        /// </summary>
        /// <param name="level"></param>
        /// <param name="message"></param>
        /// <param name="args"></param>
        public void Write(LogLevel level, string sourceString, 
            string message, Exception? exception = null, params object[] args)
        {
            // Level is treated as a bit flag set: an entry is written only if its level shares a
            // bit with the logger's level. With Level left at zero (the first two constructors),
            // nothing is written.
            if ((this.Level & level) != 0)
            {
                // Sent as Verbose so the TraceSource switch never filters it; filtering is done
                // only by the bit test above.
                this.TraceData(TraceEventType.Verbose, 0, new LogEntry(DateTime.UtcNow, this.Name, level, sourceString, exception, message, args));
            }
        }

        // Properties to implement ILogger explicitly with correct return types
        string ILogger.Name
        {
            get { return this.Name; }
        }

        TraceListenerCollection ILogger.Listeners
        {
            get { return this.Listeners; }
        }
    }
}

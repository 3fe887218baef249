using System;
using System.Diagnostics;

namespace Cytebex.Services.Platform.Logging
{
    /// <summary>
    /// Add a listener to the trace engine that filters all trace events of type LogEntry
    /// This provides standardization on what can be updated / removed / and ordered per logging instance
    /// </summary>
    public abstract class LogListener : TraceListener
    {
        public abstract void Write(LogEntry logEntry);

        public override void Write(string message) { }

        public override void WriteLine(string message) { }

        /// <summary>
        /// LogEntry objects go to the typed Write. Plain string writes are discarded by the empty
        /// overrides above.
        /// </summary>
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            if (data is LogEntry logEntry)
            {
                Write(logEntry);
            }
            else
            {
                // Corner cases output a string and move on
                Console.WriteLine($"[{GetType().Name} Error] TraceData data object is not of type 'LogEntry'. Type: {data.GetType()}");
            }
        }
    }
}

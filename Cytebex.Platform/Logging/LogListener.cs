/*
 * Routes trace output to subclasses as structured LogEntry objects. TraceData hands any LogEntry
 * payload to the abstract Write(LogEntry), while plain string Write and WriteLine calls are
 * dropped.
 */
using System;
using System.Diagnostics;

namespace Cytebex.Platform.Logging
{
    /// <summary>
    /// Base trace listener class. Ovveride Write(LogEntry) to implement listener.
    /// </summary>
    public abstract class LogListener : System.Diagnostics.TraceListener
    {
        public abstract void Write(LogEntry logEntry);

        public override void Write(string message)
        {
            // Intentionally blank
        }

        public override void WriteLine(string message)
        {
            // Intentionally blank
        }

        public override void TraceData(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, object? data)
        {
            if (data is LogEntry logEntry)
            {
                Write(logEntry);
            }
            else
            {
                // Non-LogEntry payloads are only reported to the console, so listeners never
                // receive them. Logger.Write always sends a LogEntry.
                Console.WriteLine($"[{GetType().Name} Error] TraceData data object is not of type 'LogEntry'. Type: {data.GetType()}");
            }
        }
    }
}

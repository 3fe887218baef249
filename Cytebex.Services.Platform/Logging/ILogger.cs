/*
 * A named logger with a settable level and its own trace listeners; Write takes a level, source,
 * message, optional exception and format arguments.
 */
using System;
using System.Diagnostics;

namespace Cytebex.Services.Platform.Logging
{
    public interface ILogger
    {
        string Name { get; }
        LogLevel Level { get; set; }
        TraceListenerCollection Listeners { get; }

        void Write(LogLevel level, string sourceString, string message, Exception exception = null, params object[] args);
    }
}

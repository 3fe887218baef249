/*
 * A named logger with a settable level and trace listeners; Write formats the message with args.
 */
using System;
using System.Diagnostics;

namespace Cytebex.Platform.Logging
{
    public interface ILogger
    {
        string Name { get; }

        LogLevel Level { get; set; }

        TraceListenerCollection Listeners { get; }

        void Write(LogLevel level, string sourceString, string message, Exception exception = null, params object[] args);
    }
}

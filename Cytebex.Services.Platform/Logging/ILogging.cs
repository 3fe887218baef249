/*
 * Logger registry with a default logger, lookup and creation by name, listener management and a
 * verbose switch.
 */
using System.Diagnostics;

namespace Cytebex.Services.Platform.Logging
{
    public interface ILogging
    {
        ILogger DefaultLogger { get; }

        ILogger FindLogger(string name);

        /// <summary>
        /// New loggers default to LogLevel.All and accept any number of listeners, including none.
        /// </summary>
        ILogger CreateLogger(string name, LogLevel level = LogLevel.All, params TraceListener[] listeners);

        void AddListener(TraceListener listener, ILogger logger = null);

        void RemoveListener(TraceListener listener, ILogger logger = null);

        void SetAppLoggingVerbose(bool isVerbose);
    }
}

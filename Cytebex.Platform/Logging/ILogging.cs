/*
 * Manages named loggers and their trace listeners, and switches app logging to verbose.
 */
using System.Diagnostics;

namespace Cytebex.Platform.Logging
{
    public interface ILogging
    {
        ILogger DefaultLogger { get; }

        ILogger FindLogger(string name);

        /// <summary>
        /// By default the new logger gets level All and the listeners passed to it.
        /// </summary>
        ILogger CreateLogger(string name, LogLevel level = LogLevel.All, params TraceListener[] listeners);

        /// <summary>
        /// The logger parameter is optional and defaults to null, so it can be left out.
        /// </summary>
        void AddListener(TraceListener listener, ILogger logger = null);

        void RemoveListener(TraceListener listener, ILogger logger = null);

        void SetAppLoggingVerbose(bool isVerbose);
    }
}

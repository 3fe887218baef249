using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace Cytebex.Platform.Logging
{
    public class Logging : ILogging
    {
        private static Lazy<ILogging> instance =
            new Lazy<ILogging>(() => { return new Logging();}, LazyThreadSafetyMode.PublicationOnly);

        public static ILogging SharedInstance => instance.Value;

        private Logging()
        {
            // The default logger starts with no listeners, so nothing is output until AddListener
            // is called.
            DefaultLogger = CreateLogger("app", LogLevel.All, Array.Empty<TraceListener>());
        }

        public void SetAppLoggingVerbose(bool isVerbose)
        {
            if (isVerbose)
            {
                this.DefaultLogger.Level = LogLevel.All;
            }
            else
            {
                // NonVerbose is meant to clear the verbose bits that All includes; the new level
                // is logged through Log.
                this.DefaultLogger.Level = LogLevel.NonVerbose;
            }
            Log.Info(LogEnum.P0213, null, args: new object[] { this.DefaultLogger.Level });
        }


        /// <summary>
        /// Gets the DefaultLogger.
        /// </summary>
        /// <value>The DefaultLogger.</value>
        public ILogger DefaultLogger { get;}

    /// <summary>
        /// Find the Platform Global Logging system.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public ILogger? FindLogger(string name)
        {
            // Returns the first logger with that name; CreateLogger does not reject duplicates, so
            // later same-named loggers are never found.
            return Log.Loggers.Find(i => i.Name == name);
        }


        /// <summary>
        /// Creates a new logger.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="level">The level.</param>
        /// <param name="listeners">The listeners.</param>
        /// <returns></returns>
        public ILogger CreateLogger(string name, LogLevel level = LogLevel.All, params TraceListener[] listeners)
        {
            // Built with SourceLevels.All, so only the LogLevel bit test in Logger.Write decides
            // what is written.
            var newLogger = new Logger(name, level);
            // Clears the default listener TraceSource adds, so only the listeners given here
            // receive entries.
            newLogger.Listeners.Clear();
            foreach (var listener in listeners)
            {
                newLogger.Listeners.Add(listener);
            }

            // Every created logger is registered globally and never removed here.
            Log.Loggers.Add(newLogger);

            return newLogger;
        }

        /// <summary>
        /// Adds the trace listener.
        /// If logger is null this uses defaultLogger.
        /// </summary>
        /// <param name="listener">The listener.</param>
        /// <param name="logger">The logger.</param>
        public void AddListener(TraceListener listener, ILogger? logger = null)
        {
            var loggerToUse = logger ?? DefaultLogger;
            // Unreachable unless DefaultLogger is null, which the constructor never leaves it.
            if (loggerToUse == null) { return; }
            loggerToUse.Listeners.Add(listener);
        }

        /// <summary>
        /// Removes the trace listener.
        /// If logger is null this is uses defaultLogger.
        /// </summary>
        /// <param name="listener">The listener.</param>
        /// <param name="logger">The logger.</param>
        public void RemoveListener(TraceListener listener, ILogger? logger = null)
        {
            var loggerToUse = logger ?? DefaultLogger;
            if (loggerToUse == null) { return;}
            loggerToUse.Listeners.Remove(listener);
        }

        /// <summary>
        /// Maps the level.
        /// </summary>
        /// <param name="logLevel">The log level.</param>
        /// <returns></returns>
        private SourceLevels MapLevel(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Debug:
                    return SourceLevels.Verbose;
                case LogLevel.Error:
                    return SourceLevels.Error;
                case LogLevel.Info:
                    return SourceLevels.Information;
                case LogLevel.Phi:
                    return SourceLevels.Critical;
                case LogLevel.All:
                    return SourceLevels.All;
                default:
                    return SourceLevels.All;
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.Threading;

namespace Cytebex.Services.Platform.Logging
{
    /// <summary>
    /// Utility manager for loggers and listeners. Use one of these is better than directly creating loggers -- let the manager do the logger
    /// maintenance and configuration.
    /// </summary>
    public class Logging : ILogging
    {
        /// <summary>
        /// With PublicationOnly, racing threads may each construct a Logging. Every construction
        /// registers another "app" logger in Log.Loggers.
        /// </summary>
        private static Lazy<ILogging> instance = new Lazy<ILogging>(() => new Logging(),
            LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Get the current logger singleton
        /// </summary>
        public static ILogging SharedInstance => instance.Value;

        // Constructor sets up the default logger
        private Logging()
        {
            // The default logger starts with no listeners, so nothing is output until AddListener
            // is called.
            DefaultLogger = CreateLogger("app", LogLevel.All);
        }

        /// <summary>
        /// helper method ensures that the instance of Log is based on mode verbose vs non-verbose and
        /// uses the correct enum type for the Sourcelevels
        /// </summary>
        /// <param name="isVerbose"></param>
        public void SetAppLoggingVerbose(bool isVerbose)
        {
            if(isVerbose)
            {
                DefaultLogger.Level = LogLevel.All;
            }
            else
            {
                DefaultLogger.Level = LogLevel.NonVerbose;
            }

            // This is logged after the level changes, so in non-verbose mode it appears only if
            // NonVerbose includes Info.
            Log.Info(LogEnum.P0213, args: DefaultLogger.Level);
        }

        /// <summary>
        /// Get the default logger for application use
        /// </summary>
        public ILogger DefaultLogger { get; }

        /// <summary>
        /// Find a logger by name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public ILogger FindLogger(string name)
        {
            // This returns the first logger with that name. Duplicate names are allowed because
            // CreateLogger never checks for them.
            return Log.Loggers.Find(i => i.Name == name);
        }

        /// <summary>
        /// Adding logger by name
        /// </summary>
        /// <param name="name"></param>
        /// <param name="listeners"></param>
        /// <returns></returns>
        public ILogger CreateLogger(string name, LogLevel level = LogLevel.All, params TraceListener[] listeners)
        {
            var logger = new Logger(name, level);

            // Always initialize
            logger.Listeners.Clear();

            // Add Listeners for each appender specified
            foreach (var listener in listeners)
            {
                logger.Listeners.Add(listener);
            }

            Log.Loggers.Add(logger);

            return logger;
        }

        /// <summary>
        /// Add a listener of any given type to a logger name -- Eg; Database Logger as a extension of default logger
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="logger"></param>
        public void AddListener(TraceListener listener, ILogger logger = null)
        {
            (logger ?? DefaultLogger)?.Listeners.Add(listener);
        }

        /// <summary>
        /// Remove a listener -- Eg; Email Logger when there is no network or test
        /// </summary>
        /// <param name="listener"></param>
        /// <param name="logger"></param>
        public void RemoveListener(TraceListener listener, ILogger logger = null)
        {
            (logger ?? DefaultLogger)?.Listeners.Remove(listener);
        }

        //Bit Wise the Enum Params with the incoming LogLevel param to return TraceEventType Debug, TraceEventtype Error etc... 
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
                case LogLevel.Info | LogLevel.Debug:
                    return SourceLevels.All;
            }

            ////Catch all to log everything if there's no match
            return SourceLevels.All;
        }

    }
}

/*
 * Static front end for logging in which every overload funnels into Output. Output hands the
 * level, a short source name, the message, the exception and the arguments to each logger in
 * Loggers. Logging.CreateLogger adds to that list, and each Logger drops entries whose level is
 * not set in its own Level flags. An enum message is sent as its name, and
 * LogEntry.FormattedMessage later parses it back and swaps in the enum's Description text. A plain
 * string that names no LogEnum value passes through unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Cytebex.Services.Platform.Logging.Shared;
using System.Runtime.CompilerServices;

namespace Cytebex.Services.Platform.Logging
{
    /// <summary>
    /// This class is an alias so developers can just use 'Log.xx' and it's self-documenting
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// This list is shared with Logging, which adds one logger per CreateLogger call and
        /// searches it in FindLogger. While it is empty, every log call does nothing.
        /// </summary>
        internal static List<ILogger> Loggers = new List<ILogger>();

        /// <summary>
        /// In calls such as Log.Info(LogEnum.P0293, null, "OnRequestPermissionsResult",
        /// "Permissions", args: ...), the member and file arguments are given explicitly. Only
        /// sourceFilePath reaches Output, so "Permissions" becomes the entry's source.
        /// </summary>
        public static void Init(LogEnum message, Exception exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0, params object[] args)
        {
            Output(message.ToString(), LogLevel.Init, sourceFilePath, exception, args);
        }

        public static void Debug(LogEnum message, Exception exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0, params object[] args)
        {
            Output(message.ToString(), LogLevel.Debug, sourceFilePath, exception, args);
        }

        public static void Info(LogEnum message, Exception exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0, params object[] args)
        {
            Output(message.ToString(), LogLevel.Info, sourceFilePath, exception, args);
        }

        public static void Error(LogEnum message, Exception exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0, params object[] args)
        {
            Output(message.ToString(), LogLevel.Error, sourceFilePath, exception, args);
        }

        public static void Verify(LogEnum message, Exception exception = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0, params object[] args)
        {
            Output(message.ToString(), LogLevel.Verify, sourceFilePath, exception, args);
        }

        /// <summary>
        /// The forms that give the values right after the message id: every value, an exception
        /// among them, becomes an argument of the entry, and no source file is recorded; a first
        /// value that is the calling method (MethodBase.GetCurrentMethod()) names its class as the
        /// source instead.
        /// </summary>
        public static void Init(LogEnum message, params object[] values) => Values(message.ToString(), LogLevel.Init, values);

        public static void Debug(LogEnum message, params object[] values) => Values(message.ToString(), LogLevel.Debug, values);

        public static void Info(LogEnum message, params object[] values) => Values(message.ToString(), LogLevel.Info, values);

        public static void Error(LogEnum message, params object[] values) => Values(message.ToString(), LogLevel.Error, values);

        public static void Verify(LogEnum message, params object[] values) => Values(message.ToString(), LogLevel.Verify, values);

        /// <summary>
        /// A plain text message in place of a message id; LogEnumerator passes it through as it is.
        /// </summary>
        public static void Debug(string message, Exception exception = null, [CallerFilePath] string sourceFilePath = "")
        {
            Output(message, LogLevel.Debug, sourceFilePath, exception);
        }

        public static void Info(string message, Exception exception = null, [CallerFilePath] string sourceFilePath = "")
        {
            Output(message, LogLevel.Info, sourceFilePath, exception);
        }

        public static void Error(string message, Exception exception = null, [CallerFilePath] string sourceFilePath = "")
        {
            Output(message, LogLevel.Error, sourceFilePath, exception);
        }

        private static void Values(string message, LogLevel level, object[] values)
        {
            // For example, Values(msg, level, [GetCurrentMethod(), 42]) takes its source from the
            // declaring class's name and keeps [42] as the arguments. With no MethodBase first,
            // every value, including an exception, stays an argument.
            if (values?.Length > 0 && values[0] is MethodBase method)
            {
                Output(message, level, method.DeclaringType?.Name, null, values.Skip(1).ToArray());
            }
            else
            {
                Output(message, level, null, null, values);
            }
        }

        private static void Output(string message, LogLevel level, string sourceString = null, Exception exception = null, params object[] args)
        {
            // The file name is stripped twice, so "C:\src\Log.shared.cs" becomes "Log.shared" and
            // then "Log". Backslashes are turned into the platform separator first, so a Windows
            // caller path still splits on Android. A null source stays null, and no source tag is
            // printed.
            Loggers?.ForEach(i => i.Write(level, Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(sourceString?.Replace('\\', Path.DirectorySeparatorChar))), message, exception, args));
        }
    }
}

/*
 * Leveled logging for the proxy. Each call passes a level check against the global
 * TraceListener.Level, is tagged with a type such as INFO or CERR, and is written under one lock
 * to the single delegate the host installs through TraceListener.Delegate. With no delegate set,
 * entries are dropped. Tracer and its TraceInfo and TraceDebug subclasses wrap a using block,
 * logging a begin line when built and an end line when disposed. The end line can carry a result
 * held in a TracedStatus, which the block can update before it ends.
 */
using System;
using System.Runtime.CompilerServices;

namespace DordaTec
{
    /// <summary>
    /// A mutable holder for a status. Code inside a using block can set the result, and the
    /// enclosing Tracer prints whatever value is current when it is disposed.
    /// </summary>
    public class TracedStatus
    {
        public CommProxyStatus status;

        public TracedStatus(CommProxyStatus status)
        {
            this.status = status;
        }
    }

    public class Tracer : IDisposable
    {
        private string msgBegin;
        private string msgEnd;
        private TracedStatus tracedStatus;
        private TraceListener.TraceLevel level;

        /// <summary>
        /// Debug or Verbose scopes log through TraceDebug, and Info scopes log through TraceInfo. A
        /// scope level of Off, Error or Warning logs nothing at begin or at end.
        /// </summary>
        internal Tracer(TraceListener.TraceLevel level, string msgBegin, string msgEnd, TracedStatus status = null)
        {
            this.msgBegin = msgBegin;
            this.msgEnd = msgEnd;
            this.tracedStatus = status;
            this.level = level;

            if (level >= TraceListener.TraceLevel.Debug)
            {
                BLECommProxyTrace.TraceDebug(string.Format("{0} begin...", msgBegin));
            }
            else if(level >= TraceListener.TraceLevel.Info)
            {
                BLECommProxyTrace.TraceInfo(string.Format("{0} begin...", msgBegin));
            }
        }

        /// <summary>
        /// For example, take a TraceInfo("Connect") scope whose TracedStatus was set to Success
        /// inside the block. It writes "( INFO) Connect begin..." and then "( INFO)
        /// Connect(Success) end...", provided Level is Info or above and a delegate is set.
        /// </summary>
        public void Dispose()
        {
            if (tracedStatus != null)
            {
                if (level >= TraceListener.TraceLevel.Debug)
                {
                    BLECommProxyTrace.TraceDebug(string.Format("{0}({1}) end...", msgEnd, tracedStatus.status));
                }
                else if (level >= TraceListener.TraceLevel.Info)
                {
                    BLECommProxyTrace.TraceInfo(string.Format("{0}({1}) end...", msgEnd, tracedStatus.status));
                }
            }
            else
            { 
                if (level >= TraceListener.TraceLevel.Debug)
                {
                    BLECommProxyTrace.TraceDebug(string.Format("{0} end...", msgEnd));
                }
                else if (level >= TraceListener.TraceLevel.Info)
                {
                    BLECommProxyTrace.TraceInfo(string.Format("{0} end...", msgEnd));
                }
            }
        }
    }

    public class TraceInfo : Tracer
    {
        public TraceInfo(string msg, TracedStatus status = null) : base(TraceListener.TraceLevel.Info, msg, msg, status)
        {
        }

        public TraceInfo(string msgBegin, string msgEnd, TracedStatus status = null) : base(TraceListener.TraceLevel.Info, msgBegin, msgEnd)
        {
        }
    }

    public class TraceDebug : Tracer
    {
        public TraceDebug(string msg, TracedStatus status = null) : base(TraceListener.TraceLevel.Debug, msg, msg, status)
        {
        }

        public TraceDebug(string msgBegin, string msgEnd, TracedStatus status = null) : base(TraceListener.TraceLevel.Debug, msgBegin, msgEnd)
        {
        }
    }

    public static class BLECommProxyTrace
    {
        private static readonly object traceLock = new object();

        /// <summary>
        /// Prefixes the message with the caller's file path and line, which are filled in at the
        /// call site through the caller-info attributes. Any security event other than Invalid
        /// switches the tag to CERR and adds the event name to the entry.
        /// </summary>
        public static void TraceError(string message, TraceListener.SecurityEventType securityEvent = TraceListener.SecurityEventType.Invalid, 
            [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (TraceListener.Level >= TraceListener.TraceLevel.Error)
            {
                string type = securityEvent == TraceListener.SecurityEventType.Invalid ? "ERR" : "CERR";
                WriteEntry(string.Format("{0}: {1}: {2}", sourceFilePath, sourceLineNumber, message), type, securityEvent);
            }
        }

        internal static void TraceError(Exception ex, [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (TraceListener.Level >= TraceListener.TraceLevel.Error)
            {
                // Only the caller's file path and line number are written, under ERR; the
                // exception's own text is not part of the entry.
                WriteEntry(string.Format("{0}: {1}", sourceFilePath, sourceLineNumber), "ERR");
            }
        }

        public static void TraceWarning(string message, [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (TraceListener.Level >= TraceListener.TraceLevel.Warning)
            {
                WriteEntry(string.Format("{0}: {1}: {2}", sourceFilePath, sourceLineNumber, message), "WARN");
            }
        }

        public static void TraceInfo(string message, TraceListener.SecurityEventType securityEvent = TraceListener.SecurityEventType.Invalid)
        {
            if (TraceListener.Level >= TraceListener.TraceLevel.Info)
            {
                string type = securityEvent == TraceListener.SecurityEventType.Invalid ? "INFO" : "CINFO";
                WriteEntry(message, type, securityEvent);
            }
        }

        public static void TraceDebug(string message, TraceListener.SecurityEventType securityEvent = TraceListener.SecurityEventType.Invalid)
        {
            // Gated on Verbose, not Debug. With Level at Debug nothing is written, so Debug-level
            // Tracer scopes only show when Level is Verbose.
            if (TraceListener.Level >= TraceListener.TraceLevel.Verbose)
            {
                string type = securityEvent == TraceListener.SecurityEventType.Invalid ? "DBG" : "CDBG";
                WriteEntry(message, type, securityEvent);
            }
        }

        /// <summary>
        /// Writes at every Level except Off, ignoring the Info threshold, and always uses the INFO
        /// tag.
        /// </summary>
        internal static void TraceLog(string message)
        {
            if (TraceListener.Level != TraceListener.TraceLevel.Off)
            {
                WriteEntry(message, "INFO");
            }
        }

        /// <summary>
        /// The lock serializes writes and keeps SetDelegate from swapping the handler between the
        /// null check and the call. The type is right-aligned in five characters, so "ERR" becomes
        /// "(  ERR)". A FormatException is written to the console instead of being raised, while
        /// any other exception from the handler still propagates.
        /// </summary>
        private static void WriteEntry(string message, string type, TraceListener.SecurityEventType securityEvent = TraceListener.SecurityEventType.Invalid)
        {
            lock (traceLock)
            {
                try
                {
                    if (TraceListener.traceHandler != null)
                    {
                        if (securityEvent == TraceListener.SecurityEventType.Invalid)
                        {
                            TraceListener.traceHandler.writeLog(string.Format("({0, 5}) {1}", type, message));
                        }
                        else
                        {
                            TraceListener.traceHandler.writeLog(string.Format("({0, 5}) ({1}) : {2}", type, securityEvent.ToString(), message));
                        }
                    }
                }
                catch (FormatException fe)
                {
                    Console.WriteLine(fe.Message);
                }
            }
        }

        internal static void SetDelegate(TraceListenerDelegate handler)
        {
            lock (traceLock)
            {
                TraceListener.traceHandler = handler;
            }
        }
    }

    public static class TraceListener
    {
        /// <summary>
        /// Global static write delegate
        /// </summary>
        public static TraceListenerDelegate Delegate
        {
            // The property is write-only: the handler can be replaced, or set to null to stop all
            // output, but it cannot be read back.
            set
            {
                BLECommProxyTrace.SetDelegate(value);
            }
        }

        public static void Log(string message)
        {
            BLECommProxyTrace.TraceLog(message);
        }

        /// <summary>
        /// Info by default, so errors, warnings, info and Log entries are written, while TraceDebug
        /// output is not.
        /// </summary>
        public static TraceLevel Level = TraceLevel.Info;
        internal static TraceListenerDelegate traceHandler = null;

        /// <summary>
        /// The level checks compare with &gt;=, so the filtering rests on this order from Off to
        /// Verbose. Reordering the members changes which entries pass.
        /// </summary>
        public enum TraceLevel
        {
            Off,
            Error,
            Warning,
            Info,
            Debug,
            Verbose,            
        }

        public enum SecurityEventType
        {
            /// <summary>
            /// Invalid means no security event, so the plain tag and format are used. Any other
            /// value adds a C prefix to the tag and puts the event name in the entry.
            /// </summary>
            Invalid = 0,
            IMDPublicKeySignatureFailure,
            IMDPublicKeyExpired,
            NGQCyberInsufficientAuthorization,
            NGQCyberRelationshipExpired,
            NGQCyberInvalidCredential,
            NGQCyberTTLExpired,
            NGQCyberInvalidRole,
            NGQCyberInvalidIdentity,
            NGQCyberInvalidState,
            NGQCyberInvalidParameter,
            NGQCyberDataNotConfigured,
            NGQCyberMissingBondCredential,
            NGQCyberStaleBond,
            NGQCyberMaxIdleTimeout,
            NGQCyberJunoAbort,
            NGQCyberUnknown,
            EIBondCredential,
            EIIdentityRecord,
            EIPublicKey,
            RelationshipKey,
            SessionKey,
            RxNounceCounter,
            TxNounceCounter,
            /// <summary>
            /// How the Android layer handled a link event (MTU, services, bond, adapter state).
            /// </summary>
            DISPOSITION
        }
    }
}

/*
 * Checks that a logger set to NonVerbose passes an Info entry and its arguments to its listener
 * but drops a Debug entry. A TraceListener collects the LogEntry objects handed to TraceData and
 * ignores plain text writes.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Cytebex.Services.Platform.Logging;
using Xunit;

namespace Tests.Logging
{
    public class LogTests
    {
        private class EntryListener : TraceListener
        {
            public readonly List<LogEntry> Entries = new List<LogEntry>();
            /// <summary>
            /// Each traced object is cast to LogEntry, so anything else traced to this listener
            /// would throw.
            /// </summary>
            public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data) => Entries.Add((LogEntry)data);
            public override void Write(string message) { }
            public override void WriteLine(string message) { }
        }

        [Fact]
        public void InfoWithArgumentsReachesLoggerAtItsLevelAndDebugDoesNot()
        {
            var listener = new EntryListener();
            Cytebex.Services.Platform.Logging.Logging.SharedInstance.CreateLogger("test", LogLevel.NonVerbose, listener);

            Log.Info(LogEnum.AppStart, null, args: new object[] { "first", 2 });
            Log.Debug(LogEnum.AppSleep, null, args: "hidden");

            // Only entries whose source is this class count, so output from other code on the
            // shared logging cannot break the single-entry check.
            var entry = Assert.Single(listener.Entries.Where(e => e.Source == "LogTests"));
            Assert.Equal(LogLevel.Info, entry.Level);
            Assert.Equal("AppStart", entry.Message);
            Assert.Equal(new object[] { "first", 2 }, entry.Args);
            Assert.Equal("test", entry.Logger);
        }
    }
}

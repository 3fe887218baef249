/*
 * Measures named intervals: StartTimer records a UTC start per name in a shared static dictionary,
 * and StopTimer removes that entry and returns the time since.
 */
using System;
using System.Collections.Concurrent;

namespace Cytebex.Services.Platform.Common.Shared.Utils
{
    public static class TimerUtil
    {
        public const string LaunchToFirstScreen = nameof(LaunchToFirstScreen);

        public static readonly ConcurrentDictionary<string, DateTimeOffset> startTimes = new ConcurrentDictionary<string, DateTimeOffset>();

        public static void StartTimer(string timerName)
        {
            lock (startTimes)
            {
                // Starting a name that is already running overwrites its start time.
                startTimes[timerName] = DateTimeOffset.UtcNow;
            }
        }

        public static bool IsTimerRunning(string timerName)
        {
            lock (startTimes)
            {
                return startTimes.ContainsKey(timerName);
            }
        }

        public static TimeSpan StopTimer(string timerName)
        {
            lock (startTimes)
            {
                // For an unknown name, start keeps its default value, so the span is measured from
                // DateTimeOffset.MinValue.
                startTimes.TryRemove(timerName, out var start);
                var end = DateTimeOffset.UtcNow;

                return end.Subtract(start);
            }
        }
    }
}

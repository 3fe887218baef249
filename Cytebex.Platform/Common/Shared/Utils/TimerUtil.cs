/*
 * Measures named intervals. StartTimer records the current UTC time under a name in a shared
 * dictionary, IsTimerRunning checks for that entry, and StopTimer removes it and returns the time
 * elapsed since then.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Cytebex.Platform.Common.Shared.Utils
{
    /// <summary>
    /// Helper utility methods for timing.
    /// </summary>
    public static class TimerUtil
    {
        public const string LaunchToFirstScreen = nameof(LaunchToFirstScreen);

        /// <summary>
        /// Access for unit testing purposes
        /// </summary>
        public static readonly ConcurrentDictionary<string, DateTimeOffset> startTimes = new ConcurrentDictionary<string, DateTimeOffset>();

        public static void StartTimer(string timerName)
        {
            // Starting a name that is already running overwrites its start time, which restarts
            // it.
            lock (startTimes)
                startTimes[timerName] = DateTimeOffset.UtcNow;
        }

        public static bool IsTimerRunning(string timerName)
        {
            lock (startTimes)
                return startTimes.ContainsKey(timerName);
        }

        public static TimeSpan StopTimer(string timerName)
        {
            lock (startTimes)
            {
                // If no timer has that name, startTime keeps its default of year 1, so the result
                // is a huge span rather than zero.
                startTimes.TryRemove(timerName, out DateTimeOffset startTime);
                var endTime = DateTimeOffset.UtcNow;

                return endTime.Subtract(startTime);
            }
        }
    }
}

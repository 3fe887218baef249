/*
 * Collects communication statistics: connection and session timestamps, reconnect count, counts of
 * successful and failed writes and reads, byte totals, and the speed of each successful transfer.
 * IOHandler calls OnWriteStarted or OnReadStarted before each transfer and the matching Completed
 * or Failed method afterwards. The PerformanceData property returns a snapshot of all values.
 * Timestamps and speed lists are guarded by lock(this), while counters are updated with
 * Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

using Cytebex.Services.Platform.Logging;

namespace Cytebex.Services.IMD.Communication
{
    public class PerformanceMonitor
    {
        /// <summary>
        /// Speeds are in bytes per millisecond, with one entry per successful transfer.
        /// </summary>
        private readonly List<double> writeSpeeds = new List<double>();
        private readonly List<double> readSpeeds = new List<double>();

        /// <summary>
        /// Unix epoch milliseconds; -1 until the matching event has occurred.
        /// </summary>
        private long connectStart = -1;
        private long sessionStartTime = -1;
        private long sessionEndTime = -1;

        /// <summary>
        /// Start time of the transfer in progress. A new start overwrites it, so only one write and
        /// one read are timed at a time.
        /// </summary>
        private long writeStart = -1;
        private long readStart = -1;

        private volatile int telemetryBreaks = 0;

        private volatile int writeSuccessCount = 0;

        private volatile int writeFailureCount = 0;

        private volatile int readSuccessCount = 0;

        private volatile int readFailureCount = 0;

        private volatile int totalBytesWritten = 0;

        private volatile int totalBytesRead = 0;

        public void OnConnect()
        {
            lock (this)
            {
                connectStart = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }

        /// <summary>
        /// To collect the session start time
        /// </summary>
        public void OnConnected()
        {
            lock (this)
            {
                sessionStartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }

        /// <summary>
        /// To collect the session end time.
        /// </summary>
        public void OnDisconnected()
        {
            lock (this)
            {
                // An end time is stored only for a session that has actually started.
                if (sessionStartTime != -1)
                {
                    sessionEndTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
            }
        }

        /// <summary>
        /// To collect the occurrences when the therapy procedure entered a reconnecting state.
        /// </summary>
        public void OnReconnecting()
        {
            Interlocked.Increment(ref telemetryBreaks);
        }

        public void OnWriteStarted()
        {
            lock (this)
            {
                writeStart = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }

        /// <summary>
        /// To calculate the successful write time and write speed.
        /// </summary>
        /// <param name="numberOfBtyes"></param>
        public void OnWriteCompleted(int numberOfBtyes)
        {
            long writeStartTime;
            lock (this)
            {
                writeStartTime = this.writeStart;
            }

            long writeEnd = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long writeDuration = writeEnd - writeStartTime;
            // A duration of 0 ms is raised to 1 so the division cannot be by zero. Example: 240
            // bytes over 80 ms gives 3 bytes/ms, and 240 bytes within the same millisecond gives
            // 240.
            writeDuration = writeDuration == 0 ? 1 : writeDuration;

            var resultingValueDouble = (double)numberOfBtyes / writeDuration;
            Interlocked.Increment(ref writeSuccessCount);
            Interlocked.Add(ref totalBytesWritten, numberOfBtyes);
            // writeSpeeds is appended under the same lock as the PerformanceData getter.
            lock (this)
            {
                writeSpeeds.Add(resultingValueDouble);
            }

            Log.Debug(LogEnum.DEBUG_COMMUNICATION_PERFORMANCE_DATA_WRITE_COMPLETED, args: new object[] { numberOfBtyes, writeDuration, resultingValueDouble.ToString("0.###", CultureInfo.InvariantCulture) });
        }

        /// <summary>
        /// To calculate the write fail count.
        /// </summary>
        public void OnWriteFailed()
        {
            Interlocked.Increment(ref writeFailureCount);
        }

        /// <summary>
        /// To collect the start time of successful read.
        /// </summary>
        public void OnReadStarted()
        {
            lock (this)
            {
                readStart = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }

        /// <summary>
        /// To calculate the successful read time and read speed.
        /// </summary>
        /// <param name="numberOfBtyes"></param>
        public void OnReadCompleted(int numberOfBtyes)
        {
            long readStartTime;
            lock (this)
            {
                readStartTime = this.readStart;
            }

            long readEnd = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long readDuration = readEnd - readStartTime;
            // Same zero guard as for writes: a read finishing in the millisecond it started counts
            // as 1 ms.
            readDuration = readDuration == 0 ? 1 : readDuration;
            double readSpeed = (double)numberOfBtyes / readDuration;

            Interlocked.Increment(ref readSuccessCount);
            Interlocked.Add(ref totalBytesRead, numberOfBtyes);
            lock (this)
            {
                readSpeeds.Add(readSpeed);
            }

            Log.Info(LogEnum.INFO_COMMUNICATION_PERFORMANCE_DATA_READ_COMPLETED, args: new object[] { numberOfBtyes, readDuration, readSpeed.ToString("0.###", CultureInfo.InvariantCulture) });
        }

        /// <summary>
        /// To calculate the read fail count.
        /// </summary>
        /// <param name="numberOfBtyes"></param>
        public void OnReadFailed(int numberOfBtyes)
        {
            Interlocked.Increment(ref readFailureCount);
            // Bytes from failed reads still count toward totalBytesRead, so the total includes
            // partial responses.
            Interlocked.Add(ref totalBytesRead, numberOfBtyes);
        }

        /// <summary>
        /// To create performance data.
        /// </summary>
        public PerformanceData PerformanceData
        {
            get
            {
                lock (this)
                {
                    // Counters are read as they stand at this moment; they are updated with
                    // Interlocked outside this lock.
                    return new PerformanceData(connectStart,
                                               sessionStartTime,
                                               sessionEndTime,
                                               telemetryBreaks,
                                               writeSuccessCount,
                                               writeFailureCount,
                                               readSuccessCount,
                                               readFailureCount,
                                               totalBytesWritten,
                                               totalBytesRead,
                                               writeSpeeds,
                                               readSpeeds);
                }
            }
        }
    }
}

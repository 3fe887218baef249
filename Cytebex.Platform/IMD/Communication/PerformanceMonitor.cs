/*
 * Collects communication statistics: connection and session times in Unix milliseconds, success
 * and failure counts, byte totals, and a bytes-per-millisecond sample for each completed write and
 * read. Callers report events through the On methods, pairing each OnWriteStarted or OnReadStarted
 * with a later completion or failure. PerformanceData returns a snapshot. Timestamps and speed
 * lists are guarded by locking the instance, while counters use Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cytebex.Platform.Logging;

namespace Cytebex.Platform.IMD.Communication
{
    public class PerformanceMonitor
    {
        private readonly List<double> writeSpeeds = new List<double>();
        private readonly List<double> readSpeeds = new List<double>();

        /// <summary>
        /// -1 marks a time that has not been recorded.
        /// </summary>
        private long connectStart = -1;
        private long sessionStartTime = -1;
        private long sessionEndTime = -1;

        /// <summary>
        /// One start slot for writes and one for reads; each completion measures from the latest
        /// start call.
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

        public void OnConnected()
        {
            lock (this)
            {
                sessionStartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }

        public void OnDisconnected()
        {
            lock (this)
            {
                // A disconnect before OnConnected leaves the end time at -1.
                if (sessionStartTime != -1)
                {
                    sessionEndTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
            }
        }

        public void OnReconnecting()
        {
            System.Threading.Interlocked.Increment(ref telemetryBreaks);
        }

        public void OnWriteStarted()
        {
            lock (this)
            {
                writeStart = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }

        /// <summary>
        /// Measures from the latest OnWriteStarted. For example, 120 bytes over 40 ms records 3.0
        /// bytes per ms.
        /// </summary>
        public void OnWriteCompleted(int numberOfBtyes)
        {
            long curWriteStart;

            lock (this)
            {
                curWriteStart = writeStart;
            }

            long elapsedTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - curWriteStart;
            elapsedTimeMs = elapsedTimeMs == 0 ? 1 : elapsedTimeMs;   // Avoid a divide by zero
            double bytesPerMs = (double)numberOfBtyes / (double)elapsedTimeMs;
            System.Threading.Interlocked.Increment(ref writeSuccessCount);
            System.Threading.Interlocked.Add(ref totalBytesWritten, numberOfBtyes);
            // The speed lists are guarded by the same lock as the snapshot, so reads and writes
            // from several threads may add at the same time.
            lock (this)
            {
                writeSpeeds.Add(bytesPerMs);
            }
            Log.Debug(LogEnum.S0183, null, "OnWriteCompleted", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\PerformanceMonitor.cs", 88, new object[]
            {
                numberOfBtyes,
                elapsedTimeMs,
                bytesPerMs.ToString("0.###", CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Failed writes add no bytes, unlike OnReadFailed.
        /// </summary>
        public void OnWriteFailed()
        {
            System.Threading.Interlocked.Increment(ref writeFailureCount);
        }

        public void OnReadStarted()
        {
            lock (this)
            {
                readStart = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }

        /// <summary>
        /// Same calculation as OnWriteCompleted, logged at Info rather than Debug.
        /// </summary>
        public void OnReadCompleted(int numberOfBtyes)
        {
            long curReadStart;

            lock (this)
            {
                curReadStart = readStart;
            }

            long elapsedTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - curReadStart;
            elapsedTimeMs = elapsedTimeMs == 0 ? 1 : elapsedTimeMs;   // Avoid a divide by zero
            double bytesPerMs = (double)numberOfBtyes / (double)elapsedTimeMs;
            System.Threading.Interlocked.Increment(ref readSuccessCount);
            System.Threading.Interlocked.Add(ref totalBytesRead, numberOfBtyes);
            lock (this)
            {
                readSpeeds.Add(bytesPerMs);
            }
            Log.Info(LogEnum.S0184, null, "OnReadCompleted", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\PerformanceMonitor.cs", 124, new object[]
            {
                numberOfBtyes,
                elapsedTimeMs,
                bytesPerMs.ToString("0.###", CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Partial bytes from a failed read still count toward totalBytesRead.
        /// </summary>
        public void OnReadFailed(int numberOfBtyes)
        {
            System.Threading.Interlocked.Increment(ref readFailureCount);
            System.Threading.Interlocked.Add(ref totalBytesRead, numberOfBtyes);
        }

        /// <summary>
        /// Timestamps, counters and list copies are all read under one lock, so a snapshot never
        /// holds a speed without its matching counter update being visible.
        /// </summary>
        public PerformanceData PerformanceData
        {
            get
            {
                lock (this)
                {
                    // The lists are copied, so the snapshot does not see speeds added after
                    // it was taken.
                    return new PerformanceData(connectStart, sessionStartTime, sessionEndTime,
                        telemetryBreaks, writeSuccessCount, writeFailureCount, readSuccessCount, readFailureCount,
                        totalBytesWritten, totalBytesRead, new List<double>(writeSpeeds), new List<double>(readSpeeds));
                }
            }
        }
    }
}

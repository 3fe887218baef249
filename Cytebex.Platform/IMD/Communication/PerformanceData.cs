/*
 * Summarises one session's timing, operation counts and transfer speeds into a read-only snapshot
 * computed entirely in the constructor. Timestamps use NotSet for missing values, and the connect
 * duration is measured to whichever session timestamp is present. Each speed list is reduced once
 * to its minimum, maximum and mean. ToString renders every figure on one line with invariant
 * formatting to at most three decimals.
 */
using System;
using System.Globalization;

namespace Cytebex.Platform.IMD.Communication
{
    /// <summary>
    /// Class to store statistics (performance) for a given TDP Session.
    /// </summary>
    public class PerformanceData
    {
        /// <summary>
        /// Both speed lists must be non-null. An empty list leaves its minimum, average and maximum
        /// at 0.
        /// </summary>
        public PerformanceData(long connectStart,
                               long sessionStartTime,
                               long sessionEndTime,
                               int telemetryBreaks,
                               int writeSuccessCount,
                               int writeFailureCount,
                               int readSuccessCount,
                               int readFailureCount,
                               int totalBytesWritten,
                               int totalBytesRead,
                               System.Collections.Generic.List<double> writeSpeeds,
                               System.Collections.Generic.List<double> readSpeeds)

        {
            // No connect start, or neither session time set, gives a connect duration of 0.
            if (connectStart == NotSet || (sessionStartTime == NotSet && sessionEndTime == NotSet))
            {
                ConnectDuration = 0;
            }
            else
            {
                // Measures to session start when known, otherwise to session end. For example,
                // connect 1000 and start 1250 give 250; start NotSet and end 4000 give 3000.
                ConnectDuration = (sessionStartTime != NotSet) ? sessionStartTime - connectStart : sessionEndTime - connectStart;
            }

            this.SessionStartTime = sessionStartTime;
            this.SessionEndTime = sessionEndTime;
            this.TelemetryBreaks = telemetryBreaks;
            this.WriteSuccessCount = writeSuccessCount;
            this.WriteFailureCount = writeFailureCount;
            this.ReadSuccessCount = readSuccessCount;
            this.ReadFailureCount = readFailureCount;
            this.TotalBytesWritten = totalBytesWritten;
            this.TotalBytesRead = totalBytesRead;

            if (writeSpeeds.Count > 0)
            {
                // The MaxValue seed is set only for a non-empty list, so the first speed always
                // replaces it, while an empty list keeps 0 instead of MaxValue.
                MinWriteSpeed = Double.MaxValue;
            }

            // Compute Speeds
            Double writeSpeedSum = 0;
            // One pass updates the minimum, maximum and sum. Speeds 2.5, 4 and 1.5 give minimum
            // 1.5, maximum 4, sum 8 and average 8/3. The maximum starts at 0, so it stays 0 when
            // no speed is positive.
            writeSpeeds.ForEach(speed =>
        {
                if (speed < MinWriteSpeed) MinWriteSpeed = speed;
                if (speed > MaxWriteSpeed) MaxWriteSpeed = speed;
            writeSpeedSum += speed;

        });

            // Write Speed Calculations
            AvgWriteSpeed = (writeSpeeds.Count > 0) ? writeSpeedSum / writeSpeeds.Count : 0;

            if (readSpeeds.Count > 0)
            {
                MinReadSpeed = Double.MaxValue;
            }

            Double readSpeedSum = 0;
            // Same single-pass reduction for read speeds, with the same 0 starting maximum.
            readSpeeds.ForEach(speed =>
        {
                if (speed < MinReadSpeed) MinReadSpeed = speed;
                if (speed > MaxReadSpeed) MaxReadSpeed = speed;
            readSpeedSum += speed;
        });


            // Read Speed Calculations
            AvgReadSpeed = (readSpeeds.Count > 0) ? readSpeedSum / readSpeeds.Count : 0;
        }

        public long ConnectDuration { get; }

        public long SessionStartTime { get; }
        public long SessionEndTime { get; }

        /// <summary>
        /// Computed on each read as end minus start; for example, 1250 to 4250 gives 3000.
        /// </summary>
        public long SessionDuration { get { return SessionEndTime - SessionStartTime; } }

        public int TelemetryBreaks { get; }
        public int WriteSuccessCount { get; }
        public int WriteFailureCount { get; }

        public int ReadSuccessCount { get; }
        public int ReadFailureCount { get; }

        public int TotalFailures
        {
            // Sum of write and read failures, computed on each read.
            get { return WriteFailureCount + ReadFailureCount; }
        }

        public int TotalBytesWritten { get; }
        public int TotalBytesRead { get; }

        public double MinWriteSpeed { get; private set; }
        public double AvgWriteSpeed { get; private set; }
        public double MaxWriteSpeed { get; private set; }

        public double MinReadSpeed { get; private set; }
        public double AvgReadSpeed { get; private set; }
        public double MaxReadSpeed { get; private set; }

        public override string ToString()
        {
            // "0.###" with invariant culture prints at most three decimals and always uses a dot
            // separator, so 8/3 appears as "2.667" and 4 as "4".
            return "PerformanceData [" +
                    $"ConnectDuration={ConnectDuration} ms " +
                    $"SessionStartTime={SessionStartTime} " +
                    $"SessionEndTime={SessionEndTime} " +
                    $"SessionDuration={SessionDuration} ms " +
                    $"TelemetryBreaks={TelemetryBreaks} " +
                    $"WriteSuccessCount={WriteSuccessCount} " +
                    $"WriteFailureCount={WriteFailureCount} " +
                    $"ReadSuccessCount={ReadSuccessCount} " +
                    $"ReadFailureCount={ReadFailureCount} " +
                    $"TotalFailures={TotalFailures} " +
                    $"TotalBytesWritten={TotalBytesWritten} " +
                    $"TotalBytesRead={TotalBytesRead} " +
                    "MinWriteSpeed=" + MinWriteSpeed.ToString("0.###", CultureInfo.InvariantCulture) + " kB/s " +
                    "AvgWriteSpeed=" + AvgWriteSpeed.ToString("0.###", CultureInfo.InvariantCulture) + " kB/s " +
                    "MaxWriteSpeed=" + MaxWriteSpeed.ToString("0.###", CultureInfo.InvariantCulture) + " kB/s " +
                    "MinReadSpeed=" + MinReadSpeed.ToString("0.###", CultureInfo.InvariantCulture) + " kB/s " +
                    "AvgReadSpeed=" + AvgReadSpeed.ToString("0.###", CultureInfo.InvariantCulture) + " kB/s " +
                    "MaxReadSpeed=" + MaxReadSpeed.ToString("0.###", CultureInfo.InvariantCulture) + " kB/s" +
               "]";
        }


        /// <summary>
        /// Sentinel for a time that was not recorded; the constructor compares the connect and
        /// session times against it.
        /// </summary>
        public const int NotSet = -1;
    }
}

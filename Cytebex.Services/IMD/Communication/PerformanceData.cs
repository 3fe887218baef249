namespace Cytebex.Services.IMD.Communication
{
    using System.Collections.Generic;
    /// <summary>
    /// Provides performance data related to the most recent communication session.
    /// </summary>
    public class PerformanceData
    {
        /// <summary>
        /// Not set value for log not set.
        /// </summary>
        public const int NotSet = -1;

        /// <summary>
        /// Gets the minimum write speed in kB/s.
        /// </summary>
        public double MinWriteSpeed { get; private set; } = 0.0;

        /// <summary>
        /// Gets the average write speed in kB/s.
        /// </summary>
        public double AvgWriteSpeed { get; private set; } = 0.0;

        /// <summary>
        /// Gets the maximum write speed in kB/s.
        /// </summary>
        public double MaxWriteSpeed { get; private set; } = 0.0;

        /// <summary>
        /// Gets the minimum read speed in kB/s.
        /// </summary>
        public double MinReadSpeed { get; private set; } = 0.0;

        /// <summary>
        /// Gets the average read speed in kB/s.
        /// </summary>
        public double AvgReadSpeed { get; private set; } = 0.0;

        /// <summary>
        /// Gets the maximum read speed in kB/s.
        /// </summary>
        public double MaxReadSpeed { get; private set; } = 0.0;

        /// <summary>
        /// Initializes a new instance of the <see cref="PerformanceData"/> class.
        /// </summary>
        /// <param name="connectStart">The connection start time.</param>
        /// <param name="sessionStartTime">The session start time.</param>
        /// <param name="sessionEndTime">The session end time.</param>
        /// <param name="telemetryBreaks">The number of telemetry breaks.</param>
        /// <param name="writeSuccessCount">The number of successful write operations.</param>
        /// <param name="writeFailureCount">The number of unsuccessful write operations.</param>
        /// <param name="readSuccessCount">The number of successful read operations.</param>
        /// <param name="readFailureCount">The number of unsuccessful read operations.</param>
        /// <param name="totalBytesWritten">The total number of bytes written.</param>
        /// <param name="totalBytesRead">The total number of bytes read.</param>
        /// <param name="writeSpeeds">The write speed values.</param>
        /// <param name="readSpeeds">The read speed values.</param>
        public PerformanceData(long connectStart, long sessionStartTime, long sessionEndTime, int telemetryBreaks, int writeSuccessCount, int writeFailureCount, int readSuccessCount, int readFailureCount, int totalBytesWritten, int totalBytesRead, List<double> writeSpeeds, List<double> readSpeeds)
        {
            // Connect duration is left at zero when the connect start is unknown or when neither
            // session time was recorded. Since && binds tighter than ||, this reads as
            // connectStart unset OR (both session times unset).
            if (connectStart == NotSet || sessionStartTime == NotSet && sessionEndTime == NotSet)
            {
                this.ConnectDuration = 0;
            }
            else if (sessionStartTime != NotSet)
            {
                // Connect duration runs from connect start to session start. For example,
                // connectStart 1000 and sessionStartTime 1450 give 450.
                this.ConnectDuration = sessionStartTime - connectStart;
            }
            else
            {
                // When the session never recorded a start but has an end time, the end time is
                // used instead, so the duration covers the whole attempt up to disconnect.
                this.ConnectDuration = sessionEndTime - connectStart;
            }

            // Session times are stored as passed, even when they are NotSet, so SessionDuration
            // can come out as -1 or as a large value if only one side was set.
            this.SessionStartTime = sessionStartTime;

            this.SessionEndTime = sessionEndTime;
            this.TelemetryBreaks = telemetryBreaks;
            this.WriteSuccessCount = writeSuccessCount;
            this.WriteFailureCount = writeFailureCount;
            this.ReadSuccessCount = readSuccessCount;
            this.ReadFailureCount = readFailureCount;
            this.TotalBytesWritten = totalBytesWritten;
            this.TotalBytesRead = totalBytesRead;

            // The minimum is seeded with double.MaxValue only when there are samples, so an empty
            // list leaves MinWriteSpeed at 0.0 rather than reporting MaxValue.
            if (writeSpeeds.Count > 0)
            {
                this.MinWriteSpeed = double.MaxValue;
            }

            double writeSpeedSum = 0.0;
            writeSpeeds.ForEach(speed =>
            {
                // Max starts at 0.0, so negative samples never raise it, and a list of only
                // negative speeds leaves MaxWriteSpeed at 0.0.
                if (speed < this.MinWriteSpeed)
                {
                    this.MinWriteSpeed = speed;
                }

                if (speed > this.MaxWriteSpeed)
                {
                    this.MaxWriteSpeed = speed;
                }

                writeSpeedSum += speed;
            });

            // With no samples the average is 0.0, which avoids dividing by zero. For example,
            // speeds 2.0, 4.0 and 6.0 give min 2, max 6 and avg 4.
            this.AvgWriteSpeed = writeSpeeds.Count > 0 ? writeSpeedSum / writeSpeeds.Count : 0.0;

            // Same seeding rule as for writes, so an empty read list reports min, avg and max all
            // as 0.0.
            if (readSpeeds.Count > 0)
            {
                this.MinReadSpeed = double.MaxValue;
            }

            double readSpeedSum = 0.0;
            readSpeeds.ForEach(speed =>
            {
                if (speed < this.MinReadSpeed)
                {
                    this.MinReadSpeed = speed;
                }

                if (speed > this.MaxReadSpeed)
                {
                    this.MaxReadSpeed = speed;
                }

                readSpeedSum += speed;
            });

            // With no read samples the average is 0.0, which avoids dividing by zero.
            this.AvgReadSpeed = readSpeeds.Count > 0 ? readSpeedSum / readSpeeds.Count : 0.0;
        }

        /// <summary>
        /// Gets the connection duration.
        /// </summary>
        public long ConnectDuration { get; }

        /// <summary>
        /// Gets the session start time.
        /// </summary>
        public long SessionStartTime { get; }

        /// <summary>
        /// Gets the session end time.
        /// </summary>
        public long SessionEndTime { get; }

        /// <summary>
        /// Gets the session duration.
        /// </summary>
        public long SessionDuration => this.SessionEndTime - this.SessionStartTime;

        /// <summary>
        /// Gets the total number of telemetry breaks.
        /// </summary>
        public int TelemetryBreaks { get; }

        /// <summary>
        /// Gets the total number of successful writes.
        /// </summary>
        public int WriteSuccessCount { get; }

        /// <summary>
        /// Gets the total number of unsuccessful writes.
        /// </summary>
        public int WriteFailureCount { get; }

        /// <summary>
        /// Gets the total number of successful reads.
        /// </summary>
        public int ReadSuccessCount { get; }

        /// <summary>
        /// Gets the total number of unsuccessful reads.
        /// </summary>
        public int ReadFailureCount { get; }

        /// <summary>
        /// Gets the total number of failures (reads + writes).
        /// </summary>
        public int TotalFailures => this.WriteFailureCount + this.ReadFailureCount;

        /// <summary>
        /// Gets the total bytes written.
        /// </summary>
        public int TotalBytesWritten { get; }

        /// <summary>
        /// Gets the total bytes read.
        /// </summary>
        public int TotalBytesRead { get; }

        /// <inheritdoc cref="string.ToString()" />
        public override string ToString()
        {
            // Speeds are formatted with the invariant culture so the log always uses '.' as the
            // decimal separator whatever the phone locale, with up to three decimals (for example
            // 12.3456 becomes 12.346). Durations are labelled as milliseconds.
            return $"PerformanceData [ConnectDuration={this.ConnectDuration} ms " +
                                   $"SessionStartTime={this.SessionStartTime} " +
                                   $"SessionEndTime={this.SessionEndTime} " +
                                   $"SessionDuration={this.SessionDuration} ms " +
                                   $"TelemetryBreaks={this.TelemetryBreaks} " +
                                   $"WriteSuccessCount={this.WriteSuccessCount} " +
                                   $"WriteFailureCount={this.WriteFailureCount} " +
                                   $"ReadSuccessCount={this.ReadSuccessCount} " +
                                   $"ReadFailureCount={this.ReadFailureCount} " +
                                   $"TotalFailures={this.TotalFailures} " +
                                   $"TotalBytesWritten={this.TotalBytesWritten} " +
                                   $"TotalBytesRead={this.TotalBytesRead} " +
                                   $"MinWriteSpeed={this.MinWriteSpeed.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} kB/s " +
                                   $"AvgWriteSpeed={this.AvgWriteSpeed.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} kB/s " +
                                   $"MaxWriteSpeed={this.MaxWriteSpeed.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} kB/s " +
                                   $"MinReadSpeed={this.MinReadSpeed.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} kB/s " +
                                   $"AvgReadSpeed={this.AvgReadSpeed.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} kB/s " +
                                   $"MaxReadSpeed={this.MaxReadSpeed.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} kB/s]";
        }
    }
}

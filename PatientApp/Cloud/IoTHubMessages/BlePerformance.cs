using Cytebex.Services.IMD.Communication;
using Newtonsoft.Json;
using System;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// BLE session statistics as uploaded. Time fields are nullable and stay null when the source
    /// reports no value, so readers must handle null rather than expect -1.
    /// </summary>
    public class BlePerformance
    {
        /// <summary>
        /// Used by Newtonsoft.Json when reading a message back. Counters and speeds stay 0, and all
        /// time fields stay null.
        /// </summary>
        public BlePerformance() { }

        /// <summary>
        /// performanceData must not be null, or the first read throws. A null discoveryDuration
        /// leaves DiscoveryDuration null.
        /// </summary>
        public BlePerformance(PerformanceData performanceData, TimeSpan? discoveryDuration)
        {
            AvgReadSpeed = performanceData.AvgReadSpeed;
            AvgWriteSpeed = performanceData.AvgWriteSpeed;
            // -1 in the source means no value. Skipping the assignment keeps the property null, so
            // -1 is never uploaded.
            if (performanceData.ConnectDuration != -1L)
            {
                ConnectDuration = performanceData.ConnectDuration;
            }
            if (discoveryDuration != null)
            {
                // The cast truncates toward zero, so 1234.9 ms is sent as 1234.
                DiscoveryDuration = (long)discoveryDuration.Value.TotalMilliseconds;
            }
            MaxReadSpeed = performanceData.MaxReadSpeed;
            MaxWriteSpeed = performanceData.MaxWriteSpeed;
            MinReadSpeed = performanceData.MinReadSpeed;
            MinWriteSpeed = performanceData.MinWriteSpeed;
            ReadFailureCount = performanceData.ReadFailureCount;
            ReadSuccessCount = performanceData.ReadSuccessCount;
            // The three session time fields each use the same -1 check and are handled
            // independently, so any one of them can be null on its own.
            if (performanceData.SessionDuration != -1L)
            {
                SessionDuration = performanceData.SessionDuration;
            }
            if (performanceData.SessionEndTime != -1L)
            {
                SessionEndTime = performanceData.SessionEndTime;
            }
            if (performanceData.SessionStartTime != -1L)
            {
                SessionStartTime = performanceData.SessionStartTime;
            }
            // These counts are copied as they are. TotalFailures is computed from the two failure
            // counts, e.g. 2 write + 3 read failures gives 5.
            TelemetryBreaks = performanceData.TelemetryBreaks;
            TotalBytesRead = performanceData.TotalBytesRead;
            TotalBytesWritten = performanceData.TotalBytesWritten;
            WriteFailureCount = performanceData.WriteFailureCount;
            WriteSuccessCount = performanceData.WriteSuccessCount;
        }

        /// <summary> The time in milliseconds it took to discover the IMD after the BLE connection was established </summary>
        [JsonProperty(PropertyName = "discoveryDuration")]
        public long? DiscoveryDuration { get; set; }

        /// <summary> Session Time to connect (ms) </summary>
        [JsonProperty(PropertyName = "connectDuration")]
        public long? ConnectDuration { get; set; }

        /// <summary> Session Start time (ms)</summary>
        [JsonProperty(PropertyName = "sessionStartTime")]
        public long? SessionStartTime { get; set; }

        /// <summary> Session End Time (ms) </summary>
        [JsonProperty(PropertyName = "sessionEndTime")]
        public long? SessionEndTime { get; set; }

        /// <summary> Session Duration (ms) </summary>
        [JsonProperty(PropertyName = "sessionDuration")]
        public long? SessionDuration { get; set; }

        /// <summary> Number of Telemetry breaks </summary>
        [JsonProperty(PropertyName = "telemetryBreaks")]
        public int TelemetryBreaks { get; set; }

        /// <summary> Number of Write Success </summary>
        [JsonProperty(PropertyName = "writeSuccessCount")]
        public int WriteSuccessCount { get; set; }

        /// <summary> Number of Write Failure </summary>
        [JsonProperty(PropertyName = "writeFailureCount")]
        public int WriteFailureCount { get; set; }

        /// <summary> Number of Read Success </summary>
        [JsonProperty(PropertyName = "readSuccessCount")]
        public int ReadSuccessCount { get; set; }

        /// <summary> Number of Read Failure </summary>
        [JsonProperty(PropertyName = "readFailureCount")]
        public int ReadFailureCount { get; set; }

        /// <summary> Total Failures (Read + Write) </summary>
        [JsonProperty(PropertyName = "totalFailures")]
        public int TotalFailures { get => WriteFailureCount + ReadFailureCount; }

        /// <summary> Total Bytes Written </summary>
        [JsonProperty(PropertyName = "totalBytesWritten")]
        public int TotalBytesWritten { get; set; }

        /// <summary> Total Bytes Read </summary>
        [JsonProperty(PropertyName = "totalBytesRead")]
        public int TotalBytesRead { get; set; }

        /// <summary> Minimum Write Speed </summary>
        [JsonProperty(PropertyName = "minWriteSpeed")]
        public double MinWriteSpeed { get; set; }

        /// <summary> Average Write Speed </summary>
        [JsonProperty(PropertyName = "avgWriteSpeed")]
        public double AvgWriteSpeed { get; set; }

        /// <summary> Maximum Write Speed </summary>
        [JsonProperty(PropertyName = "maxWriteSpeed")]
        public double MaxWriteSpeed { get; set; }

        /// <summary> Minimum Read Speed </summary>
        [JsonProperty(PropertyName = "minReadSpeed")]
        public double MinReadSpeed { get; set; }

        /// <summary> Average Read Speed </summary>
        [JsonProperty(PropertyName = "avgReadSpeed")]
        public double AvgReadSpeed { get; set; }

        /// <summary> Maximum Read Speed </summary>
        [JsonProperty(PropertyName = "maxReadSpeed")]
        public double MaxReadSpeed { get; set; }
    }
}

using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PatientApp.Cloud.IoTHubMessages.Tx
{
    /// <summary>
    /// Phone health message. Byte counts and sizes are carried as double. The timestamp lists stay
    /// null unless they are assigned.
    /// </summary>
    public class SystemMonitorData : AppLifeEvent
    {
        /// <summary>
        /// AppTime comes from the base constructor, which runs first. Properties set by an object
        /// initializer are still at their defaults when this logs.
        /// </summary>
        public SystemMonitorData() => Log.Verify(LogEnum.VRF_LOGGER_0079, args: new object[] { this.Type, this.AppTime });

        /// <summary> Type is set to "systemMonitorData" </summary>
        public override string Type => "systemMonitorData";

        /// <summary> Util Info about Network Usage and Disk Space to be used for Troubleshooting </summary>
        [JsonProperty(PropertyName = "daoData")]
        public string DaoData { get; set; }

        /// <summary> Number of bytes received on cellular network in the past week </summary>
        [JsonProperty(PropertyName = "cellularDataUsageWeek")]
        public double CellularDataUsageWeek { get; set; }

        /// <summary> Number of bytes received on cellular network in the past 24 hours</summary>
        [JsonProperty(PropertyName = "cellularDataUsage24Hours")]
        public double CellularDataUsage24Hours { get; set; }

        /// <summary> Number of bytes received on wifi networks in the past week </summary>
        [JsonProperty(PropertyName = "wifiDataUsageWeek")]
        public double WifiDataUsageWeek { get; set; }

        /// <summary> Number of bytes received on wifi networks in the past 24 hours</summary>
        [JsonProperty(PropertyName = "wifiDataUsage24Hours")]
        public double WifiDataUsage24Hours { get; set; }

        /// <summary> Number of bytes of the documents directory </summary>
        [JsonProperty(PropertyName = "documentDirectorySize")]
        public double DocumentDirectorySize { get; set; }

        /// <summary> Number of free bytes on the device </summary>
        [JsonProperty(PropertyName = "availableDiskSpace")]
        public double AvailableDiskSpace { get; set; }

        /// <summary> List of the Unix millisecond timestamps that the app has been fully foregrounded since the last monitor event</summary>
        [JsonProperty(PropertyName = "appForegroundedTimestamps")]
        public List<long> AppForegroundedTimestamps { get; set; }

        /// <summary> List of the Unix millisecond timestamps that the app has been backgrounded since the last monitor event</summary>
        [JsonProperty(PropertyName = "appBackgroundedTimestamps")]
        public List<long> AppBackgroundedTimestamps { get; set; }
    }
}

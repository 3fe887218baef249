using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// Workflow exit message. ResultCode is JsonIgnore, so only its number ("result") and its name
    /// ("resultDescription") are uploaded, e.g. Success sends 2 and "Success". If ResultCode is
    /// never set, it reads Unknown and sends 0.
    /// </summary>
    public class WorkflowStatus : AppLifeEvent
    {
        /// <summary>
        /// Unlike WorkflowMonitor and SystemMonitorData, this constructor does not log. When the
        /// message is deserialized, result and resultDescription have no setters, so ResultCode
        /// stays Unknown.
        /// </summary>
        public WorkflowStatus() { }

        /// <summary> Type is set to "workflowStatus" </summary>
        public override string Type => "workflowStatus";

        /// <summary> BLE Start Time </summary>
        [JsonProperty(PropertyName = "startBLETime")]
        public long? StartBleTime { get; set; }

        /// <summary> BLE End Time </summary>
        [JsonProperty(PropertyName = "endBLETime")]
        public long? EndBleTime { get; set; }

        /// <summary> WorkflowId </summary>
        [JsonProperty(PropertyName = "workflowId")]
        public int WorkflowId { get; set; }

        /// <summary> DIM Content Version </summary>
        [JsonProperty(PropertyName = "contentVersion")]
        public int ContentVersion { get; set; }

        /// <summary> DIM Version </summary>
        [JsonProperty(PropertyName = "dimVersion")]
        public string DimVersion { get; set; }

        /// <summary> Session Record ID </summary>
        [JsonProperty(PropertyName = "recordId")]
        public string RecordId { get; set; }

        /// <summary> PatientApp version </summary>
        [JsonProperty(PropertyName = "appVersion")]
        public string AppVersion { get; set; }

        /// <summary> Uptime in milliseconds </summary>
        [JsonProperty(PropertyName = "osUptime")]
        public double OsUptime { get; set; }

        /// <summary> Number of bytes received from ATT Server AdvertisementData </summary>
        [JsonProperty(PropertyName = "numBytesReceived")]
        public int NumBytesReceived { get; set; }

        /// <summary> ATT Server's non-secure AdvertisementData </summary>
        [JsonProperty(PropertyName = "nonSecureAdvByte")]
        public string NonSecureAdvByte { get; set; }

        /// <summary> ATT Server's secure AdvertisementData </summary>
        [JsonProperty(PropertyName = "secureAdvByte")]
        public string SecureAdvByte { get; set; }

        /// <summary> Workflow Result Code </summary>
        [JsonProperty(PropertyName = "result")]
        public int Result => (int)ResultCode;

        /// <summary> Description of WorkflowResult Code </summary>
        [JsonProperty(PropertyName = "resultDescription")]
        public string ResultDescription => ResultCode.ToString();

        /// <key> primarykey </key>
        [JsonProperty(PropertyName = "primarykey")]
        public string primarykey { get; set; }


        /// <summary> Used to set and track ResultCodes for workflow exit events. Not uploaded to the cloud. </summary>
        [JsonIgnore]
        public ResultCode ResultCode { get; set; }
    }
}

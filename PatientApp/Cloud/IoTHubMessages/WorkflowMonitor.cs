using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// Telemetry message describing one workflow run, identified by WorkflowId, with the BLE link
    /// statistics and the connectivity mode at the time of the reading.
    /// </summary>
    public class WorkflowMonitor : AppLifeEvent
    {
        /// <summary>
        /// The base constructor runs before this body, so AppTime here is whatever AppLifeEvent
        /// set. Values from an object initializer are not assigned yet when this logs.
        /// </summary>
        public WorkflowMonitor() => Log.Verify(LogEnum.VRF_LOGGER_0079, args: new object[] { this.Type, this.AppTime });

        /// <summary> Type is set to "workflowMonitor" </summary>
        public override string Type => "workflowMonitor";

        /// <summary> WorkflowId </summary>
        [JsonProperty(PropertyName = "workflowId")]
        public int WorkflowId { get; set; }

        /// <summary> Performance data of BLE transfer using threads to read/write </summary>
        [JsonProperty(PropertyName = "blePerformance")]
        public BlePerformance BlePerformance { get; set; }

        /// <summary> Workflow status Uid, set on workflow monitor event that is sent when workflow is done/cancelled (workflow class data)</summary>
        [JsonProperty(PropertyName = "workflowStatusForeignkey")]
        public string WorkflowStatusForeignkey { get; set; }

        /// <summary> Connectivity mode at the time of the reading communication </summary>
        [JsonProperty(PropertyName = "connectivityMode")]
        public string ConnectivityMode { get; set; }
    }
}

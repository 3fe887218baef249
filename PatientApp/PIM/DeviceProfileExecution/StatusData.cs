using System;
using Cytebex.Services.Platform;
using Cytebex.Services.Workflow.Json;
using Newtonsoft.Json;

namespace PatientApp.PIM.DeviceProfileExecution
{
    /// <summary>
    /// Upload status report. The JsonProperty names fix the camelCase JSON keys, so renaming a C#
    /// property leaves the output unchanged, while changing a PropertyName changes the contract.
    /// </summary>
    public class StatusData
    {
        /// <summary>
        ///     Object ID of PatientAppTransmissionStatus Proper
        /// </summary>
        [JsonProperty(PropertyName = "objectId")]
        public int ObjectId { get; set; }

        /// <summary>
        ///     ID of workflow
        /// </summary>
        [JsonProperty(PropertyName = "workflowId")]
        public int WorkflowId { get; set; }

        /// <summary>
        ///     Version of content included in workflow.
        /// </summary>
        [JsonProperty(PropertyName = "workflowContentVersion")]
        public int WorkflowContentVersion { get; set; }

        /// <summary>
        ///     Unique transaction identifier of the upload
        /// </summary>
        [JsonProperty(PropertyName = "workflowTransactionId")]
        public string WorkflowTransactionId { get; set; }

        /// <summary>
        ///     Label value associated with the Payload being uploaded. ie filename
        /// </summary>
        [JsonProperty(PropertyName = "uploadPayloadLabel")]
        public string UploadPayloadLabel { get; set; }

        /// <summary>
        ///     Version number of PatientApp Application
        /// </summary>
        [JsonProperty(PropertyName = "patientAppVersion")]
        public string PatientAppVersion { get; set; }

        /// <summary>
        ///     PatientApp model
        /// </summary>
        [JsonProperty(PropertyName = "patientAppModel")]
        public string PatientAppModel { get; set; }

        /// <summary>
        ///     Mobile Platform
        /// </summary>
        [JsonProperty(PropertyName = "hardwarePlatform")]
        public string HardwarePlatform { get; set; }

        /// <summary>
        ///     Mobile OS Version
        /// </summary>
        [JsonProperty(PropertyName = "mobileOSVersion")]
        public string MobileOSVersion { get; set; }

        /// <summary>
        ///     Clearing Status
        /// </summary>
        [JsonProperty(PropertyName = "clearingStatus")]
        public bool ClearingStatus { get; set; }

        /// <summary>
        ///     Device Interaction Scripts Execution Status
        /// </summary>
        [JsonProperty(PropertyName = "dimScriptsExecutionStatus")]
        public DimScriptsExecutionStatus DimScriptsExecutionStatus { get; set; }

        /// <summary>
        ///     Auto Time Setting
        /// </summary>
        [JsonProperty(PropertyName = "autoTimeEnabled")]
        public AutoTimeSettingType AutoTimeEnabled { get; set; }

        /// <summary>
        /// Returns status report as a JSON string
        /// </summary>
        /// <returns>status report as a JSON string</returns>
        public override string ToString()
        {
            // ToString returns indented JSON, not a short description, so interpolating this
            // object into a log message writes the whole report. Null strings are written as
            // explicit nulls under Newtonsoft defaults.
            return Newtonsoft.Json.Linq.JObject.FromObject(this).ToString();
        }
    }
}

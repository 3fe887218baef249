/*
 * JSON model of a device profile, built on Profile, plus the nested types it uses. Most
 * DeviceProfile fields are marked Required.Always, so Json.NET throws while deserializing when one
 * is missing or null. EventTime.EventSchedule and the EventSchedule and Periodic fields are
 * optional and get default values when absent. Every ToString here writes compact single-line
 * JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PatientApp.PIM.Profiles
{
    public class DeviceProfile : Profile
    {
        [JsonProperty(PropertyName = "workflowState", Required = Required.Always)]
        public bool WorkflowState { get; set; }

        [JsonProperty(PropertyName = "eventTime", Required = Required.Always)]
        public EventTime EventTime { get; set; }

        [JsonProperty(PropertyName = "bleSessionTimeout", Required = Required.Always)]
        public int BLESessionTimeout { get; set; }

        [JsonProperty(PropertyName = "retryOnFailure", Required = Required.Always)]
        public bool RetryOnFailure { get; set; }

        [JsonProperty(PropertyName = "scriptToExecute", Required = Required.Always)]
        public ScriptsToExecute ScriptToExecute { get; set; }
        
        /// <summary>
        /// AllowNull means the key must be present, but its value may be null, so code that reads
        /// this list must handle null.
        /// </summary>
        [JsonProperty(PropertyName = "payloadsToRescheduleWorkflow", Required = Required.AllowNull)]
        public List<string> PayloadsToRescheduleWorkflow { get; set; }

        [JsonProperty(PropertyName = "workflowTransactionID", Required = Required.Always)]
        public int WorkflowTransactionId { get; set; }

        [JsonProperty(PropertyName = "uploadPayloadLabel", Required = Required.Always)]
        public string UploadPayloadLabel { get; set; }

        /// <summary>
        /// JObject.FromObject serializes nested objects as JSON objects, so the ToString overrides
        /// on the nested types are not used here.
        /// </summary>
        public override string ToString()
        {
            return JObject.FromObject(this).ToString(Formatting.None);
        }
    }

    public class ScriptsToExecute
    {
        [JsonProperty(PropertyName = "scriptsAvailable", Required = Required.Always)]
        public bool ScriptsAvailable { get; set; }

        [JsonProperty(PropertyName = "sequenceName", Required = Required.Always)]
        public string SequenceName { get; set; }

        public override string ToString()
        {
            return JObject.FromObject(this).ToString(Formatting.None);
        }
    }

    /// <summary>
    /// The constants list the expected EventType strings. EventType is a plain string, so other
    /// values are accepted when deserializing.
    /// </summary>
    public class EventTime
    {
        public const string Scheduled = "SCHEDULED";
        public const string Periodic = "PERIODIC";
        public const string OneShot = "ONESHOT";
        public const string UserInitiated = "USERINITIATED";
        public const string DeviceInitiated = "DEVICEINITIATED";
        
        [JsonProperty(PropertyName = "eventType", Required = Required.Always)]
        public string EventType { get; set; }
        
        /// <summary>
        /// This is not required, so it is null when the eventSchedule key is absent.
        /// </summary>
        [JsonProperty(PropertyName = "eventSchedule")]
        public EventSchedule EventSchedule { get; set; }

        public override string ToString()
        {
            return JObject.FromObject(this).ToString(Formatting.None);
        }
    }

    public class EventSchedule
    {
        [JsonProperty(PropertyName = "scheduled")]
        public List<long> Scheduled { get; set; }

        /// <summary>
        /// When the periodic key is absent, this stays null.
        /// </summary>
        [JsonProperty(PropertyName = "periodic")]
        public Periodic Periodic { get; set; }

        /// <summary>
        /// The JSON key is oneShot, not the property name. When the key is absent the value stays
        /// 0.
        /// </summary>
        [JsonProperty(PropertyName = "oneShot")]
        public int OneShotDelay { get; set; }

        public override string ToString()
        {
            return JObject.FromObject(this).ToString(Formatting.None);
        }
    }

    public class Periodic
    {
        [JsonProperty(PropertyName = "eventTime")]
        public long EventTime { get; set; }

        [JsonProperty(PropertyName = "eventInterval")]
        public long EventInterval { get; set; }

        public override string ToString()
        {
            return JObject.FromObject(this).ToString(Formatting.None);
        }
    }
}

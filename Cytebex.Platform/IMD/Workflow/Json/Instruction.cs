/*
 * Models one script instruction as a JSON object. The cmdType string selects the kind of
 * instruction, and the other properties carry its request type, payload, header label, entry size
 * and undefined-value flag. The constants are the cmdType values defined here, and the names are
 * kept as spelled because they must match the strings used in the JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Platform.IMD.Workflow.Json
{
    public class Instruction
    {
        public const string StandardCmdType = "Standard";
        public const string GetObjectsFromAttributeCmdType = "GetObjectsFromAttribute";
        public const string GetObjectsFromEachAttributeInListCmdType = "GetObjectsFromEachAttributeInList";

        public const string SetStoredCmdType = "SetStored";
        public const string SetAttribruteForEachObjectInListCmdType = "SetAttribruteForEachObjectInList";
        public const string GetClockAttributeCmdType = "GetClockAttribute";
        public const string StartBatchCmdType = "StartBatch";
        public const string CommitBatchCmdType = "CommitBatch";
        public const string SessionRecordDataSetNameCmdType = "SessionRecordDataSetName";
        public const string WorkflowSuccessCmdType = "WorkflowSuccess";

        [JsonProperty(PropertyName = "cmdType")]
        public string CmdType { get; set; } = StandardCmdType;

        [JsonProperty(PropertyName = "comment")]
        public string Comment { get; set; }

        [JsonProperty(PropertyName = "requestType")]
        public string RequestType { get; set; }

        [JsonProperty(PropertyName = "payload")]
        public string Payload { get; set; }

        [JsonProperty(PropertyName = "headerLabel")]
        public string HeaderLabel { get; set; }
        
        /// <summary>
        /// Not required, so if the JSON leaves it out it is 0, and AllowUndefined is likewise
        /// false.
        /// </summary>
        [JsonProperty(PropertyName = "singleEntrySize")]
        public int SingleEntrySize { get; set; }
        
        [JsonProperty(PropertyName = "allowUndefined")]
        public bool AllowUndefined { get; set; }

        /// <summary>
        /// Serializes through the JsonProperty names, so the output uses the same camelCase keys as
        /// the input JSON.
        /// </summary>
        public override string ToString()
        {
            return JObject.FromObject(this).ToString();
        }
    }
}

/*
 * Holds one script step as read from JSON. CmdType names the kind of command the step becomes, and
 * the remaining fields carry its request type, payload and options. ToString renders the step as
 * indented JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Services.Workflow.Json
{
    public class Instruction
    {
        /// <summary>
        /// These are the string values a script may give in cmdType.
        /// </summary>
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

        [JsonProperty(PropertyName = "comment")]
        public string Comment { get; set; }

        [JsonProperty(PropertyName = "cmdType")]
        public string CmdType { get; set; } = StandardCmdType;

        /// <summary>
        /// RequestType and Payload stay as strings in this class, and nothing here turns them into
        /// bytes.
        /// </summary>
        [JsonProperty(PropertyName = "requestType")]
        public string RequestType { get; set; }

        [JsonProperty(PropertyName = "payload")]
        public string Payload { get; set; }

        [JsonProperty(PropertyName = "headerLabel")]
        public string HeaderLabel { get; set; }

        /// <summary>
        /// None of these properties is required. A missing number becomes 0 and a missing flag
        /// becomes false.
        /// </summary>
        [JsonProperty(PropertyName = "singleEntrySize")]
        public int SingleEntrySize { get; set; }

        [JsonProperty(PropertyName = "allowUndefined")]
        public bool AllowUndefined { get; set; }


        public override string ToString()
        {
            return JObject.FromObject(this).ToString();
        }
    }
}

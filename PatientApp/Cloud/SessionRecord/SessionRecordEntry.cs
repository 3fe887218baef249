/*
 * Bookkeeping entry for a session record: its workflow, id, file names, creation time, last send
 * time and whether it is ready to send, serialized under camel-case keys.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PatientApp.Cloud.SessionRecord
{
    public class SessionRecordEntry
    {
        [JsonProperty("workflowId")]     public int WorkflowId { get; set; }

        [JsonProperty("recordId")]       public string RecordId { get; set; }

        [JsonProperty("fileNames")]      public List<string> FileNames { get; set; }

        [JsonProperty("timestamp")]      public DateTimeOffset Timestamp { get; set; }

        /// <summary>
        /// Nullable, and ToString prints it as empty when it is null.
        /// </summary>
        [JsonProperty("lastSentTimestamp")]  public DateTimeOffset? LastSentTimestamp { get; set; }

        [JsonProperty("readyToSend")] public bool ReadyToSend { get; set; }

        public override string ToString()
        {
            // FileNames must be non-null here, since its Count is read directly.
            return $"SessionRecordEntry " +
                   $"[WorkflowId={WorkflowId} " +
                   $"RecordId={RecordId} " +
                   $"Files={FileNames.Count} " +
                   $"Timestamp={Timestamp} " +
                   $"LastSentTimeStamp={LastSentTimestamp} " +
                   $"ReadyToSend={ReadyToSend}]";
        }
    }
}

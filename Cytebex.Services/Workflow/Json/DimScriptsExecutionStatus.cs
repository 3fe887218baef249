/*
 * Serializable status summary: one success flag per script id, plus an overall flag that Workflow
 * sets from those entries.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Cytebex.Services.Workflow.Json
{
    public class DimScriptsExecutionStatus
    {
        [JsonProperty(PropertyName = "allScriptsCompleted")]
        public bool AllScriptsCompleted { get; set; }

        [JsonProperty(PropertyName = "scripts")]
        public Dictionary<string, bool> ScriptExecutionStatus { get; set; }
    }
}

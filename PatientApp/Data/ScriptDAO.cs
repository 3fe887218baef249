/*
 * Holds device interaction scripts in a dictionary keyed by their string Id, taking a lock on this
 * instance for adds, reads and clears. It checks for a missing dictionary: adds and reads then log
 * an error and store or return nothing, and ToString returns "null". These methods do not call
 * Save themselves.
 */
using System.Collections.Generic;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Workflow.Json;
using PatientApp.PIM.Data;

namespace PatientApp.Data
{
    /// <summary>
    /// A persistent register to save instances of <see cref="DeviceInteractionScript"/>
    /// </summary>
    public class ScriptDAO : Properties<Dictionary<string, DeviceInteractionScript>>, IScriptDAO, IPersistantDAO
    {
        /// <inheritdoc/>
        public override string Key => "ScriptData";

        /// <inheritdoc/>
        public void AddScript(DeviceInteractionScript deviceInteractionScript)
        {
            lock (this)
            {
                var id = deviceInteractionScript.Id;

                // With no dictionary the script is not stored, and the caller gets no signal apart
                // from the log entry.
                if (NewObject == null)
                {
                    Log.Error(LogEnum.PIM_ERROR_NOTIFICATION);
                    return;
                }

                // A script with an existing Id replaces the stored one.
                if (NewObject.ContainsKey(id))
                {
                    NewObject[id] = deviceInteractionScript;
                }
                else
                {
                    NewObject.Add(id, deviceInteractionScript);
                }
            }
        }

        /// <inheritdoc/>
        public DeviceInteractionScript GetScript(string id)
        {
            lock (this)
            {
                if (NewObject == null)
                {
                    Log.Error(LogEnum.PIM_ERROR_NOTIFICATION);
                    return null;
                }

                // Null covers both a missing dictionary, handled above, and an unknown Id.
                return NewObject.TryGetValue(id, out var result) ? result : null;
            }
        }

        /// <inheritdoc/>
        public void RemoveAllScripts()
        {
            lock (this)
            {
                NewObject?.Clear();
            }
        }

        ///<inheritdoc/>
        public override string ToString()
        {
            // This method takes no lock, unlike the other members.
            if (NewObject == null)
            {
                return "null";
            }

            var sb = $"{GetType()}=";

            foreach (var profile in NewObject.Values)
            {
                // Each script is appended through its own ToString rather than as JSON.
                sb += $"{profile}";
            }

            return sb;
        }
    }
}

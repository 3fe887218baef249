/*
 * Declares persistent storage of device interaction scripts, with lookup by string id and bulk
 * removal of all scripts.
 */
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Workflow.Json;

namespace PatientApp.PIM.Data
{
    public interface IScriptDAO : IPersistantDAO
    {
        void AddScript(DeviceInteractionScript deviceInteractionScript);
        DeviceInteractionScript GetScript(string id);
        void RemoveAllScripts();
    }
}

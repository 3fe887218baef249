using Cytebex.Platform.IMD.Workflow.Execution;
using Cytebex.Platform.IMD.Workflow.Json;
using Cytebex.Platform.IMD.Workflow.SessionRecord;
using System.Collections.Generic;
namespace Cytebex.Platform.IMD.Workflow
{
    /// <summary>
    /// Runs device interaction scripts. ExecutePostCommit applies only when HasPostCommitScripts is
    /// true.
    /// </summary>
    public interface IWorkflow
    {
        IEnumerable<DeviceInteractionScript> DeviceInteractionScripts { get; }
        DimScriptsExecutionStatus DimScriptsExecutionStatus { get; }

        SessionData SessionData { get; set; }
        bool HasPostCommitScripts { get; }
        bool Cleared { get; }

        /// <summary>
        /// Used to execute the workflow.
        /// </summary>
        /// <param name="deviceInteractionScripts">Collection of DeviceInteractionScripts</param>
        /// <returns>WorkflowResult</returns>
        WorkflowResult Execute(IEnumerable<DeviceInteractionScript> deviceInteractionScripts);
        /// <summary>
        /// Returns the same WorkflowResult codes as Execute.
        /// </summary>
        WorkflowResult ExecutePostCommit();

        /// <summary>
        /// Get the raw device data.
        /// </summary>
        /// <param name="includeAllSnapshots">Should include all shapshot; in last snapshot</param>
        /// <returns>Json string containing raw device data</returns>
        string GetRawDeviceData(bool includeAllSnapshots);

        /// <summary>
        /// Abort running workflow.
        /// </summary>
        void Abort();
    }

    /// <summary>
    /// Successful is the first value, so it is the default result.
    /// </summary>
    public enum WorkflowResult
    {
        Successful,
        LoadingError,
        ExecutionError,
        FailedCommand,
        Disconnected,
        Aborted,
        /// <summary>
        /// The workflow stopped because the Bluetooth session could not be confirmed.
        /// </summary>
        BleSessionConfirmationError
    }
}

namespace Cytebex.Services.Workflow
{
    using Cytebex.Services.Workflow.Json;
    using Cytebex.Services.Workflow.SessionRecord;
    using Cytebex.Services.Workflow.Execution;
    using System.Collections.Generic;
    using Cytebex.Services.Workflow.Execution.Protocol;

    /// <summary>
    /// Enumerates the results of workflow execution.
    /// </summary>
    public enum WorkflowResult
    {
        /// <summary>
        /// Default value set when workflow successfully executed all commands.
        /// </summary>
        Successful,

        /// <summary>
        /// Default value set to when the workflow loading was not successful.
        /// </summary>
        LoadingError,

        /// <summary>
        /// Default value set to when the workflow has not successfully executed all commands.
        /// </summary>
        ExecutionError,

        /// <summary>
        /// A failed command occurred.
        /// </summary>
        FailedCommand,

        /// <summary>
        /// Workflow disconnect was requested.
        /// </summary>
        Disconnected,

        /// <summary>
        /// Workflow abort was requested.
        /// </summary>
        Aborted,

        /// <summary>
        /// The ble session confirmation had an error.
        /// </summary>
        BleSessionConfirmationError
    }

    /// <summary>
    /// Provides an abstraction for communication between the IMD and the communication channel.
    /// </summary>
    public interface IWorkflow
    {
        /// <summary>
        /// Executes instruction list supplied.
        /// </summary>
        /// <param name="deviceInteractionScripts">The device interaction scripts which detail the hex strings that are sent and received from the device.</param>
        /// <returns>The result of workflow execution.</returns>
        WorkflowResult Execute(IEnumerable<DeviceInteractionScript> deviceInteractionScripts);
        
        /// <summary>
        /// Executes post commit instruction list supplied.
        /// </summary>
        /// <returns>The result of workflow execution.</returns>
        WorkflowResult ExecutePostCommit();

        /// <summary>
        /// Gets a string containing the device raw reponse data for all the commands that have been sent to device.
        /// </summary>
        /// <param name="includeAllSnapshots">Indicator to include all sessiom data snapshots, or to include only the last snapshot of the session.</param>
        /// <returns>Returns a string containing the device raw resonse data.</returns>
        string GetRawDeviceData(bool includeAllSnapshots);

        /// <summary>
        /// Aborts the next tasked command.
        /// </summary>
        void Abort();

        /// <summary>
        /// Gets the device interaction scripts currently executing or last executed.
        /// </summary>
        IEnumerable<DeviceInteractionScript> DeviceInteractionScripts { get; }

        /// <summary>
        /// Gets the next action to come down from the IMD for DIM Scripts.
        /// </summary>
        DimScriptsExecutionStatus DimScriptsExecutionStatus { get; }

        /// <summary>
        /// Gets or sets the session data that will be populated from Workflow with Session records.
        /// </summary>
        SessionData SessionData { get; set; }

        /// <summary>
        /// Gets a value indicating whether the commit has been occured (HasPostCommitScripts set by DIMF from non 0 PostCommitScripts Script Array severity level).
        /// </summary>
        public bool HasPostCommitScripts { get; }

        /// <summary>
        /// Gets a value indicating whether the TransportProtocolManager cleared a session.
        /// </summary>
        public bool Cleared { get; }
    }
}

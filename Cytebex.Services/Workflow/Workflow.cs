/*
 * Runs device interaction scripts through one CommandExecutor, which receives the snapshot
 * repositories and SessionData from this class. Execute splits the scripts after the one whose id
 * is ExecutionCompletedScriptID. It runs the first part, stops at the first result that is not
 * successful, and marks every snapshot committed only if all of them succeed. ExecutePostCommit
 * runs the remaining scripts afterward. Per-script success flags are kept in
 * DimScriptsExecutionStatus, and GetRawDeviceData turns SessionData and the snapshots into an XML
 * session record.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cytebex.Services.IMD.Data;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Workflow.Commands;
using Cytebex.Services.Workflow.Communication;
using Cytebex.Services.Workflow.Data;
using Cytebex.Services.Workflow.Execution;
using Cytebex.Services.Workflow.Exceptions;
using Cytebex.Services.Workflow.Json;
using Cytebex.Services.Workflow.SessionRecord;

using Newtonsoft.Json;

namespace Cytebex.Services.Workflow
{
    public class Workflow : IWorkflow
    {
        public const string ExecutionCompletedScriptID = "830";
        public const string ClearedScriptID = "888";

        /// <summary>
        /// Set by PreprocessScripts to the sequence passed to Execute.
        /// </summary>
        public IEnumerable<DeviceInteractionScript> DeviceInteractionScripts { get; private set; }
        public DimScriptsExecutionStatus DimScriptsExecutionStatus { get; } = new DimScriptsExecutionStatus();
        /// <summary>
        /// The executor receives this instance in the constructor. Assigning a new SessionData
        /// later does not reach the executor, but GetRawDeviceData reads the new one.
        /// </summary>
        public SessionData SessionData { get; set; } = new SessionData();

        public bool Cleared { get; private set; } = false;

        /// <summary>
        /// True when the last Execute found scripts after the ExecutionCompletedScriptID script.
        /// </summary>
        public bool HasPostCommitScripts => commitScripts.Count() > 0;
        private CommandExecutor commandExecutor;
        /// <summary>
        /// The same dictionary is passed to the executor. This class only reads its entries and
        /// sets Commited on them, and its keys become the dataSet identifiers.
        /// </summary>
        private Dictionary<string, AttributeRepository> snapshotRepositories = new Dictionary<string, AttributeRepository>();
        private List<DeviceInteractionScript> interrogationScripts = new List<DeviceInteractionScript>();
        private List<DeviceInteractionScript> commitScripts = new List<DeviceInteractionScript>();

        public Workflow(IChannel channel, BleConfigParams bleConfigParams,
            string bleSessionConfirmationPayload, bool proceedOnFailure)
        {
            commandExecutor = new CommandExecutor(channel, snapshotRepositories, SessionData, bleConfigParams,
                bleSessionConfirmationPayload, proceedOnFailure);
        }

        public WorkflowResult Execute(IEnumerable<DeviceInteractionScript> deviceInteractionScripts)
        {
            Log.Info(LogEnum.WorkFlowExecStarted);

            PreprocessScripts(deviceInteractionScripts);

            // LoadingError remains the result only when there are no read scripts to run.
            WorkflowResult result = WorkflowResult.LoadingError;

            foreach (DeviceInteractionScript script in interrogationScripts)
            {
                // Checked before each script, so a disconnect between scripts returns Disconnected
                // and no further scripts run.
                if (commandExecutor.IsDisconnected)
                {
                    Log.Verify(LogEnum.WorkFlowExecInterruptedDisconnected);
                    result = WorkflowResult.Disconnected;
                    break;
                }

                Log.Verify(LogEnum.WorkFlowExecOfDisExecScriptStarted, script.Id);

                List<ICommand> commands = CreateCommands(script);
                CommandResult commandResult = commandExecutor.Execute(commands);

                switch (commandResult)
                {
                    case CommandResult.Completed:
                        result = WorkflowResult.Successful;
                        break;
                    case CommandResult.Aborted:
                        result = WorkflowResult.Aborted;
                        break;
                    case CommandResult.FailedBleSessionChanged:
                    case CommandResult.FailedBleSessionConfirmationError:
                        result = WorkflowResult.BleSessionConfirmationError;
                        break;
                    case CommandResult.FailedBluetoothOff:
                    case CommandResult.FailedConnectionInterrupted:
                        result = WorkflowResult.Disconnected;
                        break;
                    // Any other command result maps to Disconnected if the executor has lost its
                    // connection, and to FailedCommand otherwise.
                    default:
                        if (commandExecutor.IsDisconnected)
                        {
                            result = WorkflowResult.Disconnected;
                        }
                        else
                        {
                            result = WorkflowResult.FailedCommand;
                        }
                        break;
                }

                // The status is recorded before the break, so a failing script is marked false.
                // Scripts that are never reached keep the false they were given in
                // PreprocessScripts.
                UpdateScriptExecutionStatus(script.Id, (result == WorkflowResult.Successful));

                Log.Verify(LogEnum.WorkFlowExecOfDisExecScriptResult, result.ToString());

                if (result != WorkflowResult.Successful)
                {
                    break;
                }
            }

            if (result == WorkflowResult.Successful)
            {
                // The commit flag lets GetRawDeviceData(false) include only snapshots from an
                // Execute in which every read script succeeded.
                var keyList = snapshotRepositories.Keys.ToList();
                keyList.ForEach(key =>
                {
                    snapshotRepositories.TryGetValue(key, out AttributeRepository repo);
                    if (repo != null)
                    {
                        repo.Commited = true;
                    }
                });
                // This is reached only on success. If post-commit scripts exist, their flags are
                // still false, so AllScriptsCompleted stays false until ExecutePostCommit succeeds
                // on all of them.
                UpdateAllScriptsCompleted();
            }


            LogSnapshotRepositoryContent();

            Log.Info(LogEnum.WorkFlowExecFinished, result);

            return result;
        }

        public WorkflowResult ExecutePostCommit()
        {
            // Successful is returned when there are no post-commit scripts.
            WorkflowResult result = WorkflowResult.Successful;

            foreach (DeviceInteractionScript script in commitScripts)
            {
                if (commandExecutor.IsDisconnected)
                {
                    result = WorkflowResult.Disconnected;
                    break;
                }

                Log.Verify(LogEnum.WorkFlowExecOfDisExecScriptStarted, script.Id);
                List<ICommand> commands = CreateCommands(script);
                CommandResult commandResult = commandExecutor.Execute(commands);

                // Unlike Execute, every result other than Completed becomes FailedCommand here. It
                // is changed to Disconnected below if the connection was lost.
                result = (commandResult == CommandResult.Completed) ? WorkflowResult.Successful : WorkflowResult.FailedCommand;

                UpdateScriptExecutionStatus(script.Id, (result == WorkflowResult.Successful));
                if (result != WorkflowResult.Successful)
                {
                    if (commandExecutor.IsDisconnected)
                    {
                        result = WorkflowResult.Disconnected;
                    }
                    break;
                }

                // This is reached only when the script succeeded, because a failure breaks out
                // above. The id is compared without regard to case.
                if (script.Id.Equals(ClearedScriptID, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Info(LogEnum.WorkflowExecDeviceClearedForPostCommitScript);
                    Cleared = true;
                }

                Log.Verify(LogEnum.WorkFlowExecOfDisExecScriptResult, result.ToString());
            }

            // The overall flag is updated whatever the outcome, unlike in Execute.
            UpdateAllScriptsCompleted();
            return result;
        }

        public void Abort()
        {
            commandExecutor.Abort();
        }

        /// <summary>
        /// Builds a new record on every call. With includeAllSnapshots false, only repositories
        /// marked Commited are added.
        /// </summary>
        public string GetRawDeviceData(bool includeAllSnapshots)
        {
            RawDeviceDataGenerator rawDeviceDataGenerator = new RawDeviceDataGenerator();

            rawDeviceDataGenerator.CreateSessionRecord();
            rawDeviceDataGenerator.AddSessionData(SessionData);

            var keyList = snapshotRepositories.Keys.ToList();
            keyList.ForEach(key =>
            {
                snapshotRepositories.TryGetValue(key, out AttributeRepository repo);
                if (repo != null && (includeAllSnapshots || repo.Commited))
                {
                    rawDeviceDataGenerator.AddSnapshot(key, repo);
                }
            });

            return rawDeviceDataGenerator.RawDeviceData;
        }

        /// <summary>
        /// Splits the scripts after the ExecutionCompletedScriptID script. For ids A, 830, B: A and
        /// 830 go to the read list and B to the post-commit list. A null list, null script or null
        /// id is wrapped in ScriptLoadingException. A duplicate id makes Dictionary.Add throw
        /// ArgumentException, which the filter does not catch, so it passes through unwrapped.
        /// </summary>
        private void PreprocessScripts(IEnumerable<DeviceInteractionScript> deviceInteractionScripts)
        {
            try
            {
                DeviceInteractionScripts = deviceInteractionScripts;

                // The status map and the read and post-commit lists are rebuilt on each call.
                DimScriptsExecutionStatus.ScriptExecutionStatus = new Dictionary<string, bool>();
                interrogationScripts.Clear();
                commitScripts.Clear();

                bool postCommit = false;
                foreach (DeviceInteractionScript script in deviceInteractionScripts)
                {
                    DimScriptsExecutionStatus.ScriptExecutionStatus.Add(script.Id, false);

                    if (!postCommit)
                    {
                        interrogationScripts.Add(script);
                    }
                    else
                    {
                        commitScripts.Add(script);
                    }

                    if (script.Id.Equals(ExecutionCompletedScriptID, StringComparison.OrdinalIgnoreCase))
                    {
                        postCommit = true;
                    }
                }
            }
            catch (Exception ex) when (ex is ArgumentNullException || ex is NullReferenceException)
            {
                throw new ScriptLoadingException("Failed to process the DIM execution scripts", ex);
            }
        }

        /// <summary>
        /// Any failure while building a command, including null Instructions, is wrapped in
        /// ScriptLoadingException. One bad instruction discards the whole script's command list.
        /// </summary>
        private List<ICommand> CreateCommands(DeviceInteractionScript deviceInteractionScript)
        {
            try
            {
                List<ICommand> commands = new List<ICommand>();
                foreach (Instruction instruction in deviceInteractionScript.Instructions)
                {
                    ICommand cmd = CommandFactory.Create(instruction);
                    Log.Debug(LogEnum.WorkflowCreatingCommand, cmd.GetType(), instruction.RequestType, instruction.Payload);
                    commands.Add(cmd);
                }

                return commands;
            }
            catch (Exception ex)
            {
                throw new ScriptLoadingException("Failed to create command from script", ex);
            }
        }

        private void UpdateScriptExecutionStatus(string id, bool result)
        {
            // Remove does nothing for an unknown id, so this pair either replaces an existing flag
            // or adds a new one.
            DimScriptsExecutionStatus.ScriptExecutionStatus.Remove(id);
            DimScriptsExecutionStatus.ScriptExecutionStatus.Add(id, result);
        }

        /// <summary>
        /// An empty status map yields true.
        /// </summary>
        private void UpdateAllScriptsCompleted()
        {
            bool allScriptsCompleted = true;
            foreach (bool status in DimScriptsExecutionStatus.ScriptExecutionStatus.Values)
            {
                if (!status)
                {
                    allScriptsCompleted = false;
                    break;
                }
            }
            DimScriptsExecutionStatus.AllScriptsCompleted = allScriptsCompleted;
        }

        private void LogSnapshotRepositoryContent()
        {
            foreach (string key in snapshotRepositories.Keys)
            {
                snapshotRepositories.TryGetValue(key, out AttributeRepository repo);
            }
        }
    }
}

/*
 * Runs an ordered list of device interaction scripts in two phases, turning each script's
 * instructions into commands for one CommandExecutor. PreprocessScripts splits the list at the
 * script whose id equals ExecutionCompletedScriptID. That script and every script before it form
 * the interrogation phase run by Execute; the rest form the commit phase run by ExecutePostCommit,
 * so Execute must be called first. Both phases stop at the first script that does not succeed and
 * record a per-script pass flag in DimScriptsExecutionStatus. A successful Execute marks every
 * snapshot repository as committed, and that flag decides what GetRawDeviceData reports by
 * default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cytebex.Platform.Common.ServiceLocator;
using Cytebex.Platform.Logging;
using Cytebex.Platform.IMD.Data;
using Cytebex.Platform.IMD.Workflow.Commands;
using Cytebex.Platform.IMD.Workflow.Communication;
using Cytebex.Platform.IMD.Workflow.Data;
using Cytebex.Platform.IMD.Workflow.Exceptions;
using Cytebex.Platform.IMD.Workflow.Execution;
using Cytebex.Platform.IMD.Workflow.Json;
using Cytebex.Platform.IMD.Workflow.SessionRecord;

using static Cytebex.Platform.IMD.Data.DeviceDataContext;
using Newtonsoft.Json;
using System.IO;


namespace Cytebex.Platform.IMD.Workflow
{
    public class Workflow : IWorkflow
    {
        /// <summary>
        /// Compared with InvariantCulture against script ids. The first id ends the interrogation
        /// phase; the second sets Cleared when it succeeds in the commit phase.
        /// </summary>
        public const string ExecutionCompletedScriptID = "830";
        public const string ClearedScriptID = "888";

        public DimScriptsExecutionStatus DimScriptsExecutionStatus { get; } = new DimScriptsExecutionStatus();
        public SessionData SessionData { get; set; } = new SessionData();

        private CommandExecutor commandExecutor;
        /// <summary>
        /// Handed to CommandExecutor at construction. Workflow never adds entries itself: it only
        /// reads them and sets Commited.
        /// </summary>
        private Dictionary<string, AttributeRepository> snapshotRepositories = new Dictionary<string, AttributeRepository>();
        private List<DeviceInteractionScript> interrogationScripts = new List<DeviceInteractionScript>();
        private List<DeviceInteractionScript> commitScripts = new List<DeviceInteractionScript>();

        public Workflow(IChannel channel, AppBluetoothConfig appBluetoothConfig, string bleSessionConfirmationPayload, bool proceedOnFailure)
        {
            // Property and field initializers run before this body, so the executor receives the
            // dictionary and the SessionData instance present at construction.
            this.commandExecutor = new CommandExecutor(channel, snapshotRepositories, SessionData, appBluetoothConfig, bleSessionConfirmationPayload, proceedOnFailure);
        }

        public WorkflowResult Execute(IEnumerable<DeviceInteractionScript> deviceInteractionScripts)
        {
            Log.Info(LogEnum.S0125);

            PreprocessScripts(deviceInteractionScripts);

            // Starts as LoadingError, which is what an empty interrogation list returns. In that
            // case nothing is marked committed and AllScriptsCompleted is left unchanged.
            WorkflowResult result = WorkflowResult.LoadingError;

            foreach (DeviceInteractionScript deviceInteractionScript in interrogationScripts)
            {
                // Checked before each script, so a dropped link stops the run before commands for
                // the next script are even built.
                if (commandExecutor.IsDisconnected)
                {
                    Log.Verify(LogEnum.S0178);
                    result = WorkflowResult.Disconnected;
                    break;
                }

                Log.Verify(LogEnum.S0169, param1: deviceInteractionScript.Id);

                List<ICommand> commands = CreateCommands(deviceInteractionScript);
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

                    // Any other failure counts as Disconnected if the link dropped during the
                    // script, and as FailedCommand otherwise.
                    default:
                        if (commandExecutor.IsDisconnected) result = WorkflowResult.Disconnected;
                        else result = WorkflowResult.FailedCommand;
                        break;
                }

                UpdateScriptExecutionStatus(deviceInteractionScript.Id, result == WorkflowResult.Successful);

                Log.Verify(LogEnum.S0170, param1: result.ToString());

                if (result != WorkflowResult.Successful)
                {
                    break;
                }
            }

            // Worked example: scripts 100, 830 and 888 split into interrogation [100, 830] and
            // commit [888]. After a successful Execute the status map is {100: true, 830: true,
            // 888: false}, so AllScriptsCompleted stays false until ExecutePostCommit succeeds for
            // 888.
            if (result == WorkflowResult.Successful)
            {
                snapshotRepositories.Keys.ToList().ForEach(key =>
                {
                    snapshotRepositories.TryGetValue(key, out AttributeRepository value);
                    if (value != null) value.Commited = true;
                });

                UpdateAllScriptsCompleted();
            }
            
            LogSnapshotRepositoryContent();

            Log.Info(LogEnum.S0127, param1: result);
            return result;

            
        }

        public WorkflowResult ExecutePostCommit()
        {
            // Starts as Successful, so with no commit scripts the method returns Successful
            // without touching the executor. Unlike Execute, every result other than Completed
            // maps to FailedCommand, which becomes Disconnected only if the executor reports the
            // link down.
            WorkflowResult result = WorkflowResult.Successful;

            foreach (DeviceInteractionScript deviceInteractionScript in commitScripts)
            {
                if (commandExecutor.IsDisconnected)
                {
                    result = WorkflowResult.Disconnected;
                    break;
                }

                Log.Verify(LogEnum.S0169, param1: deviceInteractionScript.Id);

                List<ICommand> commands = CreateCommands(deviceInteractionScript);
                result = (commandExecutor.Execute(commands) == CommandResult.Completed) ? WorkflowResult.Successful : WorkflowResult.FailedCommand;

                UpdateScriptExecutionStatus(deviceInteractionScript.Id, result == WorkflowResult.Successful);

                if (result != WorkflowResult.Successful)
                {
                    if (commandExecutor.IsDisconnected)
                    {
                        result = WorkflowResult.Disconnected;
                    }

                    break;
                }

                // Specifically set Cleared attribute to true when the cleared script ID is successfully executed
                if (deviceInteractionScript.Id.Equals(ClearedScriptID, StringComparison.InvariantCulture))
                {
                    Log.Info(LogEnum.S0174);
                    Cleared = true;
                }

                Log.Verify(LogEnum.S0170, param1: result.ToString());
            }

            // Recomputed on every exit path, including a failed or disconnected script, so the
            // flag also reflects a partial commit run.
            UpdateAllScriptsCompleted();
            return result;
        }

        public void Abort()
        {
            commandExecutor.Abort();
        }

        /// <summary>
        /// With includeAllSnapshots false, only repositories marked Commited by a successful
        /// Execute are added. Passing true also includes snapshots left by a failed or interrupted
        /// run.
        /// </summary>
        public string GetRawDeviceData(bool includeAllSnapshots)
        {
            RawDeviceDataGenerator rawDeviceDataGenerator = new RawDeviceDataGenerator();
            rawDeviceDataGenerator.CreateSessionRecord();

            // FDD 5.7.11.5 Create a session element and put the following data into the session element: [A1-10]
            rawDeviceDataGenerator.AddSessionData(SessionData);

            snapshotRepositories.Keys.ToList().ForEach(key =>
            {
                snapshotRepositories.TryGetValue(key, out AttributeRepository value);

                if (value != null)
                {
                    if (includeAllSnapshots || value.Commited)
                    {
                        rawDeviceDataGenerator.AddSnapshot(key, value);
                    }
                }
            });

            return rawDeviceDataGenerator.RawDeviceData;
        }

        public IEnumerable<DeviceInteractionScript> DeviceInteractionScripts { get; private set; }

        /// <summary>
        /// False when no script carries ExecutionCompletedScriptID or when that script is the last
        /// one.
        /// </summary>
        public bool HasPostCommitScripts { get { return commitScripts.Count() > 0; } }

        public bool Cleared { get; private set; }

        /// <summary>
        /// The lists are cleared on each call, so running Execute twice on one Workflow does not
        /// duplicate the scripts. A repeated script id makes Dictionary.Add throw
        /// ArgumentException, which the filter below does not catch.
        /// </summary>
        private void PreprocessScripts(IEnumerable<DeviceInteractionScript> deviceInteractionScripts)
        {
            try
            {
                DeviceInteractionScripts = deviceInteractionScripts;

                // A new status map is built on each call, so flags from an earlier run do not
                // carry over and every script starts at false. DeviceInteractionScripts is
                // assigned before this, so it holds the new input even if processing throws.
                DimScriptsExecutionStatus.ScriptExecutionStatus = new Dictionary<string, bool>();
                interrogationScripts.Clear();
                commitScripts.Clear();

                bool separateScripts = false;
                foreach (DeviceInteractionScript deviceInteractionScipt in deviceInteractionScripts)
                {
                    DimScriptsExecutionStatus.ScriptExecutionStatus.Add(deviceInteractionScipt.Id, false);

                    if (!separateScripts)
                    {
                        // Add to interrogation list until we encounter the Execution Complete
                        interrogationScripts.Add(deviceInteractionScipt);
                    }
                    else
                    {
                        // Add to commit sequence after we encounter the Execution Complete
                        commitScripts.Add(deviceInteractionScipt);
                    }

                    // Checked after the script is added, so the ExecutionCompletedScriptID script
                    // itself belongs to the interrogation phase.
                    if (deviceInteractionScipt.Id.Equals(ExecutionCompletedScriptID, StringComparison.InvariantCulture))
                    {
                        separateScripts = true;
                    }
                }
            }
            catch (Exception e) when (e is ArgumentNullException || e is NullReferenceException)
            {
                // Reached for a null script list or a null element (NullReferenceException), or
                // for a null id (ArgumentNullException from Add). Both are rethrown as
                // ScriptLoadingException.
                Log.Error(LogEnum.P0471, param1: e);
                throw new ScriptLoadingException("Failed to process the DIM execution scripts", e);
            }
        }

        /// <summary>
        /// Any failure while building commands, including one from CommandFactory, becomes
        /// ScriptLoadingException. Execute and ExecutePostCommit do not catch it, so it ends the
        /// run with the status of earlier scripts already recorded.
        /// </summary>
        private List<ICommand> CreateCommands(DeviceInteractionScript deviceInteractionScript)
        {
            try
            {
                List<ICommand> commands = new List<ICommand>();
                foreach (Instruction instruction in deviceInteractionScript.Instructions)
                {
                    ICommand command = CommandFactory.Create(instruction);
                    Log.Debug(LogEnum.S0090, param1: command.GetType(), param2: instruction.RequestType, param3: instruction.Payload);
                    commands.Add(command);
                }
                return commands;
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.P0471, param1: e);
                throw new ScriptLoadingException("Failed to create command from script", e);
            }
        }

        private void UpdateScriptExecutionStatus(string id, bool result)
        {
            // Remove followed by Add overwrites an existing flag. It also inserts an id that was
            // missing from the map, without the duplicate-key exception a plain Add would raise.
            DimScriptsExecutionStatus.ScriptExecutionStatus.Remove(id);
            DimScriptsExecutionStatus.ScriptExecutionStatus.Add(id, result);
        }

        /// <summary>
        /// An empty status map yields true. Otherwise one false flag, including one left on a
        /// script that never ran, makes the result false.
        /// </summary>
        private void UpdateAllScriptsCompleted()
        {
            // Determine the final state of the attribute
            bool allResult = true;
            foreach (bool b in DimScriptsExecutionStatus.ScriptExecutionStatus.Values)
            {
                if (!b)
                {
                    allResult = false;
                    break;
                }
            }

            // Set all scripts completed
            DimScriptsExecutionStatus.AllScriptsCompleted = allResult;
        }

        private void LogSnapshotRepositoryContent()
        {
            foreach (var key in snapshotRepositories.Keys)
            {
                this.snapshotRepositories.TryGetValue(key, out AttributeRepository value);
            }
        }
    }
}

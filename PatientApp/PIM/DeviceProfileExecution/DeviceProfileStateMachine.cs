using Cytebex.Config;
using Cytebex.Services;
using Cytebex.Services.Platform;
using Cytebex.Services.Platform.Azure;
using Cytebex.Services.Platform.Background;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Common.StateMachine;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Security;
using Cytebex.Services.Platform.SystemMonitor;
using Cytebex.Services.IMD;
using Cytebex.Services.IMD.Communication;
using Cytebex.Services.IMD.Data;
using Cytebex.Services.Workflow;
using Cytebex.Services.Workflow.Exceptions;
using Cytebex.Services.Workflow.Json;
using Newtonsoft.Json.Linq;
using PatientApp.Cloud;
using PatientApp.Cloud.IoTHubMessages;
using PatientApp.Cloud.IoTHubMessages.Tx;
using PatientApp.Data;
using PatientApp.Data.Objects;
using PatientApp.Features.History;
using PatientApp.Features.PatientNotifier;
using PatientApp.Features.Shared;
using PatientApp.PIM.Data;
using PatientApp.PIM.Profiles;
using PatientApp.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace PatientApp.PIM.DeviceProfileExecution
{
    /// <summary>
    /// Represents a state machine to execute a device profile.
    /// </summary>
    public class DeviceProfileStateMachine : BaseStateMachine
    {
        private readonly DeviceProfileParams deviceProfileParams;
        private readonly DeviceProfile deviceProfile;

        private volatile IWorkflow workflow;
        private volatile AdvertisedDeviceData nonSecureAdvertisedData;
        private volatile AdvertisedDeviceData secureAdvertisedData;
        /// <summary>
        /// Set by the commit state. Cleared once a more complete final record replaces it in the
        /// queue.
        /// </summary>
        private volatile string committedSessionRecordId;
        private volatile string finalSessionRecordId;
        /// <summary>
        /// Non-null while an iOS background-safe task is pending; the task body resets it.
        /// </summary>
        private volatile TaskCompletionSource<bool> backgroundSafeTaskCompletionSource;
        /// <summary>
        /// Non-null only while a BLE session is open.
        /// </summary>
        private volatile Stopwatch bleSessionStopwatch;

        // The 'bluetooth session' can be seen as a session that is started for IoT use cases. It is started when the app enters the background.
        private volatile Timer startBluetoothSessionTimer;

        // The 'foreground scan' is the scanning that occurs when the user initiates a device profile from within the app while the app is in the foreground.
        private volatile Timer foregroundScanTimeoutTimer;

        // The 'BLE session' begins once we identify that we are in range of a BT operation; thus, it's a 'BLE session'.
        private volatile Timer bleSessionTimeoutTimer;

        private volatile bool mockDeviceInteractions;
        /// <summary>
        /// Guarded by disconnectLock. Set by any disconnect except CleanupDisconnection.
        /// </summary>
        private volatile bool isDisconnected;
        /// <summary>
        /// Set by ProfileExecutionCompleted; Dispose's fallback cleanup runs only while it is
        /// false.
        /// </summary>
        private volatile bool updatedExecutionInProgress;
        /// <summary>
        /// Decides whether credential disconnects are reported as refresh failures or as a lost
        /// bond.
        /// </summary>
        private volatile bool relationshipRefreshInProgress;
        private volatile IEnumerable<DeviceInteractionScript> deviceInteractionScripts;

        private IWorkflowProgressUpdates workflowProgressUpdates;

        /// <summary>
        /// Set by the disconnect handler and the BLE session timer, so the workflow result does not
        /// raise a second failure.
        /// </summary>
        private DeviceProfileFailureReason? failureReason;
        private DateTimeOffset? discoveryStart;
        /// <summary>
        /// Taken from the session record, or from the current time on paths that build no record.
        /// </summary>
        private DateTimeOffset readingTimestamp;
        private TimeSpan? discoveryDuration;

        #region Events

        private const string E_Connected = "E_Connected";
        private const string E_ExecuteWorkflow = "E_ExecuteWorkflow";
        /// <summary>
        /// Events reach the base class as these strings, so the values, not the field names, must
        /// stay distinct. These two values do not match their field names.
        /// </summary>
        private const string E_CommitWorkflow = "E_CreateSessionRecord";
        private const string E_CompleteDeviceInteractions = "E_CommitWorkflow";
        private const string E_UploadSessionRecord = "E_UploadSessionRecord";
        private const string E_Successful = "E_Successful";
        private const string E_Failed = "E_Failed";
        private const string E_Canceled = "E_Canceled";

        #endregion

        #region States

        /// <summary>
        /// Represents the state whose action is to initialize the device profile execution.
        /// </summary>
        public State SInitialize { get; }

        /// <summary>
        /// Represents the state whose action is to execute the workflow.
        /// </summary>
        public State SExecuteWorkflow { get; }

        /// <summary>
        /// Represents the state whose action is to complete any device interactions required to be performed
        /// after workflow transaction commit.  This may be done prior to successful state, after UploadSessionRecord
        /// state or after CommitWorkflow.
        /// </summary>
        public State SCompleteDeviceInteractions { get; }

        /// <summary>
        /// Represents the state whose action is to run (if any) after the device profile execution is successful.
        /// </summary>
        public State SSuccessful { get; }

        /// <summary>
        /// Represents the state whose action is to run (if any) after the device profile execution is canceled.
        /// </summary>
        public State SCanceled { get; }

        /// <summary>
        /// Represents the state whose action is to handle the device profile state when connected.
        /// </summary>
        public State SConnected { get; }
        /// <summary>
        /// Represents the state whose action is to handle upload of session record.
        /// </summary>
        public State SUploadSessionRecord { get; }
        /// <summary>
        /// Represents the state whose action is to handle commit of workflow.
        /// </summary>
        public State SCommitWorkflow { get; }

        /// <summary>
        /// Represents the state whose action is to run (if any) after the device profile execution is
        /// unsuccessful.
        /// </summary>
        public State SFailed { get; }

        #endregion

        #region Services

        /// <summary>
        /// Resolved in field initializers, which run before the constructor body, so these services
        /// must be registered before construction.
        /// </summary>
        private readonly IConfiguration configurationServices = ServiceUtil.Get<IConfiguration>();

        private readonly ISystemMonitor systemMonitor = ServiceUtil.Get<ISystemMonitor>();

        private readonly IDevice deviceServices = ServiceUtil.Get<IDevice>();

        private readonly IEvent eventServices = ServiceUtil.Get<IEvent>();

        private readonly IPIM pimServices = ServiceUtil.Get<IPIM>();

        #endregion

        /// <summary>
        /// Guards isDisconnected and is the monitor used by Pulse and Wait.
        /// </summary>
        private readonly object disconnectLock = new object();
        private readonly object backgroundTaskLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceProfileStateMachine"/> class.
        /// Test method: DeviceProfileStateMachineTest.Constructor_ValidArguments_CreatesInstance().
        /// </summary>
        /// <param name="deviceProfileParams">Represents a set of device profiles and the profile to execute.</param>
        /// <param name="workflow">An existing IWorkflow instance when user initiated and we need to share
        /// the instance.</param>
        /// <param name="workflowProgressUpdates">Object used to pass through the workflow progress updates such as connecting, connected
        /// etc.</param>
        public DeviceProfileStateMachine(DeviceProfileParams deviceProfileParams, IWorkflow workflow = null, IWorkflowProgressUpdates workflowProgressUpdates = null)
        {
            Log.Info(LogEnum.XamarinDP96);

            SInitialize = new State("S_Initialize", StateAction_Initialize);
            SConnected = new State("S_Connected", StateAction_Connected);
            SExecuteWorkflow = new State("S_ExecuteWorkflow", StateAction_ExecuteWorkflow);
            SCommitWorkflow = new State("S_CommitWorkflow", StateAction_CommitWorkflow);
            SCompleteDeviceInteractions = new State("S_CompleteDeviceInteractions", StateAction_CompleteDeviceInteractions);
            SUploadSessionRecord = new State("S_UploadSessionRecord", StateAction_UploadSessionRecord);
            SSuccessful = new State("S_Successful", StateAction_Successful);
            SFailed = new State("S_Failed", StateAction_Failed);
            SCanceled = new State("S_Canceled", StateAction_Canceled);

            SubscribeToEvents();

            // May be null; ExecuteWorkflow creates one when needed.
            this.workflow = workflow;
            this.deviceProfileParams = deviceProfileParams;
            this.workflowProgressUpdates = workflowProgressUpdates;

            deviceProfile = deviceProfileParams.DeviceProfile;

            Log.Info(LogEnum.XamarinDP97, deviceProfile);
        }

        #region Overrides

        /// <summary>
        /// Gets a reference to the initial state for the state machine.
        /// </summary>
        protected override State InitialState => SInitialize;

        /// <summary>
        /// Gets a list of all terminal states for the state machine.
        /// </summary>
        protected override List<State> TerminalStates =>
            new List<State>()
            {
                SSuccessful,
                SFailed,
                SCanceled
            };

        /// <summary>
        /// Adds transitions to the state machine.
        /// Test method: DeviceProfileStateMachineTest.AddTransitions_Calls_AddTransition().
        /// </summary>
        protected override void AddTransitions()
        {
            // S_Initialize -> E_Failed -> S_Failed
            // S_Initialize -> E_Canceled -> S_Canceled
            // S_Initialize -> E_Connected -> S_Connected
            // S_Initialize -> E_Successful -> S_Successful

            AddTransition(SInitialize, E_Connected, SConnected);
            AddTransition(SInitialize, E_Successful, SSuccessful);
            // E_Canceled has a transition only from Initialize. In later states, the UserCancel
            // disconnect that OnCancelEvent issues maps to E_Failed with reason Canceled, if the
            // service reports it.
            AddTransition(SInitialize, E_Canceled, SCanceled);
            AddTransition(SInitialize, E_Failed, SFailed);

            // S_Connected -> E_ExecuteWorkflow -> S_ExecuteWorkflow
            // S_Connected -> E_Failed -> S_Failed

            AddTransition(SConnected, E_ExecuteWorkflow, SExecuteWorkflow);
            AddTransition(SConnected, E_Failed, SFailed);

            // S_ExecuteWorkflow -> E_CommitWorkflow -> S_CommitWorkflow
            // S_ExecuteWorkflow -> E_CompleteDeviceInteractions -> S_CompleteDeviceInteractions
            // S_ExecuteWorkflow -> E_Failed -> S_Failed
            // S_ExecuteWorkflow -> E_Successful -> S_Successful

            AddTransition(SExecuteWorkflow, E_CommitWorkflow, SCommitWorkflow);
            AddTransition(SExecuteWorkflow, E_CompleteDeviceInteractions, SCompleteDeviceInteractions);
            AddTransition(SExecuteWorkflow, E_Successful, SSuccessful);
            AddTransition(SExecuteWorkflow, E_Failed, SFailed);

            // S_CommitWorkflow -> E_CompleteDeviceInteractions -> S_CompleteDeviceInteractions
            // S_CommitWorkflow -> E_Failed -> S_Failed

            AddTransition(SCommitWorkflow, E_CompleteDeviceInteractions, SCompleteDeviceInteractions);
            AddTransition(SCommitWorkflow, E_Failed, SFailed);

            // S_CompleteDeviceInteractions -> E_UploadSessionRecord -> S_UploadSessionRecord
            // S_CompleteDeviceInteractions -> E_Successful -> S_Successful

            AddTransition(SCompleteDeviceInteractions, E_UploadSessionRecord, SUploadSessionRecord);
            AddTransition(SCompleteDeviceInteractions, E_Successful, SSuccessful);

            // S_UploadSessionRecord -> E_Successful -> S_Successful 

            AddTransition(SUploadSessionRecord, E_Successful, SSuccessful);
        }

        /// <summary>
        /// Releases the resources (other than memory) used by the <see cref="DeviceProfileStateMachine"/> object.
        /// </summary>
        public override void Dispose()
        {
            // The finally block runs the fallback cleanup even if unsubscribing or base disposal
            // throws.
            try
            {
                // Used to unsubscribe from events but can block.
                UnsubscribeFromEvents();

                // Used to clear events registered in the base which
                // can prevent the execution from being completely torn
                // down.
                base.Dispose();

                workflowProgressUpdates = null;

                startBluetoothSessionTimer?.Dispose();
                foregroundScanTimeoutTimer?.Dispose();
                bleSessionTimeoutTimer?.Dispose();

                GC.SuppressFinalize(this);
            }
            finally
            {
                // Defensive to consider device profile execution as completed.
                if (!updatedExecutionInProgress)
                {
                    pimServices.ExecutionInProgress = false;
                    workflowProgressUpdates?.OnFailure(DeviceProfileFailureReason.Unknown);
                    deviceServices.Disconnect(DisconnectReason.Unknown);
                    eventServices.Publish<FailedEvent, DeviceProfileFailureReason>(DeviceProfileFailureReason.Unknown);
                }

                // Logs are uploaded when the Azure config or its flag is missing; only an explicit
                // false turns this off.
                if (Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData
                        .AzureConfig?.LogUploadDeviceProfileExecution ?? true)
                {
                    ServiceUtil.Get<ICloud>().UploadAndPurgeLogs();
                }

                // Releases a pending iOS background task so it does not stay blocked.
                CompleteBackgroudSafeTask();
            }
        }

        /// <summary>
        /// Invoked after the state machine is in a terminate state.
        /// </summary>
        protected override void ExecutionCompleted()
        {
            base.ExecutionCompleted();

            // de-enrollment extends this class and needs to generate
            // logs after the state machine is complete.  De-enrollment
            // will log these after the actions are taken.
            PatientApplication.SharedInstance.LogEncryptionKeys();
        }

        #endregion

        #region State actions

        /// <summary>
        /// Invokes the action for the Initialize state.
        /// </summary>
        /// <param name="context">Contains a general status message.</param>
        private void StateAction_Initialize(Context context)
        {
            Log.Verify(LogEnum.XamarinDP9F, deviceProfile.Name);

            // Null or empty scripts fail with ScriptLoadingError before any workflow or Bluetooth
            // session is started.
            deviceInteractionScripts = RetrieveDeviceInteractionScripts();

            if (deviceInteractionScripts != null && deviceInteractionScripts.Any())
            {
                deviceServices.StartWorkflowSession();
                eventServices.Publish<ConnectingEvent>();

                EnsureBluetoothSessionStarted();

                // With advertised data supplied, discovery is skipped and the device is evaluated
                // at once.
                if (deviceProfileParams.AdvertisedDeviceData == null)
                {
                    Log.Info(LogEnum.XamarinDPA2);
                    discoveryStart = DateTimeOffset.UtcNow;
                    if (deviceProfileParams.UserInitiated)
                    {
                        // Only user-initiated runs get a scan timeout; other runs rely on the
                        // 5-second session check and the BLE session timer.
                        StartForegroundScanTimer();
                    }

                    // The handler unsubscribes on the first discovery, so only the first device
                    // found is evaluated.
                    eventServices.Subscribe<DeviceDiscoveredEvent, DevicedDiscoveredArgs>(
                        OnDeviceDiscoveredEvent);
                }
                else
                {
                    EvaluateAdvertisedDeviceData(deviceProfileParams.AdvertisedDeviceData);
                }
            }
            else
            {
                Log.Error(LogEnum.XamarinDP101, deviceProfile.ScriptToExecute?.SequenceName, deviceProfile.Name);
                OnEvent(E_Failed, DeviceProfileFailureReason.ScriptLoadingError);
            }
        }

        /// <summary>
        /// Invokes the action for the Connected state.
        /// </summary>
        /// <param name="context">Contains a general status message.</param>
        private void StateAction_Connected(Context context)
        {
            Log.Info(LogEnum.XamarinDP00);
            workflowProgressUpdates?.OnConnected();
            OnEvent(E_ExecuteWorkflow);
        }

        /// <summary>
        /// Invokes the action for the ExecuteWorkflow state.
        /// </summary>
        /// <param name="context">Contains a general status message.</param>
        private void StateAction_ExecuteWorkflow(Context context)
        {
            Log.Info(LogEnum.XamarinDP01);

            // The IoT hub connect runs alongside the workflow and only updates the last-success
            // timestamp. Nothing here waits for it.
            if (configurationServices.IsiOS)
            {
                // This async request to IoT hub was originally triggered from Workflow execution.
                // Now since we persist this code in Xamarin layer, we need to fire and forget using
                // Xamarin layer as Task's getting corrupted. Fix for MOBILE-12138.
                TaskUtil.FireAndForget(() =>
                {
                    Log.Info(LogEnum.XamarinDP00A);

                    ConnectionStatus connectionStatus = ServiceUtil.Get<IAzure>().IoTHub.Connect(Repository
                        .Get<IAzureDAO>()
                        .AzureData.IoTHubConnectionString, false
                    ).GetAwaiter().GetResult();

                    ServiceUtil.Get<ICloud>().UpdateLastIoTHubConnectionSuccessfulTimestamp(connectionStatus);
                });
            }

            // There are multiple versions of ExecuteWorkflow called.  In either case, when this code is hit, need to look
            // at the result.
            WorkflowResult executionResult = ExecuteWorkflow();

            if (executionResult == WorkflowResult.Successful)
            {
                Log.Verify(LogEnum.XamarinDP51);
                if (string.IsNullOrEmpty(deviceProfile.UploadPayloadLabel))
                {
                    // With no upload label there is no record to wait for: the history entry is
                    // saved as done, before any post-commit scripts run.
                    ProfileExecutionConsideredSuccessful(false);
                    // Success is returned only after workflow.Execute ran, so workflow is non-null
                    // here.
                    if (workflow.HasPostCommitScripts)
                    {
                        OnEvent(E_CompleteDeviceInteractions);
                    }
                    else
                    {
                        workflowProgressUpdates?.OnDataRead();
                        EndBleSession();
                        OnEvent(E_Successful);
                    }
                }
                else
                {
                    // With an upload label the BLE session stays open until the payload is
                    // committed.
                    OnEvent(E_CommitWorkflow);
                }
            }
            else if (executionResult == WorkflowResult.LoadingError)
            {
                Log.Verify(LogEnum.XamarinDP52);
                OnEvent(E_Failed, DeviceProfileFailureReason.ScriptLoadingError);
            }
            else if (failureReason == null
                || failureReason == DeviceProfileFailureReason.Unknown)
            {
                Log.Verify(LogEnum.XamarinDP52);

                // The local variable shadows the field. Bluetooth being off takes precedence over
                // a lost connection, and anything else becomes ReadingError.
                DeviceProfileFailureReason failureReason = DeviceProfileFailureReason.ReadingError;

                if (!deviceServices.BluetoothEnabled)
                {
                    failureReason = DeviceProfileFailureReason.BluetoothNotEnabled;
                }
                else if (executionResult == WorkflowResult.Disconnected)
                {
                    failureReason = DeviceProfileFailureReason.ConnectionInterrupted;
                }

                OnEvent(E_Failed, failureReason);
            }
        }

        /// <summary>
        /// Invokes the action for the CommitWorkflow state.
        /// </summary>
        /// <param name="context">Contains a general status message.</param>
        private void StateAction_CommitWorkflow(Context context)
        {
            Log.Info(LogEnum.XamarinDP02);

            // Stamped before GenerateSessionRecord, which takes workflow.SessionData into the
            // record.
            workflow.SessionData.SerialNumber = deviceServices.SerialNumber;
            workflow.SessionData.ExtModelName = Repository.Get<IPhoneDAO>().CurrentPhoneData.AppModel;
            workflow.SessionData.ApplicationVersion = configurationServices.ApplicationVersion.ToString();
            workflow.SessionData.BuildRelease = configurationServices.ApplicationBuild.ToString();
            NgqSessionRecord sessionRecord = GenerateSessionRecord(true);

            if (sessionRecord != null)
            {
                // The reading time comes from the session data and is used for both the upload
                // file name and the history entry.
                readingTimestamp = sessionRecord.SessionData.DateTime;
                // Example: serial X9 and a reading 1500 ms after the Unix epoch give X9_1500.zip.
                var uploadFileName = string.Format("{0}_{1}.zip", deviceServices.SerialNumber,
                    readingTimestamp.ToUnixTimeMilliseconds());
                committedSessionRecordId = ServiceUtil.Get<ICloud>().EnqueueSessionRecord(deviceProfile.Id,
                    uploadFileName, sessionRecord.Id, deviceProfile.UploadPayloadLabel, sessionRecord.ZippedData,
                    readingTimestamp);

                // A null id means the record was not enqueued, and the run fails with
                // PayloadGenerationError.
                if (committedSessionRecordId != null)
                {
                    Log.Verify(LogEnum.XamarinDP87, committedSessionRecordId);
                    // History is marked pending once the record is queued; its upload
                    // (SessionRecordUploaded) marks it done.
                    ProfileExecutionConsideredSuccessful(true);

                    // Post-commit scripts need the link, so the BLE session ends only after they
                    // run.
                    if (workflow.HasPostCommitScripts)
                    {
                        OnEvent(E_CompleteDeviceInteractions);
                    }
                    else
                    {
                        EndBleSession();
                        OnEvent(E_UploadSessionRecord);
                    }
                }
                else
                {
                    OnEvent(E_Failed, DeviceProfileFailureReason.PayloadGenerationError);
                }
            }
            else
            {
                Log.Error(LogEnum.XamarinDP79);
                OnEvent(E_Failed, DeviceProfileFailureReason.PayloadGenerationError);
            }
        }

        /// <summary>
        /// Invokes the action for the CompleteDeviceInteractions state.
        /// </summary>
        /// <param name="context">Contains a general status message.</param>
        private void StateAction_CompleteDeviceInteractions(Context context)
        {
            Log.Info(LogEnum.XamarinDP04);

            WorkflowResult executionResult;

            try
            {
                executionResult = workflow.ExecutePostCommit();
            }
            catch (ScriptLoadingException slex)
            {
                Log.Error(LogEnum.XamarinDP7A, slex);
                executionResult = WorkflowResult.LoadingError;
            }
            catch (Exception ex)
            {
                Log.Error(LogEnum.XamarinDP7B, ex);
                executionResult = WorkflowResult.ExecutionError;
            }

            // The session is ended whatever the post-commit result, before any second record is
            // built.
            EndBleSession();

            workflowProgressUpdates?.OnDataRead();

            if (!string.IsNullOrEmpty(deviceProfile.UploadPayloadLabel))
            {
                // All snapshots are included only when the post-commit scripts succeeded.
                bool containsAllSnapshots = (executionResult == WorkflowResult.Successful);
                var cloudServices = ServiceUtil.Get<ICloud>();

                NgqSessionRecord sessionRecord = GenerateSessionRecord(containsAllSnapshots);

                if (sessionRecord != null)
                {
                    var uploadFileName = string.Format("{0}_{1}.zip", deviceServices.SerialNumber,
                        readingTimestamp.ToUnixTimeMilliseconds());
                    finalSessionRecordId = cloudServices.EnqueueSessionRecord(deviceProfile.Id, uploadFileName,
                        sessionRecord.Id, deviceProfile.UploadPayloadLabel, sessionRecord.ZippedData,
                        readingTimestamp);

                    if (finalSessionRecordId != null)
                    {
                        Log.Verify(LogEnum.XamarinDP87, finalSessionRecordId);
                        // The committed record is removed only after the final record is enqueued.
                        // If the second record fails, the committed one stays queued and is the
                        // one uploaded.
                        if (committedSessionRecordId != null)
                        {
                            // Dequeue the first session record, because we are now
                            // going to upload a more comprehensive session record.
                            cloudServices.DequeueSessionRecord(committedSessionRecordId);
                            committedSessionRecordId = null;
                        }
                    }
                }

                // Moves to upload even when the second record could not be built or enqueued; the
                // committed record is then used.
                OnEvent(E_UploadSessionRecord);
            }
            else
            {
                // Without an upload label no record exists, so the run succeeds with nothing to
                // upload.
                OnEvent(E_Successful);
            }
        }

        private void StateAction_UploadSessionRecord(Context context)
        {
            Log.Info(LogEnum.XamarinDP03);
            // The committed id is still set only when no final record replaced it. Every path into
            // this state enqueues at least one record, so one of the two ids is non-null.
            string recordIdToUpload = committedSessionRecordId ?? finalSessionRecordId;
            var cloudServices = ServiceUtil.Get<ICloud>();

            Log.Verify(LogEnum.XamarinDP81, recordIdToUpload);

            bool uploadResult = true;

            // Only profile 260 uploads synchronously and passes its real result. Every other
            // profile reports true at once while the upload runs on another task.
            if (deviceProfile.Id == ProfileType.PatientInitiatedFollowUp)
            {
                uploadResult = cloudServices.UploadSessionRecord(recordIdToUpload);
            }
            else // Async operation for all other profile types.
            {
                TaskUtil.FireAndForget(() =>
                {
                    return cloudServices.UploadSessionRecord(recordIdToUpload);
                });
            }

            OnEvent(E_Successful, uploadResult);
        }

        /// <summary>
        /// Invokes the action for the Successful state.
        /// </summary>
        /// <param name="context">Contains a general status message.</param>
        private void StateAction_Successful(Context context)
        {
            var resultCode = ResultCode.Success;
            var uploadFailed = false;

            // A false bool means the upload failed. A ResultCode replaces Success. Any other data,
            // including null, reports Success with no upload failure.
            if ((context.Data is bool) && !((bool)context.Data))
            {
                uploadFailed = true;
            }
            else if (context.Data is ResultCode)
            {
                resultCode = (ResultCode)context.Data;
            }

            // Runs before the events below, so the BLE session is closed and the disconnect
            // awaited before the performance data is read.
            ProfileExecutionCompleted();

            // Fetch the tx power, rssi used during profile execution for WorkflowStatus ALE
            var performanceData = deviceServices.PerformanceData;

            //Unique identifier to map workflow status ale and workflow monitor ale 
            var uniqueIdforWorkflow = Guid.NewGuid().ToString();
            // The same id goes into the status event and the monitor event so the two can be
            // joined in the cloud.
            SendWorkflowStatusAppLifeEvent(resultCode, performanceData, uniqueIdforWorkflow);
            SendWorkflowMonitorAppLifeEventAsync(performanceData, uniqueIdforWorkflow);

            //Create SystemMonitorData ALE with DAO only on successful profile execution, and DAO sync is enabled.
            SendSystemMonitorDataAppLifeEventAsync();

            Log.Verify(LogEnum.XamarinDP54, deviceProfile.Name);
            var args = new SuccessArgs(deviceProfile.Id, uploadFailed);
            workflowProgressUpdates?.OnSuccess(args);
            eventServices.Publish<SuccessfulEvent, SuccessArgs>(args);
        }

        /// <summary>
        /// Invokes the action for the Failed state.
        /// </summary>
        /// <param name="context">Contains a DeviceProfileFailureReason.</param>
        private void StateAction_Failed(Context context)
        {
            // Returns when the previous state was already Failed, so the failure is reported once.
            if (PreviousState == SFailed)
            {
                return;
            }

            // Falls back to Unknown when the event carried no failure reason.
            DeviceProfileFailureReason deviceProfileFailureReason = DeviceProfileFailureReason.Unknown;

            if (context.Data is DeviceProfileFailureReason reason)
            {
                deviceProfileFailureReason = reason;
            }

            Log.Verify(LogEnum.XamarinDP55, deviceProfile.Name, deviceProfileFailureReason);
            Log.Verify(LogEnum.XamarinDP05, deviceProfile.Name);

            pimServices.ProfileExecutionFailed(deviceProfile, deviceProfileParams.UserInitiated);
            ProfileExecutionCompleted();

            // Fetch the tx power, rssi used during profile execution for WorkflowStatus ALE
            var performanceData = deviceServices.PerformanceData;

            //Unique identifier to map workflow status ale and workflow monitor ale 
            var uniqueIdforWorkflow = Guid.NewGuid().ToString();
            SendWorkflowStatusAppLifeEvent(deviceProfileFailureReason.ToResultCode(), performanceData,
                uniqueIdforWorkflow);
            SendWorkflowMonitorAppLifeEventAsync(performanceData, uniqueIdforWorkflow);

            //Create SystemMonitorData ALE w/o DAO when profile execution fails, and DAO sync is enabled.
            SendSystemMonitorDataAppLifeEventAsync();

            if (deviceProfileFailureReason == DeviceProfileFailureReason.BondLost)
            {
                eventServices.Publish<BondLostEvent, ResultCode>(ResultCode.ImdBondLost);
            }

            workflowProgressUpdates?.OnFailure(deviceProfileFailureReason);
            eventServices.Publish<FailedEvent, DeviceProfileFailureReason>(deviceProfileFailureReason);
        }

        /// <summary>
        /// Invokes the action for the Canceled state.
        /// </summary>
        /// <param name="context">Contains a general status message.</param>
        private void StateAction_Canceled(Context context)
        {
            Log.Info(LogEnum.XamarinDP06, deviceProfile.Name);

            pimServices.ProfileExecutionFailed(deviceProfile, deviceProfileParams.UserInitiated);
            ProfileExecutionCompleted();
            var performanceData = deviceServices.PerformanceData;

            //Unique identifier to map workflow status ale and workflow monitor ale 
            var uniqueIdforWorkflow = Guid.NewGuid().ToString();
            SendWorkflowStatusAppLifeEvent(DeviceProfileFailureReason.Canceled.ToResultCode(), performanceData,
                uniqueIdforWorkflow);
            SendWorkflowMonitorAppLifeEventAsync(performanceData, uniqueIdforWorkflow);

            SendSystemMonitorDataAppLifeEventAsync();

            eventServices.Publish<CanceledEvent>();
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Invoked when the service detects a nearby device.
        /// </summary>
        /// <param name="devicedDiscoveredArgs">Contains the advertised device data.</param>
        public void OnDeviceDiscoveredEvent(DevicedDiscoveredArgs devicedDiscoveredArgs)
        {
            TaskUtil.FireAndForget(() =>
            {
                Log.Info(LogEnum.XamarinDP07, devicedDiscoveredArgs.AdvertisedDeviceData);

                if (discoveryStart.HasValue)
                {
                    // Measured at the first discovery; stays null when no scan was started.
                    discoveryDuration = DateTimeOffset.UtcNow.Subtract(discoveryStart.Value);
                }

                eventServices.Unsubscribe<DeviceDiscoveredEvent, DevicedDiscoveredArgs>(OnDeviceDiscoveredEvent);
                // Stops both the 5-second session check and the foreground scan timeout.
                startBluetoothSessionTimer?.Stop();
                foregroundScanTimeoutTimer?.Stop();

                // Based on the Init race conditions between Xamarin and native pacakges, we might 
                // receive device discovered events after we have already moved past the
                // initialization state.
                if (CurrentState == SInitialize)
                {
                    // Discoveries arriving after Initialize are ignored.
                    EvaluateAdvertisedDeviceData(devicedDiscoveredArgs.AdvertisedDeviceData);
                }
            });
        }

        /// <summary>
        /// Invoked when the service detects the ready for commands event.
        /// </summary>
        /// <param name="secureAdvertisedDeviceData">Contains the advertised device data.</param>
        public void OnReadyForCommandsEvent(AdvertisedDeviceData secureAdvertisedDeviceData)
        {
            TaskUtil.FireAndForget(() =>
            {
                Log.Info(LogEnum.XamarinDP09);

                // Ready-for-commands outside Initialize is ignored, including late callbacks after
                // the run has moved on.
                if (CurrentState == SInitialize)
                {
                    secureAdvertisedData = secureAdvertisedDeviceData;
                    Log.Verify(LogEnum.XamarinDP17, secureAdvertisedData);

                    // The notifier is skipped only when both the advertisement and the stored
                    // device state already show ServiceApp.
                    if (secureAdvertisedData.PatientNotifierTriggered &&
                        !ServiceAppStatusPreviouslyIdentified(secureAdvertisedData))
                    {
                        Log.Info(LogEnum.XamarinDP19);

                        // The local notification is shown only in the background; the event is
                        // published in either case.
                        if (configurationServices.IsInBackground)
                        {
                            NotificationFactory.ShowNotification(NotificationFactory.PatientNotifierDelivered, null, false, false);
                        }

                        ServiceUtil.Get<IEvent>().Publish<PatientNotiferTriggeredEvent>();
                        PersistPatientNotifierTriggered();
                    }

                    // If the bluetooth fw is switching in or out of service app state, we
                    // will receive this message in profile execution and can check to see any
                    // change in the device service state after this callback
                    if (secureAdvertisedData.ServiceApp && !deviceServices.ServiceApp)
                    {
                        Log.Info(LogEnum.XamarinDP77);
                    }
                    else if ((deviceServices.ServiceApp && !secureAdvertisedData.ServiceApp))
                    {
                        Log.Info(LogEnum.XamarinDP50);
                    }

                    // Compared before the stored value is overwritten below, so the battery event
                    // fires only on a change.
                    if (secureAdvertisedData.DeviceAtERI != deviceServices.DeviceAtERI)
                    {
                        eventServices.Publish<DeviceBatteryStatusChangedEvent>();
                    }

                    deviceServices.DeviceAtERI = secureAdvertisedData.DeviceAtERI;
                    deviceServices.ServiceApp = secureAdvertisedData.ServiceApp;
                    deviceServices.SaveDeviceInformationAsync();

                    // Completed before the outcome branch, since every branch either finishes the
                    // run or proceeds to the connected phase.
                    CompleteBackgroudSafeTask();

                    // Checked in order: ServiceApp first, then profile 210 with no alert, then
                    // profile 280 with no notifier. Only the last branch goes on to connect and
                    // run scripts.
                    if (secureAdvertisedData.ServiceApp)
                    {
                        // If we receive a ready for commands while the device is in ServiceApp
                        // state, we can consider the profile execution complete.
                        ConsiderSuccessfulServiceAppDetected();
                    }
                    else if (deviceProfile.Id == ProfileType.ScheduledDeviceCheck &&
                        !secureAdvertisedData.RemoteCareAlertTriggered)
                    {
                        Log.Info(LogEnum.XamarinDPB4);
                        DeviceCheckConsideredSuccessful();
                    }
                    else if (deviceProfile.Id == ProfileType.DualPatientNotifier &&
                        !secureAdvertisedData.PatientNotifierTriggered)
                    {
                        Log.Info(LogEnum.XamarinDPB3);

                        // No session record exists on this path, so the reading time is taken now
                        // for the history entry.
                        readingTimestamp = DateTimeOffset.UtcNow;
                        ProfileExecutionConsideredSuccessful(false);
                        OnEvent
                        (
                            E_Successful,
                            ResultCode.Success //Patient Notifier read succeeded OPSEXEPAT-5153
                        );
                    }
                    else
                    {
                        OnEvent(E_Connected);
                    }
                }
            });
        }

        /// <summary>
        /// Invoked when the service detects bonding has completed.
        /// </summary>
        /// <param name="imdIdentityRecord">
        /// The longterm identity record from the bonding, which could be null if our underlying
        /// stack does not have bonding implemented.
        /// </param>
        public void OnBondedEvent(byte[] imdIdentityRecord)
        {
            deviceServices.SaveDeviceInformation();
            ClearRelationshipRefreshCredential();
            SendImdBondingStatusAppLifeEventAsync(imdIdentityRecord, ResultCode.RelationshipRefreshSuccess);
            Log.Verify(LogEnum.XamarinDP5B);
        }

        /// <summary>
        /// Invoked when the BLE service begins to reconnect to the device.
        /// </summary>
        public void OnReconnectingEvent()
        {
            // Paired with OnReconnectedEvent; both act only on iOS.
            StartBackgroundSafeTask();
        }

        /// <summary>
        /// Invoked when the BLE service has reconnected to the device.
        /// </summary>
        public void OnReconnectedEvent()
        {
            CompleteBackgroudSafeTask();
        }

        /// <summary>
        /// Invoked when the link is disconnected.
        /// </summary>
        /// <param name="disconnectReason">Reason for disconnection.</param>
        public void OnDisconnectedEvent(DisconnectReason disconnectReason)
        {
            TaskUtil.FireAndForget(() =>
            {
                // Started first so the app is kept alive on iOS while the disconnect is handled.
                StartBackgroundSafeTask();

                lock (disconnectLock)
                {
                    // Allow early non-transient disconnect during cleanup for CommitWorkflow, we shouldn't
                    // be notified of relationship refresh disconnects.
                    if (disconnectReason != DisconnectReason.CleanupDisconnection)
                    {
                        isDisconnected = true;
                        System.Threading.Monitor.Pulse(disconnectLock);
                    }
                }

                // If we've already reached a state where state machine execution has completed, then
                // just exit.  This could happen for example, when we're in a successful end state already
                // but the service transitions to a disconnected state.
                if (TerminalStates.Contains(CurrentState))
                {
                    Log.Info(LogEnum.XamarinDP5C);
                    return;
                }

                Log.Info(LogEnum.XamarinDP5D, disconnectReason);
                // Aborting lets a blocked workflow Execute or ExecutePostCommit return so the
                // state action can finish.
                workflow?.Abort();
                // Reset to Unknown first. A Normal disconnect, with Bluetooth on or outside
                // Initialize, leaves it Unknown and raises nothing. The run then ends through the
                // workflow result handled in StateAction_ExecuteWorkflow.
                failureReason = DeviceProfileFailureReason.Unknown;

                switch (disconnectReason)
                {
                    case DisconnectReason.Normal:
                        if (!deviceServices.BluetoothEnabled && (CurrentState == SInitialize))
                        {
                            failureReason = DeviceProfileFailureReason.BluetoothNotEnabled;
                        }

                        break;

                    // capture transient failures.
                    case DisconnectReason.Interrupted:
                    case DisconnectReason.CleanupDisconnection:
                        failureReason = DeviceProfileFailureReason.ConnectionInterrupted;
                        break;

                    case DisconnectReason.BlePoweredOff:
                        failureReason = DeviceProfileFailureReason.BluetoothNotEnabled;
                        break;
                    case DisconnectReason.LocationPermissionRequired:
                        failureReason = DeviceProfileFailureReason.LocationPermissionRequired;
                        break;
                    case DisconnectReason.LocationServicesDisabled:
                        failureReason = DeviceProfileFailureReason.LocationServicesDisabled;
                        break;
                    case DisconnectReason.NearbyPermissionRequired:
                        failureReason = DeviceProfileFailureReason.NearbyPermissionRequired;
                        break;

                    case DisconnectReason.MissingBondCredential:
                    case DisconnectReason.RelationshipExpired:
                    case DisconnectReason.BondLost:
                        Log.Info(LogEnum.XamarinDPB2);
                        failureReason = DeviceProfileFailureReason.BondLost;
                        break;
                    case DisconnectReason.RelationshipCredentialInvalid:
                    case DisconnectReason.RelationshipCredentialRevocationPresent:
                    case DisconnectReason.RelationshipCredentialUnverified:
                        // During a relationship refresh, credential errors are reported and the
                        // refresh credential is cleared, so the next run connects with the
                        // relationship key. Outside a refresh they count as a lost bond.
                        if (relationshipRefreshInProgress)
                        {
                            SendImdBondingStatusAppLifeEventAsync(null, ResultCode.RelationshipCredentialInvalid);
                            ClearRelationshipRefreshCredential();
                            failureReason = DeviceProfileFailureReason.RelationshipCredentialInvalid;
                        }
                        else
                        {
                            failureReason = DeviceProfileFailureReason.BondLost;
                        }

                        break;
                    case DisconnectReason.RelationshipResumptionCredentialExpired:
                        if (relationshipRefreshInProgress)
                        {
                            SendImdBondingStatusAppLifeEventAsync(null, ResultCode.RelationshipCredentialExpired);
                            ClearRelationshipRefreshCredential();
                            failureReason = DeviceProfileFailureReason.RelationshipCredentialExpired;
                        }
                        else
                        {
                            failureReason = DeviceProfileFailureReason.BondLost;
                        }

                        break;

                    // A user cancel after Initialize ends in Failed with reason Canceled.
                    case DisconnectReason.UserCanceled:
                        failureReason = DeviceProfileFailureReason.Canceled;
                        break;
                    // Any other disconnect reason becomes ConnectionError.
                    default:
                        failureReason = DeviceProfileFailureReason.ConnectionError;
                        break;
                }

                if (failureReason != DeviceProfileFailureReason.Unknown)
                {
                    OnEvent(E_Failed, failureReason);
                }
            });
        }

        /// <summary>
        /// Invoked when the cancel button is pressed in the header.
        /// </summary>
        public void OnCancelEvent()
        {
            TaskUtil.FireAndForget(() =>
            {
                Log.Info(LogEnum.XamarinDP5E);
                // Disconnects before raising E_Canceled.
                Disconnect(DisconnectReason.UserCanceled);
                OnEvent(E_Canceled);
            });
        }

        #endregion

        #region Private methods

        private void SubscribeToEvents()
        {
            Log.Debug(LogEnum.XamarinDP84);
            eventServices.Subscribe<ReadyForCommandsEvent, AdvertisedDeviceData>(OnReadyForCommandsEvent);
            eventServices.Subscribe<BondedEvent, byte[]>(OnBondedEvent);
            eventServices.Subscribe<ReconnectingEvent>(OnReconnectingEvent);
            eventServices.Subscribe<ReconnectedEvent>(OnReconnectedEvent);
            eventServices.Subscribe<CancelEvent>(OnCancelEvent);
            eventServices.Subscribe<DisconnectedEvent, DisconnectReason>(OnDisconnectedEvent);
        }

        private void UnsubscribeFromEvents()
        {
            Log.Debug(LogEnum.XamarinDP85);
            eventServices.Unsubscribe<ReadyForCommandsEvent, AdvertisedDeviceData>(OnReadyForCommandsEvent);
            eventServices.Unsubscribe<BondedEvent, byte[]>(OnBondedEvent);
            eventServices.Unsubscribe<ReconnectingEvent>(OnReconnectingEvent);
            eventServices.Unsubscribe<ReconnectedEvent>(OnReconnectedEvent);
            eventServices.Unsubscribe<CancelEvent>(OnCancelEvent);
            eventServices.Unsubscribe<DisconnectedEvent, DisconnectReason>(OnDisconnectedEvent);
            eventServices.Unsubscribe<DeviceDiscoveredEvent, DevicedDiscoveredArgs>(OnDeviceDiscoveredEvent);
        }

        private void StartForegroundScanTimer()
        {
            foregroundScanTimeoutTimer = new Timer();
            foregroundScanTimeoutTimer.AutoReset = false;
            // The scan timeout setting is in seconds; for example, 30 becomes 30000 ms. With
            // AutoReset false the timer fires once.
            foregroundScanTimeoutTimer.Interval = TimeSpan.FromSeconds(
                pimServices.GetProfile<SystemProfile>(ProfileType.System).ForegroundDeviceScanTimeout).TotalMilliseconds;
            foregroundScanTimeoutTimer.Elapsed += (sender, e) =>
            {
                Log.Error(LogEnum.XamarinDP6A);
                OnEvent(E_Failed, DeviceProfileFailureReason.ForegroundScanTimeout);
            };

            foregroundScanTimeoutTimer.Start();
        }

        private void EvaluateAdvertisedDeviceData(AdvertisedDeviceData advertisedDeviceData)
        {
            nonSecureAdvertisedData = advertisedDeviceData;

            // Profile 210 with no alert succeeds here, before exclusion criteria are checked and
            // without connecting.
            if (deviceProfile.Id == ProfileType.ScheduledDeviceCheck && !nonSecureAdvertisedData.RemoteCareAlertTriggered)
            {
                DeviceCheckConsideredSuccessful();
                return;
            }

            // Make sure the device interaction is allowed
            ExclusionCriteriaResult exclusionCriteriaResult =
                pimServices.EvaluateExclusionCriteria(deviceProfile, deviceProfileParams.UserInitiated);

            Log.Info(LogEnum.XamarinDP0C, exclusionCriteriaResult);

            // Log RC cooldown for investigation.
            if (deviceProfile.Id == ProfileType.ScheduledDeviceCheck)
            {
                Log.Info(LogEnum.XamarinDPC1);
            }

            if (exclusionCriteriaResult == ExclusionCriteriaResult.Success)
            {
                // De-enrolled devices will not have a relationship key but are still considered drop in ready.
                string secureConnectionPublicKey = deviceServices.RelationshipKey;
                Log.Info(LogEnum.XamarinDP5F, !string.IsNullOrEmpty(secureConnectionPublicKey));

                // A missing relationship key fails with ConnectionError without connecting.
                if (!string.IsNullOrEmpty(secureConnectionPublicKey))
                {
                    // Started before the credential checks, so the session timer and the iOS
                    // background task are already running if those checks fail.
                    StartBleSession();

                    ConnectionConfiguration connectionConfiguration = null;
                    Log.Info(LogEnum.XamarinDPA4);

                    ISecurity securityServices = ServiceUtil.Get<ISecurity>();
                    string identityRecordIdentifier = ServiceUtil.Get<IConfigurationManager>()
                        .GetConfigurations().PatientAppIdentityRecordIdentifier;
                    string identityRecord = securityServices.RetrieveCertificate("AliasPatientAppIdentityRecord")
                        ?.Base64UrlSafeDecode()?.Utf8Decode();
                    // A null credential fails the run with Unknown and no connection is attempted.
                    byte[] credential = CredentialExtractor.ExtractCredential(identityRecordIdentifier, identityRecord);

                    string relationshipRefreshCredential = Repository.Get<IAppDAO>().AppData.RelationshipRefreshCredential;

                    if (credential != null)
                    {
                        Log.Info(LogEnum.XamarinDPAF, credential.Base64Encode());
                        // Without a refresh credential, the connection uses the relationship key.
                        // With one, it uses the refresh credential and the app EC private key
                        // instead, and marks a refresh in progress.
                        if (relationshipRefreshCredential == null)
                        {
                            // The profile timeout is in seconds and the connection takes
                            // milliseconds; for example, 120 becomes 120000.
                            connectionConfiguration = new ConnectionConfiguration(
                                deviceProfile.BLESessionTimeout * 1000,
                                Repository.Get<IRemoteConfigDAO>().RemoteConfigData.BleConfigParams.ReconnectTimeout,
                                credential,
                                secureConnectionPublicKey.Base64Decode(),
                                null,
                                null);
                        }
                        else
                        {
                            Log.Verify(LogEnum.XamarinDPC2);
                            relationshipRefreshInProgress = true;
                            connectionConfiguration = new ConnectionConfiguration(
                                deviceProfile.BLESessionTimeout * 1000,
                                Repository.Get<IRemoteConfigDAO>().RemoteConfigData.BleConfigParams.ReconnectTimeout,
                                credential,
                                null,
                                relationshipRefreshCredential.Base64Decode(),
                                ServiceUtil.Get<ISecurity>().EcPrivateKey("AliasAppEcKeyPair")
                                );
                        }
                    }
                    else
                    {
                        Log.Info(LogEnum.XamarinDPA5);

                        OnEvent(E_Failed, DeviceProfileFailureReason.Unknown);
                    }

                    if (connectionConfiguration != null)
                    {
                        deviceServices.Connect(connectionConfiguration);
                    }
                }
                else
                {
                    OnEvent(E_Failed, DeviceProfileFailureReason.ConnectionError);
                }
            }
            else if (exclusionCriteriaResult == ExclusionCriteriaResult.UploadQueueDepth)
            {
                OnEvent(E_Failed, DeviceProfileFailureReason.MaxUploadQueueDepthReached);
            }
            else if (exclusionCriteriaResult == ExclusionCriteriaResult.BackgroundConnectionAttempts)
            {
                OnEvent(E_Failed, DeviceProfileFailureReason.BackgroundConnectionAttempts);
            }
            else
            {
                Log.Error(LogEnum.XamarinDP08, exclusionCriteriaResult);
                OnEvent(E_Failed, DeviceProfileFailureReason.Unknown);
            }
        }

        /// <summary>
        /// Initializes the timeout timer if this is the 'First Profile Execution'
        /// </summary>
        private void StartBleSession()
        {
            int bleSessionTimeout = deviceProfile.BLESessionTimeout;
            Log.Info(LogEnum.XamarinDP0D, bleSessionTimeout);

            bleSessionStopwatch = Stopwatch.StartNew();

            StartBackgroundSafeTask();

            bleSessionTimeoutTimer = new Timer();
            bleSessionTimeoutTimer.AutoReset = false;
            bleSessionTimeoutTimer.Interval = TimeSpan.FromSeconds(bleSessionTimeout).TotalMilliseconds;
            bleSessionTimeoutTimer.Elapsed += (sender, e) =>
            {
                // Timeout during discovery, connection or script execution fails the run. During
                // commit, post-commit scripts or upload it only ends the BLE session.
                if (CurrentState == SInitialize || CurrentState == SConnected || CurrentState == SExecuteWorkflow)
                {
                    Log.Error(LogEnum.XamarinDP6B);

                    // The reason is set before aborting so that the blocked workflow result does
                    // not raise a second failure. This branch covers only the phases before
                    // commit; later phases just end the session.
                    failureReason = DeviceProfileFailureReason.BleSessionTimeout;
                    workflow?.Abort();
                    OnEvent(E_Failed, DeviceProfileFailureReason.BleSessionTimeout);
                }
                else
                {
                    Log.Error(LogEnum.XamarinDP6C);
                    EndBleSession();
                }
            };

            bleSessionTimeoutTimer.Start();
        }

        /// <summary>
        /// Invoked when the session seen by BT-FW ends
        /// </summary>
        private void EndBleSession()
        {
            // A null stopwatch means no BLE session is open or it has already ended, which makes
            // repeated calls no-ops.
            if (bleSessionStopwatch != null)
            {
                Log.Verify(LogEnum.XamarinDP91);

                bleSessionTimeoutTimer?.Stop();
                bleSessionStopwatch.Stop();

                // Taking the lock here since onDisconnected's could be noncritical leaves for example
                // when we have already complete executing the device profile.
                lock (disconnectLock)
                {
                    // Do not disconnect if already invalidated.
                    if (!isDisconnected)
                    {
                        Disconnect(DisconnectReason.Normal);
                    }
                }

                Log.Info(LogEnum.XamarinDP0E, bleSessionStopwatch.Elapsed.TotalSeconds);
                // Cleared before waiting. Later EndBleSession calls, for example from
                // ProfileExecutionCompleted, then skip the disconnect and the wait.
                bleSessionStopwatch = null;
                // Blocks for up to 20 seconds until a disconnect other than CleanupDisconnection
                // is seen.
                WaitForDisconnect();
            }
            else
            {
                Log.Debug(LogEnum.XamarinDP92);
            }
        }

        /// <summary>
        /// Invoked to pass a request to disconnect to the device.
        /// </summary>
        /// <param name="disconnectReason">Reason for disconnection.</param>
        private void Disconnect(DisconnectReason disconnectReason)
        {
            deviceServices.Disconnect(disconnectReason);
        }

        /// <summary>
        /// Invokes the ExecuteWorkflow method of a workflow.
        /// </summary>
        /// <returns>The result of the workflow execution.</returns>
        private WorkflowResult ExecuteWorkflow()
        {
            Log.Verify(LogEnum.XamarinDP83);

            // Stays LoadingError when a ScriptLoadingException is caught.
            WorkflowResult workflowResult = WorkflowResult.LoadingError;

            BleConfigParams bleConfigParams =
                Repository.Get<IRemoteConfigDAO>().RemoteConfigData.BleConfigParams;

            // Without a channel the scripts are not run and the result is ExecutionError.
            if (deviceServices.Channel != null)
            {
                string bleSessionConfirmation =
                    Repository.Get<IRemoteConfigDAO>().RemoteConfigData.BleSessionConfirmation?.Payload;
                try
                {
                    // A workflow passed to the constructor is reused; otherwise one is created on
                    // the first call.
                    if (workflow == null)
                    {
                        workflow = new Workflow(deviceServices.Channel, bleConfigParams, bleSessionConfirmation, false);
                    }

                    workflowResult = workflow.Execute(deviceInteractionScripts);
                }
                catch (ScriptLoadingException slex)
                {
                    Log.Error(LogEnum.XamarinDP7A, slex);
                }
                catch (Exception ex)
                {
                    Log.Error(LogEnum.XamarinDP7B, ex);
                    workflowResult = WorkflowResult.ExecutionError;
                }
            }
            else
            {
                workflowResult = WorkflowResult.ExecutionError;
                Log.Error(LogEnum.XamarinDP0F);
            }

            return workflowResult;
        }

        /// <summary>
        /// Retrieve the uploaded device interaction scripts for the current workflow.
        /// </summary>
        /// <returns>Device interaction scripts.</returns>
        private IEnumerable<DeviceInteractionScript> RetrieveDeviceInteractionScripts()
        {
            Log.Info(LogEnum.XamarinDP0A);

            string sequenceName = deviceProfile.ScriptToExecute?.SequenceName;

            if (sequenceName != null)
            {
                return pimServices.GetScriptsForSequence(sequenceName);
            }

            Log.Error(LogEnum.XamarinDP7E, deviceProfile.Name);
            return null;
        }

        /// <summary>
        /// Invoked when the device profile execution is successful.
        /// </summary>
        /// <param name="payloadCreated">When true, the device profile execution generated a payload.</param>
        private void ProfileExecutionConsideredSuccessful(bool payloadCreated)
        {
            RecordHistoryEntry(payloadCreated);
            pimServices.ProfileExecutionSuccessful(deviceProfile, payloadCreated);
            Log.Verify(LogEnum.XamarinDP56, deviceProfile.Name);
        }

        /// <summary>
        /// Save a History entry to local storage of Patient App and also record it in cloud
        /// </summary>
        /// <param name="payloadCreated">When true, the reading was successful.</param>
        private void RecordHistoryEntry(bool payloadCreated)
        {
            // Only save history entries for workflow Id values supported in History
            if (deviceProfile.Id == ProfileType.ScheduledFollowUp || deviceProfile.Id == ProfileType.PatientInitiatedFollowUp)
            {
                // A queued record keeps the entry pending until it is uploaded.
                HistoryStatus historyStatus = payloadCreated ? HistoryStatus.Pending : HistoryStatus.Successful;
                IHistoryEntry historyEntry = Repository
                    .Get<IHistoryDAO>().Add(deviceProfile.Id, readingTimestamp, historyStatus);

                // The local entry is saved synchronously; only the cloud copy is sent on another
                // task.
                TaskUtil.FireAndForget(() =>
                {
                    var payload = new HistoryTransmission
                    {
                        HistoryEntry = (HistoryEntry)historyEntry
                    };

                    return ServiceUtil.Get<ICloud>().EnqueueAndSend(payload);
                });
            }
        }

        /// <summary>
        /// Creates the content for the STATUS data file.
        /// </summary>
        /// <returns>Contents of the STATUS data file.</returns>
        private string CreateStatus()
        {
            IPhoneData deviceProperties = Repository.Get<IPhoneDAO>().CurrentPhoneData;

            var status = new StatusData
            {
                ObjectId = 510,
                WorkflowId = deviceProfile.Id,
                WorkflowContentVersion = deviceProfile.ContentVersion,
                WorkflowTransactionId = deviceProfile.WorkflowTransactionId.ToString(CultureInfo.InvariantCulture),
                UploadPayloadLabel = deviceProfile.UploadPayloadLabel,
                PatientAppVersion = deviceProperties.AppVer,
                PatientAppModel = deviceProperties.AppModel,
                HardwarePlatform = $"{deviceProperties.Make} {deviceProperties.Model}",
                MobileOSVersion = $"{deviceProperties.Os} {deviceProperties.OsVer}",
                ClearingStatus = workflow.Cleared,
                DimScriptsExecutionStatus = workflow.DimScriptsExecutionStatus,
                AutoTimeEnabled = configurationServices.AutoTimeSetting()
            };

            return status.ToString();
        }

        /// <summary>
        /// Send Workflow Status ALE to the cloud after execution of the profile in Patient App
        /// </summary>
        /// <param name="resultCode">Status of profile execution</param>
        /// <param name="performanceData">Tx power and Rssi used during profile execution</param>
        /// <param name="uniqueIdforWorkflow">Unique Id to map Workflow Status ALE and Workflow Monitor ALE</param>
        private void SendWorkflowStatusAppLifeEvent(ResultCode resultCode, PerformanceData performanceData,
            string uniqueIdforWorkflow)
        {
            ICloud cloudServices = ServiceUtil.Get<ICloud>();
            byte? nonSecureAdvByte = nonSecureAdvertisedData != null ? nonSecureAdvertisedData.RawByteValue : (byte?)null;
            byte? secureAdvByte = secureAdvertisedData != null ? secureAdvertisedData.RawByteValue : (byte?)null;
            long? sessionStartTime = null;
            long? sessionEndTime = null;
            var receivedBytes = 0;

            if (performanceData != null)
            {
                // -1 means the time was not recorded, and it is sent as null.
                if (performanceData.SessionStartTime != -1)
                {
                    sessionStartTime = performanceData.SessionStartTime;
                }

                if (performanceData.SessionEndTime != -1)
                {
                    sessionEndTime = performanceData.SessionEndTime;
                }

                receivedBytes = performanceData.TotalBytesRead;
            }

            var workflowStatus = new WorkflowStatus
            {
                primarykey = uniqueIdforWorkflow,
                StartBleTime = sessionStartTime,
                EndBleTime = sessionEndTime,
                WorkflowId = deviceProfile.Id,
                ContentVersion = deviceProfile.ContentVersion,
                DimVersion = deviceServices.DimVersion,
                RecordId = finalSessionRecordId ?? committedSessionRecordId,
                AppVersion = configurationServices.ApplicationVersionString,
                OsUptime = (systemMonitor.SystemUptime),
                NonSecureAdvByte = nonSecureAdvByte?.AsHexString(true),
                SecureAdvByte = secureAdvByte?.AsHexString(true),
                NumBytesReceived = receivedBytes,
                ResultCode = resultCode
            };

            Log.Verify(LogEnum.XamarinDPA0, workflowStatus.Type, workflowStatus.AppTime, workflowStatus.WorkflowId);
            TaskUtil.FireAndForget(() =>
            {
                return cloudServices.EnqueueAndSend(workflowStatus);
            });
        }

        /// <summary>
        /// Send Workflow Monitor ALE to cloud after execution of the profile in Patient App
        /// </summary>
        /// <param name="performanceData">Tx power and Rssi used during profile execution</param>
        /// <param name="uniqueIdforWorkflow">Unique Id to map Workflow Status ALE and Workflow Monitor ALE</param>
        private void SendWorkflowMonitorAppLifeEventAsync(PerformanceData performanceData,
            string uniqueIdforWorkflow)
        {
            ICloud cloudServices = ServiceUtil.Get<ICloud>();

            NetworkType activeConnectivityProvider = NetworkType.None;

            // Wi-Fi takes precedence over cellular; with neither active the mode is Unknown.
            if (ServiceUtil.Get<IConfiguration>().IsWifiActive)
            {
                activeConnectivityProvider = NetworkType.Wifi;
            }
            else if (ServiceUtil.Get<IConfiguration>().IsCellularActive)
            {
                activeConnectivityProvider = NetworkType.Cellular;
            }

            var workflowMonitor = new WorkflowMonitor
            {
                WorkflowId = deviceProfile.Id,
                WorkflowStatusForeignkey = uniqueIdforWorkflow,
                ConnectivityMode = activeConnectivityProvider.ToString()
            };
            if (performanceData != null)
            {
                // discoveryDuration is null when advertised data came with the parameters and no
                // scan ran.
                workflowMonitor.BlePerformance = new BlePerformance(performanceData, discoveryDuration);
            }

            TaskUtil.FireAndForget(() =>
            {
                return cloudServices.EnqueueAndSend(workflowMonitor);
            });
        }

        /// <summary>
        /// Create SystemMonitorData ALE asynchronously to send to cloud
        /// when device profile execution is completed,
        /// share network usage based on platform
        /// share IMD DAO data as a string
        /// share PM DAO data as a string
        /// </summary>
        private void SendSystemMonitorDataAppLifeEventAsync()
        {
            ICloud cloudServices = ServiceUtil.Get<ICloud>();
            IConfiguration configuration = ServiceUtil.Get<IConfiguration>();
            ISystemMonitor systemMonitor = ServiceUtil.Get<ISystemMonitor>();
            // Network Usage Data is not available in iOS
            NetworkUsage networkUsage = null;

            // Network usage is read only on Android; elsewhere all four usage fields are 0.
            if (configuration.IsAndroid)
            {
                networkUsage = systemMonitor.NetworkDataConsumption;

                Log.Info(LogEnum.XamarinDP9E, networkUsage.CellularUsagePast24Hours,
                    networkUsage.WifiUsagePast24Hours);
                Log.Info(LogEnum.XamarinDPA3, networkUsage.CellularUsagePastWeek, networkUsage.WifiUsagePastWeek);
            }

            IAppDAO appDAO = Repository.Get<IAppDAO>();

            double docDirectorySize = systemMonitor.DocumentDirectorySize;
            // Bytes to decimal megabytes, rounded to 2 places; for example, 1234567890 bytes
            // becomes 1234.57.
            double availableDiskSpace = Math.Round((systemMonitor.AvailableStorageSize / 1000000d), 2); // MB

            Log.Info(LogEnum.XamarinDP9C, docDirectorySize, availableDiskSpace);

            var systemMonitorDataALE = new SystemMonitorData
            {
                CellularDataUsageWeek = (networkUsage == null) ? 0 : networkUsage.CellularUsagePastWeek,
                CellularDataUsage24Hours = (networkUsage == null) ? 0 : networkUsage.CellularUsagePast24Hours,
                WifiDataUsageWeek = (networkUsage == null) ? 0 : networkUsage.WifiUsagePastWeek,
                WifiDataUsage24Hours = (networkUsage == null) ? 0 : networkUsage.WifiUsagePast24Hours,
                DocumentDirectorySize = docDirectorySize,
                AvailableDiskSpace = availableDiskSpace,
                AppForegroundedTimestamps = new List<long>(appDAO.AppData.AppForegroundedTimestamps),
                AppBackgroundedTimestamps = new List<long>(appDAO.AppData.AppBackgroundedTimestamps)
            };

            bool? syncDAO = Repository.Get<IRemoteConfigDAO>().RemoteConfigData?.SyncDAO;

            // Retrieve DAO date only if DAO sync is enabled.
            if (syncDAO ?? false)
            {
                systemMonitorDataALE.DaoData = GetDaoData();
            }

            TaskUtil.FireAndForget(() =>
            {
                return cloudServices.EnqueueAndSend(systemMonitorDataALE);
            });

            // Clear the foreground and background timestamps after every
            // device profile execution and save the DAO, to prevent
            // duplicate data being sent in the SystemMonitorData ALE
            // in the next device profile execution.
            appDAO.AppData.AppForegroundedTimestamps.Clear();
            appDAO.AppData.AppBackgroundedTimestamps.Clear();
            appDAO.Save();
        }

        private void SendImdBondingStatusAppLifeEventAsync(byte[] imdIdentityRecord, ResultCode resultCode)
        {
            var imdBondingStatus = new ImdBondingStatus
            {
                AppVersion = Repository.Get<IPhoneDAO>().CurrentPhoneData.AppVer,
                DimVersion = deviceServices.DimVersion ?? "n/a",
                AbbreviatedModelNumber = deviceServices.ModelNumber,
                SignedIMDPublicKey = imdIdentityRecord?.Base64UrlSafeEncode(),
                ResultCode = resultCode
            };
            TaskUtil.FireAndForget(
                () => ServiceUtil.Get<ICloud>().EnqueueAndSend(imdBondingStatus)
            );
        }

        /// <summary>
        /// Attempts to start a background-safe 'task'.  PA must be in the foreground to start
        /// any background safe tasks, the implementation platform specific tasks must complete
        /// prior to receiving a suspend.  The task started usually represents a synchronous
        /// process that we've identified as holding up suspension.
        /// </summary>
        private void StartBackgroundSafeTask()
        {
            // Only iOS uses background-safe tasks; on other platforms the start and complete calls
            // do nothing.
            if (configurationServices.IsiOS)
            {
                lock (backgroundTaskLock)
                {
                    // At most one background-safe task runs at a time.
                    if (backgroundSafeTaskCompletionSource == null)
                    {
                        Log.Info(LogEnum.XamarinDP94);
                        backgroundSafeTaskCompletionSource = new TaskCompletionSource<bool>();
                        ServiceUtil.Get<IBackground>().PerformBackgroundSafeTask(() =>
                        {
                            // Blocks the platform background task until CompleteBackgroudSafeTask
                            // sets the result. The field is then cleared so a later start can
                            // create a new task.
                            Task.WaitAll(backgroundSafeTaskCompletionSource.Task);

                            lock (backgroundTaskLock)
                            {
                                backgroundSafeTaskCompletionSource = null;
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Completes a background safe task
        /// </summary>
        private void CompleteBackgroudSafeTask()
        {
            if (configurationServices.IsiOS)
            {
                lock (backgroundTaskLock)
                {
                    if (backgroundSafeTaskCompletionSource != null)
                    {
                        Log.Info(LogEnum.XamarinDP95);
                        // TrySetResult makes repeated completes harmless. The field stays set
                        // until the task body clears it, so a start call in between does not open
                        // a second task.
                        backgroundSafeTaskCompletionSource.TrySetResult(true);
                    }
                }
            }
        }

        /// <summary>
        /// Performs wrap-up actions to consider the end of the profile execution.
        /// </summary>
        private void ProfileExecutionCompleted()
        {
            // Can block for up to 20 seconds waiting for the disconnect.
            EndBleSession();

            foregroundScanTimeoutTimer?.Stop();
            bleSessionTimeoutTimer?.Stop();

            pimServices.ExecutionInProgress = false;

            // Prevent completion of profile execution twice.
            updatedExecutionInProgress = true;

            NotificationFactory.CancelNotification(NotificationFactory.KeepAppInForeground);

            ServiceUtil.Get<ICloud>().CheckStorageSpaceAndCleanUpIfNeeded();
        }

        /// <summary>
        /// Generates the session record that will be uploaded.
        /// </summary>
        /// <param name="includeAllSnapshots">Indicates whether or not to include all snapshots if our current
        /// context is one that was unsuccesful.</param>
        /// <returns>The newly created session record.</returns>
        private NgqSessionRecord GenerateSessionRecord(bool includeAllSnapshots)
        {
            try
            {
                // Aggregate throws on an empty script list, and that exception, like any other
                // here, makes the method return null. Two scripts join as "json1\njson2".
                var sessionRecord = new NgqSessionRecord
                {
                    SessionData = workflow.SessionData,
                    RawDeviceData = workflow.GetRawDeviceData(includeAllSnapshots),
                    DeviceInteractionScripts = workflow.DeviceInteractionScripts.Select(script =>
                        JObject.FromObject(script).ToString()).Aggregate((scripts, script) => scripts + "\n" + script),
                    Status = CreateStatus()
                };

                // A failed zip also yields null, which callers map to PayloadGenerationError.
                if (sessionRecord.CreateAndZip())
                {
                    Log.Info(LogEnum.XamarinDPA1, sessionRecord);
                    return sessionRecord;
                }
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.XamarinDPA7, e);
            }

            return null;
        }

        /// <summary>
        /// Makes sure we have a mechanism in place to detect when the device is in range.
        /// For processes where background execution is required, the bluetooth session
        /// can be started immediately allowing the bluetooth service to reconnect to the device
        /// until the session ends.
        /// Also performing this check within a timer since it could take PA some time to start the session.
        /// </summary>
        private void EnsureBluetoothSessionStarted()
        {
            if (!deviceServices.InService)
            {
                string securityPublicKey =
                    ServiceUtil.Get<ISecurity>().RetrieveCertificate("AliasMerlinDotNetAuthPublicKey");
                BleConfigParams bleConfigParams =
                    Repository.Get<IRemoteConfigDAO>().RemoteConfigData.BleConfigParams;

                deviceServices.StartBluetoothSession(securityPublicKey, bleConfigParams);
            }

            // Perform a check to see if our state has changed in the event that we do not receive
            // the callback.
            startBluetoothSessionTimer = new Timer(
                TimeSpan.FromSeconds(5)
                    .TotalMilliseconds
            );
            startBluetoothSessionTimer.AutoReset = false;
            startBluetoothSessionTimer.Elapsed += CheckSessionStatus;
            startBluetoothSessionTimer.Start();
        }

        /// <summary>
        /// Determines whether or not we need to fail the profile with an invalid state exception.
        /// Performs another check to ensure that the session has not been started within the timeout.
        /// </summary>
        private void CheckSessionStatus(object sender, ElapsedEventArgs args)
        {
            // Fails only if the run is still initializing and the Bluetooth session has not
            // started by the time the check fires.
            if (CurrentState == SInitialize && !deviceServices.InService)
            {
                Log.Info(LogEnum.XamarinDPD8);
                if (!deviceServices.BluetoothEnabled)
                {
                    OnEvent(E_Failed, DeviceProfileFailureReason.BluetoothNotEnabled);
                }
                else
                {
                    OnEvent(E_Failed, DeviceProfileFailureReason.ConnectionError);
                }
            }
        }

        /// <summary>
        /// Persist the local patient app data to indicate that the patient notifier has been triggered.
        /// </summary>
        private void PersistPatientNotifierTriggered()
        {
            IAppDAO appDataDAO = Repository.Get<IAppDAO>();
            appDataDAO.AppData.PatientNotifierTriggered = true;
            appDataDAO.SaveAsync();
        }

        /// <summary>
        /// Determines whether or not the service detected was previously identified.
        /// </summary>
        /// <param name="advertisedDeviceData">Contains the advertised device data and any flags.</param>
        /// <returns>True if the service app status has been recognized.</returns>
        private bool ServiceAppStatusPreviouslyIdentified(AdvertisedDeviceData advertisedDeviceData)
        {
            // True only when both the advertisement and the stored device state show ServiceApp.
            return advertisedDeviceData.ServiceApp && deviceServices.ServiceApp;
        }

        /// <summary>
        /// Considers the device check profile execution as succeeded.
        /// </summary>
        private void DeviceCheckConsideredSuccessful()
        {
            Log.Verify(LogEnum.XamarinDPAB);
            ProfileExecutionConsideredSuccessful(false);
            OnEvent(E_Successful);
        }

        /// <summary>
        /// Considers the profile execution as successful once we identify that the device should
        /// be considered expanded.
        /// </summary>
        private void ConsiderSuccessfulServiceAppDetected()
        {
            readingTimestamp = DateTimeOffset.UtcNow;
            ProfileExecutionConsideredSuccessful(false);
            OnEvent(E_Successful, ResultCode.ServiceAppState);
        }

        /// <summary>
        /// Waits until we receive the disconnected event or we reach the 20 second timeout.
        /// </summary>
        private void WaitForDisconnect()
        {
            Log.Debug(LogEnum.XamarinDP98);
            lock (disconnectLock)
            {
                // The flag is checked and waited on under the same lock that Pulse needs. A
                // disconnect that lands between the check and the wait therefore cannot be missed.
                // Wait returns false after the 20-second timeout.
                if (isDisconnected)
                {
                    Log.Debug(LogEnum.XamarinDP99);
                }
                else
                {
                    // Setting the timeout to 20 seconds to be safe vs the old 10 second value we were using. This is
                    // used in unexpected cases so it shouldn't have a negative impact.
                    if (System.Threading.Monitor.Wait(disconnectLock, TimeSpan.FromSeconds(20)))
                    {
                        Log.Debug(LogEnum.XamarinDP9A);
                    }
                    else
                    {
                        Log.Debug(LogEnum.XamarinDP9B);
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves data-access-object data as a string.
        /// </summary>
        /// <returns>A string containing all data-access-object data.</returns>
        private string GetDaoData()
        {
            IPhoneData phoneData = Repository.Get<IPhoneDAO>().CurrentPhoneData;
            IPhoneData prevPhoneData = Repository.Get<IPhoneDAO>().PreviousPhoneData;
            IAzureData azureData = Repository.Get<IAzureDAO>().AzureData;
            IRemoteConfigData remoteConfigData = Repository.Get<IRemoteConfigDAO>().RemoteConfigData;
            IAppData appData = Repository.Get<IAppDAO>().AppData;
            IDeviceData deviceData = Repository.Get<IDeviceDAO>().DeviceData;
            ISystemData systemData = Repository.Get<ISystemDAO>().SystemData;
            ISetupData setupData = Repository.Get<ISetupDAO>().SetupData;
            IPimData pimData = Repository.Get<IPimDAO>().PimData;
            string profileData = Repository.Get<IProfileDAO>().ToString();
            string historyData = Repository.Get<IHistoryDAO>().ToString();
            string pimEventsData = Repository.Get<IPIMEventDAO>().ToString();

            // An anonymous type's ToString lists each member as "name = value" using the values'
            // own ToString.
            string daoReport = new
            {
                phoneData, prevPhoneData, azureData, remoteConfigData, appData, pimData, deviceData,
                setupData, systemData, profileData, pimEventsData, historyData
            }.ToString();

            Log.Debug(LogEnum.XamarinDP7C, daoReport.Length);

            byte[] daoReportBytes = null;
            byte[] zipEntryBytes = null;

            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    // leaveOpen is true so the memory stream is still usable after the archive is
                    // disposed. The archive writes its central directory only on dispose, so
                    // ToArray must run after this block.
                    using (var zipArchive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
                    {
                        if (!string.IsNullOrEmpty(daoReport))
                        {
                            // BinaryWriter.Write on a byte array writes the raw bytes with no
                            // length prefix.
                            zipEntryBytes = daoReport.Utf8Encode();
                            using (Stream entryStream =
                                zipArchive.CreateEntry("daoZipEntry", CompressionLevel.Optimal).Open())
                            using (var binWriter = new BinaryWriter(entryStream, new UTF8Encoding(false)))
                                binWriter.Write(zipEntryBytes);
                        }
                    }

                    daoReportBytes = memoryStream.ToArray();
                    Log.Info(LogEnum.XamarinDP7D, zipEntryBytes?.Length, daoReportBytes?.Length);
                }
            }
            catch (IOException ioex)
            {
                Log.Error(LogEnum.XamarinDP7F, ioex);
            }

            byte[] encryptedResult = ServiceUtil.Get<ISecurity>().AesEncrypt(KeyStorage.App,
                "AliasAesExternal", daoReportBytes).EncryptedBytes;

            // A null encryption result yields a null string.
            return encryptedResult?.Base64Encode();
        }

        /// <summary>
        /// Clear the relationship refresh credential from patient app data.
        /// </summary>
        private void ClearRelationshipRefreshCredential()
        {
            IAppDAO appDataDAO = Repository.Get<IAppDAO>();
            appDataDAO.AppData.RelationshipRefreshCredential = null;
            // -1 is the cleared value for the timestamp.
            appDataDAO.AppData.RelationshipRefreshCredentialTs = -1;
            appDataDAO.Save();
            Log.Verify(LogEnum.XamarinDP9D);
        }

        #endregion
    }
}

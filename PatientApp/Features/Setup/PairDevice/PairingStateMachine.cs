/*
 * Runs one attempt to pair the phone with an IMD as a state machine: start a Bluetooth session,
 * check the discovered device's model, bond (with an optional passkey step), disconnect, then wait
 * for cloud profiles and scripts before marking the app paired. Device, cloud and platform events
 * reach the public handlers through the event service, and the handlers turn them into
 * state-machine events with OnEvent; each state's action then carries out that state's side
 * effects. Bonding advances only after both the bonded and ready-for-commands callbacks arrive,
 * and profile retrieval completes only after both profile and script updates arrive, so shared
 * flags record each half. A one-shot timer started in the constructor fails the attempt when it
 * fires, and a background loop keeps retrying the success bonding-status message until it is sent
 * or cancelled. ExecutionCompleted detaches the handlers, and Dispose releases the timer and token
 * source and may upload logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Prism.Events;
using Cytebex.Config;
using Cytebex.Services;
using Cytebex.Services.IMD;
using Cytebex.Services.IMD.Communication;
using Cytebex.Services.IMD.Data;
using Cytebex.Services.Platform.Common;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Common.StateMachine;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Security;
using PatientApp.Cloud;
using PatientApp.Cloud.IoTHubMessages;
using PatientApp.Data;
using PatientApp.Data.Objects;
using PatientApp.Features.Base;
using PatientApp.Features.Setup;
using PatientApp.Features.Shared;
using PatientApp.PIM;
using PatientApp.PIM.Data;
using PatientApp.Utilities;

namespace PatientApp.Features.Setup.PairDevice
{
    /// <summary>
    /// Transitions run StartPairing, PairingInProgress, optional PasskeyEntry, PerformBleSelfTest,
    /// RetrievePatientProfiles, then PairingSuccessful; every non-terminal state can also move to
    /// PairingFailed.
    /// </summary>
    public class PairingStateMachine : BaseStateMachine
    {
        /// <summary>
        /// An update with fewer profiles is only logged, and the machine keeps waiting for another
        /// update; e.g. an update with 3 profiles does not complete the sync, and one with 4 does.
        /// </summary>
        private const int MinimumRequiredPairingProfileCount = 4;

        // Unique flag for each async callback so we know when both events required
        // for bonding are done
        private bool connectedCallbackReceived = false;
        /// <summary>
        /// Both flags are read and written only under flagLock so CheckBondingComplete sees them as
        /// a consistent pair; nothing in this class resets them once set.
        /// </summary>
        private bool bondedCallbackReceived = false;

        /// <summary>
        /// Stored by event handlers and read later by EvaluateAndCompleteProfileSync or when the
        /// bonding-status message is built; volatile so a write made in one callback is visible to
        /// code running in another.
        /// </summary>
        private volatile IEnumerable<ProfileData> profiles;
        private volatile string base64EncodedDeviceScripts;
        private volatile byte[] imdIdentityRecord;

        /// <summary>
        /// Each is set when its half of the cloud data arrives; EvaluateAndCompleteProfileSync
        /// proceeds only when both are true, so whichever update arrives second triggers the sync.
        /// </summary>
        private volatile bool profileSyncComplete = false;
        private volatile bool scriptSyncComplete = false;
        /// <summary>
        /// Written in OnProfileUpdateMessageEvent and read in EvaluateAndCompleteProfileSync, each
        /// time under lock(this).
        /// </summary>
        private long profileUpdateTimestamp = 0; // Timestamp value from IoT Hub to indicate when services sent profiles to app. Used to determine if threshold crossings may exist.

        /// <summary>
        /// Set by the retry loop after each send attempt and read by StateAction_PairingFailed,
        /// both through the lock(this) accessors, to pick the reason reported for a timeout.
        /// </summary>
        private bool imdBondingStatusAleSent = false;

        /// <summary>
        /// One-shot timer (AutoReset is false), started in the constructor and stopped by either
        /// terminal state action.
        /// </summary>
        private System.Timers.Timer pairingTimeoutTimer;
        /// <summary>
        /// Also passed to the device connection in StateAction_PairingInProgress, so the app timer
        /// and the connection use the same limit.
        /// </summary>
        private readonly TimeSpan pairingTimeout;
        /// <summary>
        /// A new source is created on each call to SendSuccessfulImdBondingStatusAleWithRetry; the
        /// timeout handler and OnCompatibilityUpdated cancel it to end the retry loop, and Dispose
        /// releases it.
        /// </summary>
        private volatile System.Threading.CancellationTokenSource imdBondingStatusCancelationTokenSource;

        public State SStartPairing { get; }
        public State SPairingInProgress { get; }
        public State SPasskeyEntry { get; }
        public State SPerformBleSelfTest { get; }
        public State SRetrievePatientProfiles { get; }
        public State SPairingSuccessful { get; }
        public State SPairingFailed { get; }
        protected override State InitialState { get { return SStartPairing; } }
        /// <summary>
        /// Builds a new list on every access.
        /// </summary>
        protected override List<State> TerminalStates => new List<State> { SPairingSuccessful, SPairingFailed };

        /// <summary>
        /// Event names that AddTransitions matches; handlers raise them with OnEvent, and the data
        /// passed along is what the target state's action reads from context.Data.
        /// </summary>
        private const string E_PairingInProgress = "E_PairingInProgress";
        private const string E_EnterPasskey = "E_EnterPasskey";
        private const string E_BondingSuccessful = "E_BondingSuccessful";
        private const string E_PatientProfilesRetrieved = "E_PatientProfilesRetrieved";
        private const string E_BleSelfTestComplete = "E_BleSelfTestComplete";
        private const string E_PairingFailed = "E_PairingFailed";

        /// <summary>
        /// Resolved once when the instance is created; other calls below resolve services again
        /// through ServiceUtil or Repository at the moment of use.
        /// </summary>
        private readonly ICloud cloud = ServiceUtil.Get<ICloud>();
        private readonly IDevice deviceServices = ServiceUtil.Get<IDevice>();
        private readonly IEvent eventServices = ServiceUtil.Get<IEvent>();
        private readonly IConfiguration configurationServices = ServiceUtil.Get<IConfiguration>();
        /// <summary>
        /// Guards only connectedCallbackReceived and bondedCallbackReceived; the other shared
        /// fields rely on lock(this) or volatile.
        /// </summary>
        private readonly object flagLock = new object();

        /// <summary>
        /// Snapshot taken at construction and used only by SendPhoneProfileChangeAppLifeEvent; the
        /// other cloud messages read phone data from the repository again when sent.
        /// </summary>
        private IPhoneData currentPhoneData = Repository.Get<IPhoneDAO>().CurrentPhoneData;

        /// <summary>
        /// Builds the states, subscribes to device and platform events and starts the timeout
        /// timer, so the timeout is measured from construction, not from when execution begins.
        /// </summary>
        public PairingStateMachine()
        {
            Log.Info(LogEnum.AppCreatePairingStateMachine, null);
            SStartPairing = new State("S_StartPairing", StateAction_StartPairing);
            SPairingInProgress = new State("S_PairingInProgress", StateAction_PairingInProgress);
            SPasskeyEntry = new State("S_PasskeyEntry", StateAction_PasskeyEntry);
            SPerformBleSelfTest = new State("S_PerformBleSelfTest", StateAction_PerformBleSelfTest);
            SRetrievePatientProfiles = new State("S_RetrievePatientProfiles", StateAction_RetrievePatientProfiles);
            SPairingSuccessful = new State("S_PairingSuccessful", StateAction_PairingSuccessful);
            SPairingFailed = new State("S_PairingFailed", StateAction_PairingFailed);

            SubscribeToEvents();

            // The remote config value is in seconds and defaults to 840 when unset; e.g. 840 s
            // gives a timer interval of 840000 ms, which is 14 minutes.
            this.pairingTimeout = TimeSpan.FromSeconds(Repository.Get<IRemoteConfigDAO>().RemoteConfigData.PairingTimeout ?? 840);
            pairingTimeoutTimer = new System.Timers.Timer((int)pairingTimeout.TotalMilliseconds);
            pairingTimeoutTimer.AutoReset = false;

            // System.Timers.Timer raises Elapsed on a thread-pool thread, separately from the
            // device and cloud callbacks.
            pairingTimeoutTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
            {
                Log.Info(LogEnum.AppPairingTimeService_Timeout, null);
                // Stops the bonding-status retry loop before the failure is raised.
                imdBondingStatusCancelationTokenSource?.Cancel();

                // An extra verify log is written only when the timeout hits while the machine is
                // waiting for cloud profiles.
                if (CurrentState == SRetrievePatientProfiles)
                {
                    Log.Verify(LogEnum.AppPairingProfilesTimedOut, null);
                }

                // StateAction_PairingFailed may replace this reason with ServerUnavailable or
                // NoInternetConnectivity.
                OnEvent(E_PairingFailed, PairingFailureReason.PairingTimedOut);
            };

            pairingTimeoutTimer.Start();
        }

        /// <summary>
        /// Bonding success can reach the self-test either directly from SPairingInProgress or after
        /// SPasskeyEntry.
        /// </summary>
        protected override void AddTransitions()
        {
            AddTransition(SStartPairing, E_PairingInProgress, SPairingInProgress);
            AddTransition(SStartPairing, E_PairingFailed, SPairingFailed);
            AddTransition(SPairingInProgress, E_EnterPasskey, SPasskeyEntry);
            AddTransition(SPairingInProgress, E_BondingSuccessful, SPerformBleSelfTest);
            AddTransition(SPairingInProgress, E_PairingFailed, SPairingFailed);
            AddTransition(SPasskeyEntry, E_BondingSuccessful, SPerformBleSelfTest);
            AddTransition(SPasskeyEntry, E_PairingFailed, SPairingFailed);
            AddTransition(SPerformBleSelfTest, E_BleSelfTestComplete, SRetrievePatientProfiles);
            AddTransition(SPerformBleSelfTest, E_PairingFailed, SPairingFailed);
            AddTransition(SRetrievePatientProfiles, E_PatientProfilesRetrieved, SPairingSuccessful);
            AddTransition(SRetrievePatientProfiles, E_PairingFailed, SPairingFailed);
        }

        /// <summary>
        /// Clears the IPIM flag that StateAction_RetrievePatientProfiles sets, whichever way the
        /// run ended, and detaches every handler this class attached.
        /// </summary>
        protected override void ExecutionCompleted()
        {
            base.ExecutionCompleted();
            ServiceUtil.Get<IPIM>().PairingInProgress = false;
            UnsubscribeFromEvents();
        }

        public override void Dispose()
        {
            base.Dispose();

            pairingTimeoutTimer?.Dispose();
            imdBondingStatusCancelationTokenSource?.Dispose();

            // Logs are uploaded when the remote platform flag is true, and also when the Azure
            // config or the flag is missing, because a null value falls back to true.
            if (Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData.AzureConfig?.LogUploadPairDevice ?? true)
            {
                // The upload runs in the background, so Dispose does not wait for it.
                TaskUtil.FireAndForget<bool>(Repository.Get<ICloud>().UploadAndPurgeLogs);
            }
        }

        /// <summary>
        /// Pairing fails straight away with InvalidIMDCredential if any of the three setup values
        /// is missing; otherwise a Bluetooth session starts and discovery results arrive later in
        /// OnDeviceDiscoveredEvent.
        /// </summary>
        private void StateAction_StartPairing(Context context)
        {
            Log.Verify(LogEnum.AppPairingAttemptStarted, null);

            // Screen locking stays disabled until either terminal state action allows it again.
            ServiceUtil.Get<IConfiguration>().PreventScreenLocking();

            // attempt again to log encryption keys before attempting bonding in case we couldn't earlier
            PatientApplication.SharedInstance.LogEncryptionKeys();

            ISetupData setupData = Repository.Get<ISetupDAO>().SetupData;

            if (setupData.MerlinDotNetAuthPublicKey == null || setupData.PatientAppIdentityRecord == null || setupData.ImdBondCredential == null)
            {
                Log.Error(LogEnum.AppInvalidIMDIdentityRecord, null, setupData.PatientAppIdentityRecord, setupData.ImdBondCredential);
                OnEvent(E_PairingFailed, PairingFailureReason.InvalidIMDCredential);
            }
            else
            {
                BleConfigParams bleConfigParams = Repository.Get<IRemoteConfigDAO>().RemoteConfigData.BleConfigParams;
                deviceServices.StartBluetoothSession(setupData.MerlinDotNetAuthPublicKey, bleConfigParams);
            }
        }

        /// <summary>
        /// Builds the connection configuration from the app identity record and bond credential,
        /// then connects; results come back through OnPasskeyEvent, OnBondedEvent,
        /// OnReadyForCommandsEvent, OnBondingFailedEvent and OnDisconnectedEvent.
        /// </summary>
        private void StateAction_PairingInProgress(Context context)
        {
            Log.Info(LogEnum.AppPairingAttempting, null);

            ConnectionConfiguration connectionConfigurations = null;

            Log.Info(LogEnum.AppInitiateBonding, null);

            string aliasPatientAppIdentityRecord = ServiceUtil.Get<IConfigurationManager>().GetConfigurations().PatientAppIdentityRecordIdentifier;
            string base64EncodedString = Repository.Get<ISetupDAO>().SetupData.PatientAppIdentityRecord;
            // The identity record is stored as URL-safe base64 text; when no record is stored,
            // null is passed to the extractor.
            string unencodedString = (base64EncodedString != null) ? base64EncodedString.Base64UrlSafeDecode()?.Utf8Decode() : null;
            // A null result means no credential could be extracted for the configured alias.
            byte[] deviceCredentials = CredentialExtractor.ExtractCredential(aliasPatientAppIdentityRecord, unencodedString);

            if (deviceCredentials != null)
            {
                Log.Info(LogEnum.PairingBondingDataValues, null, deviceCredentials.Base64Encode());

                int pairingTimeoutMilliseconds = (int)pairingTimeout.TotalMilliseconds;
                int reconnectTimeoutMilliseconds = Repository.Get<IRemoteConfigDAO>().RemoteConfigData.BleConfigParams.ReconnectTimeout;
                byte[] aliasMDAuthKey = deviceCredentials;
                // Decoded with Base64Decode, not the URL-safe decoder used for the identity record
                // above; a missing bond credential stays null.
                byte[] bondCredential = Repository.Get<ISetupDAO>().SetupData.ImdBondCredential?.Base64Decode();

                connectionConfigurations = new ConnectionConfiguration
                    (
                    pairingTimeoutMilliseconds,
                    reconnectTimeoutMilliseconds,
                    aliasMDAuthKey,
                    null,
                    bondCredential,
                    ServiceUtil.Get<ISecurity>().EcPrivateKey("AliasAppEcKeyPair")
                    );
            }
            else
            {
                Log.Error(LogEnum.AppErrorRetrievingIMDIdentityRecord, null);
                OnEvent(E_PairingFailed, PairingFailureReason.InvalidIMDCredential);
            }

            // Connect runs only when a credential was extracted; otherwise the failure event has
            // already been raised above.
            if (connectionConfigurations != null)
            {
                deviceServices.Connect(connectionConfigurations);
            }
        }

        /// <summary>
        /// Entered from OnPasskeyEvent, which passes the passkey string as event data; a payload
        /// that is not a string fails with null data, which StateAction_PairingFailed reports as
        /// Unknown.
        /// </summary>
        private void StateAction_PasskeyEntry(Context context)
        {
            Log.Info(LogEnum.AppPasskeyRequired, null);

            if (context.Data is string passkey)
            {
                eventServices.Publish<EnterPasskeyEvent, string>(passkey);
            }
            else
            {
                Log.Error(LogEnum.AppPasskeyInvalid, null);
                OnEvent(E_PairingFailed, null);
            }
        }

        /// <summary>
        /// The next event is raised from inside this action, so the machine moves on to
        /// SRetrievePatientProfiles straight away.
        /// </summary>
        private void StateAction_PerformBleSelfTest(Context context)
        {
            Log.Info(LogEnum.AppBleSelfTestStarted, null);

            // Disconnecting with reason Normal means OnDisconnectedEvent treats it as normal and
            // only drops discovery, instead of failing pairing.
            deviceServices.Disconnect(Cytebex.Services.IMD.Communication.DisconnectReason.Normal);
            OnEvent(E_BleSelfTestComplete, null);
        }

        /// <summary>
        /// The profile and script handlers are attached only when this state is entered; each pair
        /// is removed when its update or failure arrives, and again in UnsubscribeFromEvents.
        /// </summary>
        private void StateAction_RetrievePatientProfiles(Context context)
        {
            Log.Info(LogEnum.AppProfileStart, null);

            // Refresh the connectivity stauts before starting cloud profile retrieval
            configurationServices.GetConnectivityStatus(false);

            // Register for profile update event
            eventServices.Subscribe<ProfileUpdateMessageEvent, ProfileDataWrapper>(OnProfileUpdateMessageEvent);
            eventServices.Subscribe<ProfileSyncFailedEvent>(OnProfileSyncFailedEvent);

            // Register for script update event
            eventServices.Subscribe<ScriptUpdateMessageEvent, string>(OnScriptUpdateMessageEvent);
            eventServices.Subscribe<DeviceScriptSyncFailedEvent>(OnDeviceScriptSyncFailedEvent);

            // Set a flag in Pairing Interaction Manager to not accept cloud messages until after MergeAndSendProfiles is complete.
            ServiceUtil.Get<IPIM>().PairingInProgress = true;

            // Send PatientAppBondingStatus events until we successfully send one with quality_feedback_version
            SendSuccessfulImdBondingStatusAleWithRetry();
        }

        /// <summary>
        /// Saves the bond and certificates, marks the app paired and set up, clears setup data,
        /// restarts the Bluetooth session for normal use and publishes PairingSuccessfulEvent.
        /// </summary>
        private void StateAction_PairingSuccessful(Context context)
        {
            Log.Info(LogEnum.AppPairingAttemptSuccessful, null);

            Log.Verify(LogEnum.AppPairingAttemptEnd, null);

            // Stopped first so the timer cannot raise a failure after success.
            pairingTimeoutTimer?.Stop();
            ServiceUtil.Get<IConfiguration>().AllowScreenLocking();

            deviceServices.Bonded = true;
            deviceServices.SaveDeviceInformation();

            ISetupData setupData = Repository.Get<ISetupDAO>().SetupData;
            ISecurity securityService = ServiceUtil.Get<ISecurity>();
            // Certificates and the user record id are taken from setup data before ISetupDAO.Clear
            // runs further down.
            securityService.SaveCertificate("AliasMerlinDotNetAuthPublicKey", setupData.MerlinDotNetAuthPublicKey);
            securityService.SaveCertificate("AliasPatientAppIdentityRecord", setupData.PatientAppIdentityRecord);

            IAppDAO appDAO = Repository.Get<IAppDAO>();
            IAppData appData = appDAO.AppData;
            appData.IsPaired = true;
            appData.SetupComplete = true;
            appData.UserRecordId = setupData.UserRecordId;
            appDAO.Save();

            NotificationFactory.CancelNotification(NotificationFactory.BondLostNotification);

            Log.Verify(LogEnum.AppPairingComplete, null);

            // Clear out setup data
            Repository.Get<ISetupDAO>().Clear();

            // initiate service transition
            BleConfigParams bleConfigParams = Repository.Get<IRemoteConfigDAO>().RemoteConfigData.BleConfigParams;
            deviceServices.StartBluetoothSession(setupData.MerlinDotNetAuthPublicKey, bleConfigParams);

            // Send setup complete event
            SendAppSetupStatusAppLifeEvent(ResultCode.Success);

            // Just in case we didn't have everything available earlier.
            PatientApplication.SharedInstance.LogEncryptionKeys();

            // Published last, after all persistence and cloud messages have been started.
            eventServices.Publish<PairingSuccessfulEvent>();
        }

        /// <summary>
        /// Stops the timer, reports the failure to the cloud, disconnects, and removes and saves
        /// away all stored profiles and scripts.
        /// </summary>
        private void StateAction_PairingFailed(Context context)
        {
            pairingTimeoutTimer?.Stop();

            PairingFailureReason failureReason = PairingFailureReason.Unknown;
            // Read before the reason is adjusted below; shows whether the retry loop's success
            // bonding-status message got out.
            bool imdBondingStatusSent = IsImdBondingStatusAleSent();

            // Handlers and the timer pass a PairingFailureReason; null data, as from passkey
            // entry, leaves the reason as Unknown.
            if (context.Data is PairingFailureReason)
            {
                PairingFailureReason reason = (PairingFailureReason)context.Data;

                // By this point the retry loop has already queued a success bonding-status message
                // for SRetrievePatientProfiles, so a failure status is sent only when the machine
                // fails from an earlier state.
                if (PreviousState != SRetrievePatientProfiles)
                {
                    TaskUtil.FireAndForget(() => SendImdBondingStatusAppLifeEvent(reason.ToResultCode()));
                }

                // Example: the timeout fires while waiting for profiles and the success message
                // was never sent; a connected phone reports ServerUnavailable, otherwise
                // NoInternetConnectivity. If the message was sent, PairingTimedOut is kept.
                if (reason == PairingFailureReason.PairingTimedOut &&
                    PreviousState == SRetrievePatientProfiles &&
                    !imdBondingStatusSent)
                {
                    reason = configurationServices.GetConnectivityStatus(false) == ConnectivityStatus.Connected ? PairingFailureReason.ServerUnavailable : PairingFailureReason.NoInternetConnectivity;
                }

                failureReason = reason;

                Log.Info(LogEnum.AppPairingAttemptFailed, null, reason);
            }
            else
            {
                Log.Error(LogEnum.AppPairingProfilesFailure, null);
            }
            Log.Verify(LogEnum.AppPairingAttemptEndFailed, null);

            // Uses reason Normal so that the disconnect is not treated as a new failure.
            deviceServices.Disconnect(Cytebex.Services.IMD.Communication.DisconnectReason.Normal);

            IProfileDAO profileDAO = Repository.Get<PIM.Data.IProfileDAO>();
            profileDAO.RemoveAllProfiles();
            profileDAO.Save();

            IScriptDAO scriptDAO = Repository.Get<PIM.Data.IScriptDAO>();
            scriptDAO.RemoveAllScripts();
            scriptDAO.Save();

            ServiceUtil.Get<IConfiguration>().AllowScreenLocking();

            // The setup status carries the final reason, while the phone profile change below
            // always reports Failed.
            SendAppSetupStatusAppLifeEvent(failureReason.ToResultCode());

            // Send phone profile change event to cloud (for tracking device make/model)
            SendPhoneProfileChangeAppLifeEvent(ResultCode.Failed);

            eventServices.Publish<PairingFailedEvent, PairingFailureReason>(failureReason);
        }

        #region System Event Handlers

        /// <summary>
        /// Runs for each advertisement reported after StartBluetoothSession, until a Normal
        /// disconnect removes this handler.
        /// </summary>
        public void OnDeviceDiscoveredEvent(DevicedDiscoveredArgs deviceDiscoveredArgs)
        {
            Log.Info(LogEnum.AppPairingAttemptDeviceDiscovered, null, deviceDiscoveredArgs);

            // Sets ServiceApp on the device service the first time a service-app advertisement is
            // seen; nothing here clears it.
            if (!deviceServices.ServiceApp && deviceDiscoveredArgs.AdvertisedDeviceData.ServiceApp)
            {
                Log.Info(LogEnum.AppPairingToServiceApp, null);
                deviceServices.ServiceApp = true;
            }

            string expectedAbbreviatedModelNumber = Repository.Get<ISetupDAO>().SetupData.AbbreviatedModelNumber;

            // A service-app advertisement always fails pairing, before the model is checked.
            if (deviceDiscoveredArgs.AdvertisedDeviceData.ServiceApp)
            {
                OnEvent(E_PairingFailed, PairingFailureReason.ServiceApp);
            }
            else if (deviceServices.ModelNumber == null || !deviceServices.ModelNumber.Equals(expectedAbbreviatedModelNumber, StringComparison.InvariantCulture))
            {
                // A null ModelNumber, or one that differs from the setup data's abbreviated model
                // number under an invariant-culture comparison, fails with ModelReconciliation.
                Log.Verify(LogEnum.AppPairingAttemptModelNumberMismatch, null, deviceServices.ModelNumber, expectedAbbreviatedModelNumber);
                OnEvent(E_PairingFailed, PairingFailureReason.ModelReconciliation);
            }
            else
            {
                Log.Verify(LogEnum.AppPairingAttemptModelNumberMatch, null, expectedAbbreviatedModelNumber);
                // Only a matching model moves on to bonding.
                OnEvent(E_PairingInProgress, null);
            }
        }

        /// <summary>
        /// The passkey becomes the event data that StateAction_PasskeyEntry reads.
        /// </summary>
        public void OnPasskeyEvent(string passkey)
        {
            Log.Info(LogEnum.AppPairingPasskey, null);
            OnEvent(E_EnterPasskey, passkey);
        }

        /// <summary>
        /// Keeps the IMD identity record for the bonding-status message, then marks the bonded half
        /// as done.
        /// </summary>
        public void OnBondedEvent(byte[] imdIdentityRecord)
        {
            Log.Info(LogEnum.AppImdBonded, null);
            this.imdIdentityRecord = imdIdentityRecord;
            // Published on every bond, whether or not a passkey step took place.
            eventServices.Publish<PasskeyEnteredEvent>();

            lock (flagLock)
            {
                bondedCallbackReceived = true;
            }

            // Called outside flagLock; whichever of this and OnReadyForCommandsEvent runs second
            // raises bonding success.
            CheckBondingComplete();
        }

        public void OnBondingFailedEvent(Cytebex.Services.IMD.Communication.DisconnectReason disconnectReason)
        {
            Log.Info(LogEnum.AppBondingFailed, null, disconnectReason);
            // The disconnect reason is translated by GetPairingFailureReason.
            OnEvent(E_PairingFailed, GetPairingFailureReason(disconnectReason));
        }

        public void OnReadyForCommandsEvent(AdvertisedDeviceData advertisedDeviceData)
        {
            Log.Info(LogEnum.AppImdConnected, null);
            // Records the ERI status from the advertised data before marking the connected half as
            // done.
            deviceServices.DeviceAtERI = advertisedDeviceData.DeviceAtERI;
            lock (flagLock)
            {
                connectedCallbackReceived = true;
            }
            CheckBondingComplete();
        }

        /// <summary>
        /// A null wrapper, a null list, or too few profiles is only logged, and the handlers stay
        /// subscribed so a later update can still complete the sync.
        /// </summary>
        public void OnProfileUpdateMessageEvent(ProfileDataWrapper profilesWrapper)
        {
            Log.Info(LogEnum.AppPairingReceivedProfiles, null);

            if (profilesWrapper?.Profiles == null)
            {
                Log.Error(LogEnum.AppPairingProfilesNull, null);
            }
            else if (profilesWrapper.Profiles.Count() >= MinimumRequiredPairingProfileCount)
            {
                // Unsubscribes before storing, so no later update replaces the accepted profiles.
                eventServices.Unsubscribe<ProfileUpdateMessageEvent, ProfileDataWrapper>(OnProfileUpdateMessageEvent);
                eventServices.Unsubscribe<ProfileSyncFailedEvent>(OnProfileSyncFailedEvent);

                profileSyncComplete = true;

                profiles = profilesWrapper.Profiles;
                lock (this)
                {
                    profileUpdateTimestamp = profilesWrapper.Timestamp;
                }

                // Only this path passes CloudVerificationId; when scripts arrive last, the sync
                // runs with a null id.
                EvaluateAndCompleteProfileSync(profilesWrapper.CloudVerificationId);
            }
            else
            {
                Log.Error(LogEnum.AppPairingInsufficientProfiles, null, profilesWrapper.Profiles.Count());
            }
        }

        public void OnProfileSyncFailedEvent()
        {
            Log.Error(LogEnum.AppProfileSyncError, null);
            eventServices.Unsubscribe<ProfileUpdateMessageEvent, ProfileDataWrapper>(OnProfileUpdateMessageEvent);
            eventServices.Unsubscribe<ProfileSyncFailedEvent>(OnProfileSyncFailedEvent);
            // Both profile handlers are removed before the failure is raised.
            OnEvent(E_PairingFailed, PairingFailureReason.ProfileSyncFailed);
        }

        /// <summary>
        /// Takes the payload as given, including null, with no count check unlike profiles.
        /// </summary>
        public void OnScriptUpdateMessageEvent(string base64EncodedDeviceScripts)
        {
            Log.Info(LogEnum.AppScriptReceived, null);

            eventServices.Unsubscribe<ScriptUpdateMessageEvent, string>(OnScriptUpdateMessageEvent);
            eventServices.Unsubscribe<DeviceScriptSyncFailedEvent>(OnDeviceScriptSyncFailedEvent);

            scriptSyncComplete = true;

            this.base64EncodedDeviceScripts = base64EncodedDeviceScripts;

            // Completes the sync only if profiles have already arrived.
            EvaluateAndCompleteProfileSync();
        }

        public void OnDeviceScriptSyncFailedEvent()
        {
            Log.Error(LogEnum.AppScriptSyncError, null);
            eventServices.Unsubscribe<ScriptUpdateMessageEvent, string>(OnScriptUpdateMessageEvent);
            eventServices.Unsubscribe<DeviceScriptSyncFailedEvent>(OnDeviceScriptSyncFailedEvent);
            OnEvent(E_PairingFailed, PairingFailureReason.ScriptSyncFailed);
        }

        public void OnDisconnectedEvent(Cytebex.Services.IMD.Communication.DisconnectReason disconnectReason)
        {
            Log.Info(LogEnum.AppDeviceDisconnected, null, disconnectReason);
            // Only the Normal reason is treated as a normal disconnect. Every other reason fails
            // pairing through the mapping below.
            if (disconnectReason == Cytebex.Services.IMD.Communication.DisconnectReason.Normal)
            {
                // A Normal disconnect only stops discovery callbacks; every other subscription
                // stays in place.
                eventServices.Unsubscribe<DeviceDiscoveredEvent, DevicedDiscoveredArgs>(OnDeviceDiscoveredEvent);
            }
            else
            {
                PairingFailureReason pairingFailureReason = GetPairingFailureReason(disconnectReason);
                OnEvent(E_PairingFailed, pairingFailureReason);
            }
        }

        /// <summary>
        /// Any non-empty state string cancels the bonding-status retry loop and fails with
        /// Compatibility; a null or empty string does nothing.
        /// </summary>
        public void OnCompatibilityUpdated(string state)
        {
            if (!string.IsNullOrEmpty(state))
            {
                imdBondingStatusCancelationTokenSource?.Cancel();
                OnEvent(E_PairingFailed, PairingFailureReason.Compatibility);
            }
        }

        /// <summary>
        /// Losing location services fails pairing only in the three early Bluetooth states; in
        /// later states this handler does nothing.
        /// </summary>
        public void OnLocationServicesStateChangedEvent(bool enabled)
        {
            if (!enabled && (CurrentState == SStartPairing || CurrentState == SPairingInProgress || CurrentState == SPasskeyEntry))
            {
                OnEvent(E_PairingFailed, PairingFailureReason.LocationServicesDisabled);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Called from the constructor, so these events can arrive before execution starts; profile
        /// and script events are attached later in StateAction_RetrievePatientProfiles.
        /// </summary>
        private void SubscribeToEvents()
        {
            eventServices.Subscribe<Cytebex.Services.IMD.Communication.DeviceDiscoveredEvent, DevicedDiscoveredArgs>(OnDeviceDiscoveredEvent);
            eventServices.Subscribe<Cytebex.Services.IMD.Communication.PasskeyEvent, string>(OnPasskeyEvent);
            eventServices.Subscribe<Cytebex.Services.IMD.Communication.BondedEvent, byte[]>(OnBondedEvent);
            eventServices.Subscribe<Cytebex.Services.IMD.Communication.BondingFailedEvent, Cytebex.Services.IMD.Communication.DisconnectReason>(OnBondingFailedEvent);
            eventServices.Subscribe<Cytebex.Services.IMD.Communication.ReadyForCommandsEvent, AdvertisedDeviceData>(OnReadyForCommandsEvent);
            eventServices.Subscribe<Cytebex.Services.IMD.Communication.DisconnectedEvent, Cytebex.Services.IMD.Communication.DisconnectReason>(OnDisconnectedEvent);
            eventServices.Subscribe<UpdateCompatibilityEvent, string>(OnCompatibilityUpdated);
            eventServices.Subscribe<LocationServicesStateChangeEvent, bool>(OnLocationServicesStateChangedEvent);
        }

        /// <summary>
        /// Removes the device and platform handlers as well as the profile and script handlers
        /// attached later.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            eventServices.Unsubscribe<Cytebex.Services.IMD.Communication.DeviceDiscoveredEvent, DevicedDiscoveredArgs>(OnDeviceDiscoveredEvent);
            eventServices.Unsubscribe<Cytebex.Services.IMD.Communication.PasskeyEvent, string>(OnPasskeyEvent);
            eventServices.Unsubscribe<Cytebex.Services.IMD.Communication.BondedEvent, byte[]>(OnBondedEvent);
            eventServices.Unsubscribe<Cytebex.Services.IMD.Communication.ReadyForCommandsEvent, AdvertisedDeviceData>(OnReadyForCommandsEvent);
            eventServices.Unsubscribe<ProfileUpdateMessageEvent, ProfileDataWrapper>(OnProfileUpdateMessageEvent);
            eventServices.Unsubscribe<ProfileSyncFailedEvent>(OnProfileSyncFailedEvent);
            eventServices.Unsubscribe<ScriptUpdateMessageEvent, string>(OnScriptUpdateMessageEvent);
            eventServices.Unsubscribe<DeviceScriptSyncFailedEvent>(OnDeviceScriptSyncFailedEvent);
            eventServices.Unsubscribe<Cytebex.Services.IMD.Communication.DisconnectedEvent, Cytebex.Services.IMD.Communication.DisconnectReason>(OnDisconnectedEvent);
            eventServices.Unsubscribe<UpdateCompatibilityEvent, string>(OnCompatibilityUpdated);
            eventServices.Unsubscribe<LocationServicesStateChangeEvent, bool>(OnLocationServicesStateChangedEvent);
        }

        /// <summary>
        /// Creates a new token source and starts a background loop: it first queues a success
        /// bonding-status message, then, while nothing has been sent and no cancellation has been
        /// requested, retries sending queued IoT Hub messages every 10 seconds.
        /// </summary>
        private void SendSuccessfulImdBondingStatusAleWithRetry()
        {
            imdBondingStatusCancelationTokenSource = new System.Threading.CancellationTokenSource();

            // fire and forget async task to continue retrying until we succeed or are cancelled
            TaskUtil.FireAndForget(() =>
            {
                // if this is eventually successful, the result or accumulated ALEs may not be sent yet, but they
                // are guaranteed to be written to file by EnqueueAndSend()
                bool sent = SendImdBondingStatusAppLifeEvent(ResultCode.Success);

                // Recorded after every attempt so StateAction_PairingFailed sees the latest
                // result.
                SetImdBondingStatusAleSent(sent);

                try
                {
                    // Cancellation is checked only between attempts; a 10-second sleep already
                    // under way is not cut short.
                    while (!sent && !imdBondingStatusCancelationTokenSource.Token.IsCancellationRequested)
                    {
                        sent = ServiceUtil.Get<ICloud>().SendAndPurgeIoTHubMessages(true);
                        SetImdBondingStatusAleSent(sent);

                        if (!sent)
                        {
                            // sleep for a bit before trying again
                            Thread.Sleep(TimeSpan.FromSeconds(10));
                        }
                    }
                }
                catch (System.Threading.Tasks.TaskCanceledException)
                {
                }
                catch (System.OperationCanceledException)
                {
                }
                catch (System.ObjectDisposedException)
                {
                }

                if (sent)
                {
                    Log.Info(LogEnum.AppScriptRemovedFromCache, null);
                }
            });
        }

        /// <summary>
        /// Returns EnqueueAndSend's result, which the retry loop uses as its first sent value;
        /// before bonding, DimVersion falls back to "n/a" and SignedIMDPublicKey is null because no
        /// identity record is stored yet.
        /// </summary>
        private bool SendImdBondingStatusAppLifeEvent(ResultCode resultCode)
        {
            return cloud.EnqueueAndSend(new ImdBondingStatus()
            {
                AppVersion = Repository.Get<IPhoneDAO>().CurrentPhoneData.AppVer,
                DimVersion = deviceServices.DimVersion ?? "n/a",
                AbbreviatedModelNumber = deviceServices.ModelNumber,
                SignedIMDPublicKey = imdIdentityRecord?.Base64UrlSafeEncode(),
                ResultCode = resultCode,
            });
        }

        /// <summary>
        /// Sends on a background task and returns at once, using the phone data snapshot taken at
        /// construction.
        /// </summary>
        private void SendPhoneProfileChangeAppLifeEvent(ResultCode resultCode)
        {
            TaskUtil.FireAndForget(() =>
            {
                return cloud.EnqueueAndSend(new PhoneProfileChange()
                {
                    ResultCode = resultCode,
                    AppVersion = currentPhoneData.AppVer,
                    AppModel = currentPhoneData.AppModel,
                    Os = currentPhoneData.Os,
                    OsVersion = currentPhoneData.OsVer,
                    AutoTimeEnabled = (int)ServiceUtil.Get<IConfiguration>().AutoTimeSetting(),
                    Screen = currentPhoneData.ScreenDensity,
                    Manufacturer = currentPhoneData.Make,
                    Mtx = currentPhoneData.Mtx,
                    IMEINumber = currentPhoneData.IMEINumber,
                    BuildModel = currentPhoneData.Model,
                    Locale = currentPhoneData.Locale,
                    UserRecordId = Repository.Get<ISetupDAO>().SetupData.UserRecordId
                });
            });
        }

        /// <summary>
        /// Sends on a background task and returns at once.
        /// </summary>
        private void SendAppSetupStatusAppLifeEvent(ResultCode resultCode)
        {
            TaskUtil.FireAndForget(() =>
            {
                return cloud.EnqueueAndSend(new AppSetupStatus()
                {
                    AppVersion = Repository.Get<IPhoneDAO>().CurrentPhoneData.AppVer,
                    ResultCode = resultCode
                });
            });
        }

        /// <summary>
        /// Called by both update handlers, and only the call that finds both flags true goes on.
        /// Profile sync runs before script sync, and a profile failure skips the script sync.
        /// </summary>
        private void EvaluateAndCompleteProfileSync(string CloudVerificationId = null)
        {
            if (profileSyncComplete && scriptSyncComplete)
            {
                IPIM pim = ServiceUtil.Get<IPIM>();

                long localProfileUpdateTimestamp;
                lock (this)
                {
                    // Copied under the same lock the profile handler writes with, then passed to
                    // PerformProfileSync.
                    localProfileUpdateTimestamp = profileUpdateTimestamp;
                }

                if (!pim.PerformProfileSync(profiles, CloudVerificationId, localProfileUpdateTimestamp))
                {
                    OnEvent(E_PairingFailed, PairingFailureReason.ProfileSyncFailed);
                }
                else if (!pim.PerformStaticScriptSync(base64EncodedDeviceScripts, CloudVerificationId))
                {
                    OnEvent(E_PairingFailed, PairingFailureReason.ScriptSyncFailed);
                }
                else
                {
                    OnEvent(E_PatientProfilesRetrieved, null);

                    // Send phone profile change event to cloud (for tracking device make/model)
                    SendPhoneProfileChangeAppLifeEvent(ResultCode.Success);
                }
            }
        }

        /// <summary>
        /// Maps device disconnect reasons to reported failure reasons; e.g. BlePoweredOff gives
        /// ConnectionError while Bluetooth is enabled and BluetoothNotEnabled when it is off.
        /// Unlisted reasons, Normal included, give Unknown.
        /// </summary>
        private PairingFailureReason GetPairingFailureReason(Cytebex.Services.IMD.Communication.DisconnectReason disconnectReason)
        {
            switch (disconnectReason)
            {
                case Cytebex.Services.IMD.Communication.DisconnectReason.MaxTimeExceeded:
                    return PairingFailureReason.PairingTimedOut;
                case Cytebex.Services.IMD.Communication.DisconnectReason.Interrupted:
                    return PairingFailureReason.ConnectionInterrupted;
                case Cytebex.Services.IMD.Communication.DisconnectReason.InvalidBondCredentials:
                    return PairingFailureReason.InvalidIMDCredential;
                case Cytebex.Services.IMD.Communication.DisconnectReason.BlePoweredOff:
                    return deviceServices.BluetoothEnabled ? PairingFailureReason.ConnectionError : PairingFailureReason.BluetoothNotEnabled;
                case Cytebex.Services.IMD.Communication.DisconnectReason.LocationPermissionRequired:
                    return PairingFailureReason.LocationPermissionRequired;
                case Cytebex.Services.IMD.Communication.DisconnectReason.LocationServicesDisabled:
                    return PairingFailureReason.LocationServicesDisabled;
                case Cytebex.Services.IMD.Communication.DisconnectReason.PasskeyEntryIncorrect:
                    return PairingFailureReason.PasskeyInvalid;
                case Cytebex.Services.IMD.Communication.DisconnectReason.PasskeyEntryTimeout:
                    return PairingFailureReason.PasskeyExpired;
                case Cytebex.Services.IMD.Communication.DisconnectReason.PairingCancelled:
                    return PairingFailureReason.PairingCancelled;
                case Cytebex.Services.IMD.Communication.DisconnectReason.BondingFailed:
                case Cytebex.Services.IMD.Communication.DisconnectReason.ConnectFailed:
                    return PairingFailureReason.ConnectionError;
                default:
                    return PairingFailureReason.Unknown;
            }
        }

        /// <summary>
        /// Writer for the flag shared with the retry loop.
        /// </summary>
        private void SetImdBondingStatusAleSent(bool sent)
        {
            lock (this)
            {
                imdBondingStatusAleSent = sent;
            }
        }

        /// <summary>
        /// Reader for the same flag, taken under the same lock as the writer.
        /// </summary>
        private bool IsImdBondingStatusAleSent()
        {
            lock (this)
            {
                return imdBondingStatusAleSent;
            }
        }

        /// <summary>
        /// Reads both flags together under flagLock, but raises the event outside the lock.
        /// </summary>
        private void CheckBondingComplete()
        {
            bool bondingCompleteStatus;

            lock (flagLock)
            {
                Log.Info(LogEnum.AppCheckBonding, null, bondedCallbackReceived, connectedCallbackReceived);
                bondingCompleteStatus = bondedCallbackReceived && connectedCallbackReceived;
            }

            if (bondingCompleteStatus)
            {
                OnEvent(E_BondingSuccessful, null);
            }
        }

        #endregion
    }
}

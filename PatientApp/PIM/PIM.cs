/*
 * Receives signed profile and script batches from the cloud, validates and stores them, turns each
 * enabled device profile into a scheduled event, and decides which due profile runs next. The sync
 * handlers call PerformProfileSync or PerformStaticScriptSync under one shared lock, send a
 * receipt for each profile through the IoT hub queue, and publish success or failure events.
 * RetrieveDueProfile reads the stored events back, StartProfileExecution starts the run, and
 * afterwards ProfileExecutionSuccessful or ProfileExecutionFailed reschedules or removes the
 * event. Initialize must run before the other members, because it fills the service and DAO fields
 * that most of them use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Cytebex.Services;
using Cytebex.Services.IMD;
using Cytebex.Services.IMD.Communication;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Workflow.Json;
using Xamarin.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PatientApp.Cloud;
using PatientApp.Cloud.IoTHubMessages;
using PatientApp.Data;
using PatientApp.Data.Util;
using PatientApp.Features.Shared;
using PatientApp.PIM.Data;
using PatientApp.PIM.DeviceProfileExecution;
using PatientApp.PIM.Profiles;
using IConfiguration = Cytebex.Services.Platform.Configuration.IConfiguration;
using Cytebex.Services.Platform.LocalNotification;

namespace PatientApp.PIM
{
    public sealed class PIM : IPIM
    {
        /// <summary>
        /// Orders workflow ids by the Priority listed for them in the system profile. An id missing
        /// from the list counts as -1, and so does every id when the list is null, so it ranks
        /// below any listed id with a priority of 0 or more. Example: with 201 at priority 5 and
        /// 210 at priority 3, Compare(201, 210) is positive.
        /// </summary>
        private class PIMPriorityComparer : IComparer<int>
        {
            private List<WorkflowPriority> PriorityList { get; set; }
            public PIMPriorityComparer(List<WorkflowPriority> priorityList)
            {
                PriorityList = priorityList;
            }
            public int Compare(int x, int y)
            {
                int xPriority = PriorityList?.Find(i => i.WorkflowID == x)?.Priority ?? -1;
                int yPriority = PriorityList?.Find(i => i.WorkflowID == y)?.Priority ?? -1;

                return xPriority.CompareTo(yPriority);
            }
        }

        public const string WorkflowFileName = "workflow";

        /// <summary>
        /// With PublicationOnly, several threads may each build an instance on first access, but
        /// only the first one to finish is kept and returned to all of them. The constructor does
        /// nothing, so Initialize still has to be called on the instance that is published.
        /// </summary>
        private static Lazy<IPIM> instance = new Lazy<IPIM>(() =>
        {
            return new PIM();
        }, LazyThreadSafetyMode.PublicationOnly);
        public static IPIM SharedInstance => instance.Value;

        /// <summary>
        /// Goes through the service locator to the registered IPIM rather than using this object.
        /// It loads and deserializes the stored system profile on every access, so it is null until
        /// a system profile has been stored, and also when parsing fails.
        /// </summary>
        public SystemProfile SystemProfile => ServiceUtil.Get<IPIM>()?.GetProfile<SystemProfile>(ProfileType.System);

        #region PIM Initialization

        /// <summary>
        /// These fields stay null until Initialize runs. pimData is read once from pimDAO.PimData;
        /// code in this class changes it and then calls pimDAO.Save.
        /// </summary>
        private IConfiguration configurationServices;
        private IDevice deviceServices;
        private IEvent eventServices;
        private IPimDAO pimDAO;
        private IPIMEventDAO pimEventDAO;
        private IPimData pimData;
        private ISetupData setupData;

        /// <summary>
        /// The intolerant settings are used wherever content is validated or loaded. The tolerant
        /// ones are used only when ExtractContentVersion is called with validate false, so that
        /// receipts for a batch can still carry a version.
        /// </summary>
        private readonly JsonSerializerSettings SerializerSettings = new IntolerantSerializerSettings();
        private readonly JsonSerializerSettings TolerantSerializerSettings = new TolerantSerializerSettings();

        public PIM()
        {

        }

        /// <summary>
        /// PIM Initialization
        /// 
        /// </summary>
        public void Initialize()
        {
            Log.Debug(LogEnum.PIM, "Initialize");

            // Services and DAOs are resolved once here and cached in fields for the life of this
            // instance.
            configurationServices = ServiceUtil.Get<IConfiguration>();
            deviceServices = ServiceUtil.Get<IDevice>();
            eventServices = ServiceUtil.Get<IEvent>();
            pimDAO = Repository.Get<IPimDAO>();
            pimEventDAO = Repository.Get<IPIMEventDAO>();
            pimData = pimDAO.PimData;
            setupData = Repository.Get<ISetupDAO>().SetupData;

            // Subscribe to workflow success events
            eventServices.Subscribe<SuccessfulEvent, SuccessArgs>(OnWorkflowSuccess);

            Log.Debug(LogEnum.PIM, "Initialize COMPLETE");
        }
        #endregion

        /// <summary>
        /// Loads the stored content for an id, deserializes it as T with the strict settings, then
        /// stamps the id and the name from ProfileNameForId. Returns default(T), which is null for
        /// class types, in three cases: nothing is stored, the content is the JSON null (the Id
        /// assignment then throws and is caught), or parsing fails. Callers must null-check the
        /// result.
        /// </summary>
        public T GetProfile<T>(int id) where T : IProfile
        {
            try
            {
                var profileDAO = Repository.Get<IProfileDAO>();

                var profileData = profileDAO.GetProfile(id);
                if (profileData == null)
                {
                    Log.Info(LogEnum.PIM, "GetProfile: id={0}: NOT found. Returning NULL.", id);
                    return default(T);
                }

                var profile = JsonConvert.DeserializeObject<T>(profileData.Content, SerializerSettings);
                profile.Id = id;
                profile.Name = ProfileNameForId(id);

                return profile;
            }
            catch (NullReferenceException e)
            {
                Log.Error(LogEnum.PIM, e, "GetProfile: id={0}: RTE parsing id={1}", id);
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.PIM, e, "GetProfile: id={0}: E parsing id={1}", id);
            }
            return default(T);
        }

        private readonly object profileSyncLock = new object();
        private readonly object executionLock = new object();

        /// <summary>
        /// Entry point for a profile batch from the cloud. Null or empty input publishes
        /// ProfileSyncFailedEvent and sends no receipts. A bad signature sends a
        /// SignatureValidationFailed receipt for every profile and also publishes the failure. With
        /// a valid signature the batch is applied only when setup is complete. During pairing it is
        /// re-published as a ProfileUpdateMessageEvent instead. Otherwise each profile gets only an
        /// Unknown receipt and nothing is stored.
        /// </summary>
        public void HandleProfileSync(IEnumerable<ProfileData> profiles, bool signatureValid, string cloudVerificationId, long timestamp)
        {
            // Count() enumerates the sequence here, and it is enumerated again later, so the
            // caller's sequence must yield the same items each time.
            if (profiles != null && profiles.Count() > 0)
            {
                if (signatureValid)
                {
                    Log.Verify(LogEnum.PIM, "FW: init: signature validation successful");

                    if (Repository.Get<IAppDAO>().AppData.SetupComplete) // Setup Complete?
                    {
                        PerformProfileSync(profiles, cloudVerificationId, timestamp);
                    }
                    else
                    {
                        // Setup Incomplete or just restarted in middle of setup
                        
                        if (PairingInProgress)
                        {
                            // Work around to prevent enqueueing Profile Receipt sent during pairing
                            ServiceUtil.Get<IEvent>().Publish<ProfileUpdateMessageEvent, ProfileDataWrapper>(
                                                                                        new ProfileDataWrapper(
                                                                                            profiles,
                                                                                            cloudVerificationId,
                                                                                            timestamp));
                        }
                        else
                        {
                            // Just restarted
                            foreach (var p in profiles)
                            {
                                // These content versions are read with the strict settings, so a
                                // profile whose content fails to parse reports -1.
                                var contentVersion = ExtractContentVersion(p);
                                SendProfileReceipt(p.Id, contentVersion, ResultCode.Unknown, cloudVerificationId);
                            }
                        }
                    }
                }
                else
                {
                    Log.Verify(LogEnum.PIM, "FW: init and processed: signature validation FAILED");
                    foreach (var p in profiles)
                    {
                        var contentVersion = ExtractContentVersion(p);
                        SendProfileReceipt(p.Id, contentVersion, ResultCode.SignatureValidationFailed, cloudVerificationId);
                    }
                    ServiceUtil.Get<IEvent>().Publish<ProfileSyncFailedEvent>();
                }
            }
            else
            {
                ServiceUtil.Get<IEvent>().Publish<ProfileSyncFailedEvent>();
            }
        }

        /// <summary>
        /// Holds profileSyncLock, which PerformStaticScriptSync also takes, so profile and script
        /// syncs never interleave. Each profile newer than its last applied timestamp is parsed
        /// according to its id: the system id, 200 to 299 as device profiles, and 800 and up as
        /// script profiles. The first profile that fails to parse aborts the whole batch, so
        /// nothing from it is stored. Returns whether the batch was applied.
        /// </summary>
        public bool PerformProfileSync(IEnumerable<ProfileData> profiles, string cloudVerificationId, long timestamp)
        {
            lock (profileSyncLock)
            {
                Log.Info(LogEnum.PIM, "PerformProfileSync");

                List<DeviceProfile> deviceProfiles = new List<DeviceProfile>();
                List<DeviceInteractionScript> deviceInteractionScripts = new List<DeviceInteractionScript>();
                SystemProfile systemProfile = null;

                bool valid = true;
                List<ProfileData> updatedProfiles = new List<ProfileData>();

                // Validate
                foreach (var p in profiles)
                {
                    // Stale or repeated updates are skipped without counting as errors. They still
                    // get receipts, because both outcome paths send a receipt to every profile in
                    // the input.
                    if (!IsNewProfileUpdate(p.Id, timestamp))
                    {
                        continue;
                    }

                    if (p.Id == ProfileType.System)
                    {
                        systemProfile = ValidateSystemProfile(p);
                        if (systemProfile == null)
                        {
                            Log.Verify(LogEnum.PIM, "PerformProfileSync: profileId={0}: valid=FALSE", p.Id);
                            valid = false;
                            break;
                        }

                        updatedProfiles.Add(p);
                    }
                    else if (p.Id >= 200 && p.Id < 300)
                    {
                        var deviceProfile = ValidateDeviceProfile(p);
                        if (deviceProfile == null)
                        {
                            Log.Verify(LogEnum.PIM, "PerformProfileSync: profileId={0}: valid=FALSE", p.Id);
                            valid = false;
                            break;
                        }

                        deviceProfiles.Add(deviceProfile);
                        updatedProfiles.Add(p);
                    }
                    else if (p.Id >= 800)
                    {
                        var deviceScriptProfile = ValidateDimScriptProfile(p);
                        if (deviceScriptProfile == null)
                        {
                            Log.Verify(LogEnum.PIM, "PerformProfileSync: profileId={0}: valid=FALSE", p.Id);
                            valid = false;
                            break;
                        }

                        deviceInteractionScripts.Add(deviceScriptProfile);
                        updatedProfiles.Add(p);
                    }
                    else
                    {
                        Log.Error(LogEnum.PIM, "PerformProfileSync: profileId={0}: UNSUPPORTED profile", p.Id);
                    }

                    Log.Info(LogEnum.PIM, "PerformProfileSync: profileId={0}: valid=TRUE, timestamp is new", p.Id);
                }

                if (valid)
                {
                    ProfileSyncSuccessful(profiles, updatedProfiles, systemProfile, deviceProfiles, deviceInteractionScripts, cloudVerificationId, timestamp);
                }
                else
                {
                    ProfileSyncFailed(profiles, cloudVerificationId);
                }

                return valid;
            }
        }

        /// <summary>
        /// Returns null when the content does not deserialize under the strict settings. Content
        /// that is the JSON null also gives null, because the Id assignment throws and is caught.
        /// </summary>
        private SystemProfile ValidateSystemProfile(IProfileData profileData)
        {
            SystemProfile systemProfile = null;

            try
            {
                systemProfile = JsonConvert.DeserializeObject<SystemProfile>(profileData.Content, SerializerSettings);
                systemProfile.Id = profileData.Id;
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.PIM, e, "PerformProfileSync: profileId={0}: ValidateSystemProfile FAILED", profileData.Id);
                systemProfile = null;
            }
            return systemProfile;
        }

        /// <summary>
        /// Script profiles are encoded twice: the outer DIMScriptProfile carries the script JSON as
        /// a string in ProfilePayload, and that string is parsed a second time. A failure at either
        /// level, including a null payload, returns null. Unlike the other validators, this one
        /// does not stamp an id on its result.
        /// </summary>
        private DeviceInteractionScript ValidateDimScriptProfile(IProfileData profileData)
        {
            try
            {
                var dimScriptProfile = JsonConvert.DeserializeObject<DIMScriptProfile>(profileData.Content, SerializerSettings);
                var dimScript = JsonConvert.DeserializeObject<DeviceInteractionScript>(dimScriptProfile.ProfilePayload, SerializerSettings);
                return dimScript;
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.PIM, e, "PerformProfileSync: profileId={0}: ValidateDimScriptProfile FAILED", profileData.Id);
            }

            return null;
        }

        /// <summary>
        /// Same contract as ValidateSystemProfile: null on any parse failure or on JSON null
        /// content, otherwise the profile with the batch id stamped on it.
        /// </summary>
        private DeviceProfile ValidateDeviceProfile(IProfileData profileData)
        {
            DeviceProfile deviceProfile = null;

            try
            {
                deviceProfile = JsonConvert.DeserializeObject<DeviceProfile>(profileData.Content, SerializerSettings);
                deviceProfile.Id = profileData.Id;
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.PIM, e, "PerformProfileSync: profileId={0}: ValidateDeviceProfile FAILED", profileData.Id);
                deviceProfile = null;
            }
            return deviceProfile;
        }

        /// <summary>
        /// The steps run in a fixed order. First the profiles and their timestamps are recorded and
        /// the scripts added. Then the system profile and the device profiles are applied. Then
        /// Success receipts go to the whole batch, and finally the three DAOs are saved and
        /// ProfileSyncSuccessfulEvent is published. An exception in any step leaves this method and
        /// PerformProfileSync before Save and before the success event.
        /// </summary>
        private void ProfileSyncSuccessful(IEnumerable<ProfileData> profiles,
                                           IEnumerable<ProfileData> updatedProfiles,
                                           SystemProfile systemProfile,
                                           List<DeviceProfile> deviceProfiles,
                                           List<DeviceInteractionScript> deviceInteractionScripts,
                                           string cloudVerificationId,
                                           long timestamp)
        {
            Log.Info(LogEnum.PIM, "ProfileSyncSuccessful");
            var profileDAO = Repository.Get<IProfileDAO>();
            var scriptDAO = Repository.Get<IScriptDAO>();

            // Save valid profiles
            foreach (var up in updatedProfiles)
            {
                // Only ids 100 to 299 go to the profile DAO; script profiles are stored through
                // scriptDAO below. Every applied profile records the batch timestamp, so
                // IsNewProfileUpdate later rejects the same batch or an older one.
                if (up.Id >= 100 && up.Id < 300)
                {
                    profileDAO.AddProfile(up);
                }
                this.pimDAO.PimData.ProfileUpdateMap[up.Id] = timestamp;
                Log.Verify(LogEnum.PIM, "PerformProfileSync: profileId={0}: SAVED: {1}", up.Id, up.Content);
            }

            foreach (DeviceInteractionScript deviceInteractionScript in deviceInteractionScripts)
            {
                scriptDAO.AddScript(deviceInteractionScript);
            }

            // Handle profile-specific actions
            // ApplySystemProfileUpdate will result in ClearDataAndReset
            // Therefore, no receipts sent for profile updates
            if (systemProfile != null)
            {
                ApplySystemProfileUpdate(systemProfile);
            }

            deviceProfiles.ForEach(deviceProfile =>
            {
                ApplyDeviceProfileUpdate(deviceProfile);
            });

            // Send receipts
            foreach (var p in profiles)
            {
                // These receipts read content versions with the tolerant settings and are sent
                // before the DAOs are saved.
                var contentVersion = ExtractContentVersion(p, validate: false);
                SendProfileReceipt(p.Id, contentVersion, ResultCode.Success, cloudVerificationId);
            }

            // Commit all changes, or none if exception occurs
            profileDAO.Save();
            scriptDAO.Save();
            this.pimDAO.Save();

            Log.Verify(LogEnum.PIM, "ProfileSyncSuccessful: COMPLETE");
            ServiceUtil.Get<IEvent>().Publish<ProfileSyncSuccessfulEvent>();
        }

        /// <summary>
        /// Runs when any profile in the batch failed to parse. Every profile gets a FormatError
        /// receipt, including the ones that parsed, and nothing from the batch is stored or
        /// recorded in the timestamp map.
        /// </summary>
        private void ProfileSyncFailed(IEnumerable<ProfileData> profiles, string CloudVerificationId)
        {
            Log.Error(LogEnum.PIM, "ProfileSyncFailed");

            // Format error, send receipts
            foreach (var p in profiles)
            {
                var contentVersion = ExtractContentVersion(p, validate: false);
                SendProfileReceipt(p.Id, contentVersion, ResultCode.FormatError, CloudVerificationId);
            }

            ServiceUtil.Get<IEvent>().Publish<ProfileSyncFailedEvent>();
        }

        /// <summary>
        /// A reset request short-circuits everything else. Only BondLostEvent with ServerBondLost
        /// is published; the logging flags and the notification timing are left as they were.
        /// </summary>
        private void ApplySystemProfileUpdate(SystemProfile systemProfile)
        {
            if (systemProfile.ClearDataAndReset)
            {
                eventServices.Publish<BondLostEvent, ResultCode>(ResultCode.ServerBondLost);
                return;
            }

            // debugSettings is always false here, so both verbose flags come straight from the
            // incoming profile.
            bool debugSettings = false;
            ServiceUtil.Get<ILogging>().SetAppLoggingVerbose(systemProfile.AppLogging.Verbose || debugSettings);
            ServiceUtil.Get<IDevice>().SetProxyLoggingVerbose(systemProfile.DebugProxyLogging.Verbose || debugSettings);

            // The delay of the stored system profile is compared with the incoming one, and -1
            // stands for no stored profile. Example: stored 3 against incoming 3 does nothing.
            // With no stored profile, -1 is compared with 3, so the notification is rescheduled if
            // either scheduled profile is enabled.
            if ((this.SystemProfile?.ComplianceNotificationDelay ?? -1) != systemProfile.ComplianceNotificationDelay)
            {
                var scheduledFollowup = GetProfile<DeviceProfile>(ProfileType.ScheduledFollowUp);
                var scheduledDeviceCheck = GetProfile<DeviceProfile>(ProfileType.ScheduledDeviceCheck);
                if (scheduledFollowup?.WorkflowState == true || scheduledDeviceCheck?.WorkflowState == true)
                {
                    ScheduleDeviceConnectionProblemNotification();
                }
            }
        }

        /// <summary>
        /// Rebuilds the scheduled event for one device profile and keeps the connection-problem
        /// notification consistent with the state of the two scheduled profiles.
        /// </summary>
        private void ApplyDeviceProfileUpdate(DeviceProfile deviceProfile)
        {
            // Flush out internal event DAO, it will regenerated below
            pimEventDAO.Remove(deviceProfile.Id);

            // Create event: update internal event DAO containing scheduling and execution info
            if (deviceProfile.WorkflowState)
            {
                // An enabled profile without EventTime ends up with no event, since its old one
                // was removed above. ExtractEventData can also return null, for example for
                // user-initiated or stale schedules, with the same result.
                if (deviceProfile.EventTime != null)
                {
                    var eventData = ExtractEventData(deviceProfile);
                    if (eventData != null)
                    {
                        ScheduleEvent(eventData);
                    }
                }
                else
                {
                    Log.Error(LogEnum.PIM, "PerformProfileSync: profileId=0? MISSING event time...");
                }
            }

            // Schedule notification
            if (deviceProfile.Id == ProfileType.ScheduledDeviceCheck || deviceProfile.Id == ProfileType.ScheduledFollowUp)
            {
                // A notification is scheduled for the first time only when none is flagged as
                // scheduled and a system profile exists, because the alarm delay comes from it.
                // Otherwise it is cancelled when this profile is disabled and the other scheduled
                // profile is not enabled, and in every other case it is rescheduled. Example:
                // disabling the follow-up while the device check stays enabled reschedules the
                // alarm from the device check's event.
                if (deviceProfile.WorkflowState && !this.pimData.DeviceConnectionProblemNotificationScheduled)
                {
                    if (this.SystemProfile != null)
                    {
                        ScheduleDeviceConnectionProblemNotification();
                    }
                }
                else
                {
                    var otherProfile = deviceProfile.Id == ProfileType.ScheduledDeviceCheck ? GetProfile<DeviceProfile>(ProfileType.ScheduledFollowUp) : GetProfile<DeviceProfile>(ProfileType.ScheduledDeviceCheck);

                    if (!deviceProfile.WorkflowState && otherProfile?.WorkflowState != true)
                    {
                        CancelDeviceConnectionProblemNotification();
                    }
                    else
                    {
                        ScheduleDeviceConnectionProblemNotification();
                    }
                }
            }
        }

        /// <summary>
        /// Returns -1 when the content can't be parsed or holds no payload. Ids other than 100 and
        /// 200 to 299 are read as script profiles.
        /// </summary>
        private int ExtractContentVersion(ProfileData profileData, bool validate = true)
        {
            int contentVersion = -1;
            // With validate false the tolerant settings are used. Any exception is swallowed and
            // leaves -1.
            var settings = validate ? SerializerSettings : TolerantSerializerSettings;

            try
            {
                if (profileData.Id == ProfileType.System)
                {
                    var profileObject = JsonConvert.DeserializeObject<SystemProfile>(profileData.Content, settings);
                    if (profileObject != null)
                    {
                        contentVersion = profileObject.ContentVersion;
                    }
                }
                else  if (profileData.Id >= 200 && profileData.Id < 300)
                {
                    var profileObject = JsonConvert.DeserializeObject<DeviceProfile>(profileData.Content, settings);
                    if (profileObject != null)
                    {
                        contentVersion = profileObject.ContentVersion;
                    }
                }
                else
                {
                    // For script ids the version comes from the inner DeviceInteractionScript, not
                    // from the outer profile wrapper. A null ProfilePayload leaves -1.
                    var profileObject = JsonConvert.DeserializeObject<DIMScriptProfile>(profileData.Content, settings);
                    if (profileObject != null && profileObject.ProfilePayload != null)
                    {
                        var scriptObject = JsonConvert.DeserializeObject<DeviceInteractionScript>(profileObject.ProfilePayload, settings);

                        if (scriptObject != null)
                        {
                            contentVersion = scriptObject.ContentVersion;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return contentVersion;
        }

        // Device Interaction Scripts - synchronization with IoT Hub
        public void HandleStaticScriptSync(string base64EncodedDeviceScripts, bool signatureValid, string cloudVerificationId)
        {
            if (base64EncodedDeviceScripts != null)
            {
                if (signatureValid)
                {
                    Log.Verify(LogEnum.PIM, "FW: init: signature validation successful");

                    if (Repository.Get<IAppDAO>().AppData.SetupComplete) // Setup Complete?
                    {
                        PerformStaticScriptSync(base64EncodedDeviceScripts, cloudVerificationId);
                    }
                    else
                    {
                        // Setup Incomplete or just restarted in middle of setup
                        // Just restarted
                        if (PairingInProgress)
                        {
                            // Work around to prevent enqueueing Static Script Receipt sent during pairing
                            ServiceUtil.Get<IEvent>().Publish<ScriptUpdateMessageEvent, string>(base64EncodedDeviceScripts);
                        }
                        else
                        {
                            SendStaticScriptReceipt(-1, ResultCode.Unknown, cloudVerificationId);
                        }
                    }
                }
                else
                {
                    Log.Verify(LogEnum.PIM, "FW: init and processed: signature validation FAILED");
                    SendStaticScriptReceipt(-1, ResultCode.SignatureValidationFailed, cloudVerificationId);
                    ServiceUtil.Get<IEvent>().Publish<DeviceScriptSyncFailedEvent>();
                }
            }
            else
            {
                SendStaticScriptReceipt(-1, ResultCode.ScriptSyncError, cloudVerificationId);
                ServiceUtil.Get<IEvent>().Publish<DeviceScriptSyncFailedEvent>();
            }
        }

        /// <summary>
        /// Decodes the base64 text into zip bytes and installs the scripts under the same lock as
        /// profile syncs. On success the script and PIM DAOs are both saved, because the sequence
        /// map lives in PIM data, and the Success receipt carries the bundle's content version.
        /// Failure happens only when the bundle could not be read; then nothing is saved and the
        /// FormatError receipt carries -1.
        /// </summary>
        public bool PerformStaticScriptSync(string base64EncodedDeviceScripts, string cloudVerificationId)
        {
            lock (profileSyncLock)
            {
                Log.Info(LogEnum.PIM, "PerformStaticScriptSync");

                byte[] deviceInteractionScriptsZipData = Convert.FromBase64String(base64EncodedDeviceScripts);
                var result = UpdateDeviceInteractionScripts(deviceInteractionScriptsZipData);

                if (result.Item1)
                {
                    Repository.Get<IScriptDAO>().Save();
                    Repository.Get<IPimDAO>().Save();
                    SendStaticScriptReceipt(result.Item2, ResultCode.Success, cloudVerificationId);

                    Log.Verify(LogEnum.PIM, "PerformStaticScriptSync: pim.DeviceScripts Sync COMPLETE");
                    ServiceUtil.Get<IEvent>().Publish<DeviceScriptSyncSuccessfulEvent>();

                    return true;
                }
                else
                {
                    // Format error, send receipt
                    Log.Verify(LogEnum.PIM, "FW: static: ERROR - SendStaticScriptReceipt: PerformStaticScriptSync FAILED");
                    SendStaticScriptReceipt(result.Item2, ResultCode.FormatError, cloudVerificationId);
                    ServiceUtil.Get<IEvent>().Publish<DeviceScriptSyncFailedEvent>();

                    return false;
                }
            }
        }

        /// <summary>
        /// Queues the receipt on a background task and returns at once; the result of the send is
        /// not observed. The verification id is set on the receipt and also passed to
        /// EnqueueAndSend.
        /// </summary>
        private void SendStaticScriptReceipt(int contentVersion, ResultCode resultCode, string cloudVerificationId)
        {
            TaskUtil.FireAndForget<bool>(() => ((ICloudIoTHub)ServiceUtil.Get<ICloud>()).EnqueueAndSend(new StaticScriptReceipt()
                                                                                        {
                                                                                            ContentVersion = contentVersion,
                                                                                            ResultCode = resultCode,
                                                                                            cloudVerificationId = cloudVerificationId
                                                                                        }, cloudVerificationId),
                                                                                        null);
        }

        /// <summary>
        /// Returns (valid, contentVersion). A bundle that unzips and parses is valid even when it
        /// has no Scripts dictionary. Its scripts are added to the script DAO without saving, and
        /// the bundle's SequenceMap, which may be null, replaces the whole PIM sequence map. An
        /// unreadable bundle returns (false, -1) and changes nothing.
        /// </summary>
        private (bool, int) UpdateDeviceInteractionScripts(byte[] deviceInteractionScriptsZipData)
        {
            bool fileValid = false;
            int contentVersion = -1;

            if (deviceInteractionScriptsZipData != null)
            {
                StaticDeviceScripts staticDeviceScripts = UnzipDeviceInteractionScripts(deviceInteractionScriptsZipData);

                if (staticDeviceScripts != null)
                {
                    contentVersion = staticDeviceScripts.ContentVersion;

                    // Informational log of DIM version for verification
                    string dimVersion = "Unknown";
                    // The DIM version of the first script is only written to the log. It shows
                    // Unknown when Scripts is null or empty.
                    string firstKey = staticDeviceScripts.Scripts?.Keys?.FirstOrDefault();

                    if (firstKey != null)
                    {
                        dimVersion = staticDeviceScripts.Scripts[firstKey].DimVersion;
                    }

                    Log.Verify(LogEnum.PIM, "UpdateDeviceInteractionScripts: contentVersion={0}, dimVersion={1}", contentVersion, dimVersion);

                    if (staticDeviceScripts.Scripts != null)
                    {
                        foreach (var deviceScript in staticDeviceScripts.Scripts.Values)
                        {
                            Repository.Get<IScriptDAO>().AddScript(deviceScript);
                        }
                    }

                    Repository.Get<IPimDAO>().PimData.ScriptSequenceMap = staticDeviceScripts.SequenceMap;
                    fileValid = true;
                }
            }

            return (fileValid, contentVersion);
        }

        /// <summary>
        /// Reads every non-directory entry as UTF-8 JSON and deserializes it with the strict
        /// settings; when there is more than one file, the last one parsed wins. A failure is
        /// logged, and the method returns what it had so far, which is null unless an earlier entry
        /// already parsed.
        /// </summary>
        private StaticDeviceScripts UnzipDeviceInteractionScripts(byte[] deviceInteractionScriptsZipData)
        {
            StaticDeviceScripts returnValue = null;

            try
            {
                using (var zip = new MemoryStream(deviceInteractionScriptsZipData))
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Read))
                {
                    // Iterate files (there should only be one)
                    foreach (var entry in archive.Entries)
                    {
                        // Skip the directory
                        if (!string.IsNullOrEmpty(entry.Name))
                        {
                            // Read the file
                            using (var reader = entry.Open())
                            using (var memoryStream = new MemoryStream())
                            {
                                // Convert file to JSON object
                                reader.CopyTo(memoryStream);

                                var json = Encoding.UTF8.GetString(memoryStream.ToArray());
                                returnValue = JsonConvert.DeserializeObject<StaticDeviceScripts>(json, SerializerSettings);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.PIM, e, "UnzipDeviceInteractionScripts: Error while unpacking files");
            }

            return returnValue;
        }

        /// <summary>
        /// Handle profile and dim script objects, performing any necessary profile specific actions
        /// </summary>
        /// <param name="profile">Profile to handle notification for.</param>
        /// <returns>The profile content as an object</returns>
        public IProfile UpdateProfile(IProfileData profile)
        {
            IProfile returnValue = null;
            try
            {
                Log.Verify(LogEnum.PIM, "UpdateProfile: profileId={0}: SAVED: {1}", profile.Id, profile.Content);

                if (profile.Id == ProfileType.System)
                {
                    var systemProfile = JsonConvert.DeserializeObject<SystemProfile>(profile.Content, SerializerSettings);
                    if (systemProfile != null)
                    {
                        systemProfile.Id = profile.Id;
                        returnValue = systemProfile;

                        // -1 stands for no stored system profile, so the first system profile
                        // always leads to the enabled-state check.
                        if ((this.SystemProfile?.ComplianceNotificationDelay ?? -1) != systemProfile.ComplianceNotificationDelay)
                        {
                            var scheduledFollowup = GetProfile<DeviceProfile>(ProfileType.ScheduledFollowUp);
                            var scheduledDeviceCheck = GetProfile<DeviceProfile>(ProfileType.ScheduledDeviceCheck);
                            if (scheduledFollowup?.WorkflowState == true || scheduledDeviceCheck?.WorkflowState == true)
                            {
                                ScheduleDeviceConnectionProblemNotification();
                            }
                        }

						if (systemProfile.ClearDataAndReset) 
						{
							eventServices.Publish<BondLostEvent, ResultCode>(ResultCode.ServerBondLost);
						}
                    }
                    else
                    {
                        Log.Info(LogEnum.PIM, "UpdateProfile: invalid system: content={0}", profile.Content);
                    }
                }
                else if (profile.Id == ProfileType.DirectAlertScript)
                {
                    // Null content or a null payload throws here, is caught, and the method
                    // returns null. The script takes the outer profile's ContentVersion,
                    // overriding whatever the payload held.
                    var profileObject = JsonConvert.DeserializeObject<DIMScriptProfile>(profile.Content, SerializerSettings);
                    profileObject.Id = profile.Id;

                    var scriptObject = JsonConvert.DeserializeObject<DeviceInteractionScript>(profileObject.ProfilePayload, SerializerSettings);
                    scriptObject.ContentVersion = profileObject.ContentVersion;

                    Repository.Get<IScriptDAO>().AddScript(scriptObject);

                    // Before setup is complete the script is only added to the DAO, without Save.
                    if (Repository.Get<IAppDAO>().AppData.SetupComplete)
                    {
                        Repository.Get<IScriptDAO>().Save();
                    }

                    returnValue = profileObject;
                }
                else
                {
                    // Any id other than the system and direct-alert ids is treated as a device
                    // profile. The event and notification steps match ApplyDeviceProfileUpdate,
                    // except that an enabled profile without EventTime is not logged.
                    var deviceProfile = JsonConvert.DeserializeObject<DeviceProfile>(profile.Content, SerializerSettings);
                    deviceProfile.Id = profile.Id;

                    // Flush out internal event DAO, it will regenerated below
                    pimEventDAO.Remove(profile.Id);

                    // Create event: update internal event DAO contining scheduling and execution info
                    if (deviceProfile.WorkflowState && deviceProfile.EventTime != null)
                    {
                        var eventData = ExtractEventData(deviceProfile);
                        if (eventData != null)
                        {
                            ScheduleEvent(eventData);
                        }
                    }

                    if (deviceProfile.Id == ProfileType.ScheduledDeviceCheck || deviceProfile.Id == ProfileType.ScheduledFollowUp)
                    {
                        if (deviceProfile.WorkflowState && !this.pimData.DeviceConnectionProblemNotificationScheduled)
                        {
                            if (this.SystemProfile != null)
                            {
                                ScheduleDeviceConnectionProblemNotification();
                            }
                        }
                        else
                        {
                            var otherProfile = deviceProfile.Id == ProfileType.ScheduledDeviceCheck ? GetProfile<DeviceProfile>(ProfileType.ScheduledFollowUp) : GetProfile<DeviceProfile>(ProfileType.ScheduledDeviceCheck);

                            if (!deviceProfile.WorkflowState && otherProfile?.WorkflowState != true)
                            {
                                CancelDeviceConnectionProblemNotification();
                            }
                            else 
                            {
                                ScheduleDeviceConnectionProblemNotification();
                            }
                        }
                    }

                    returnValue = deviceProfile;
                }

                ServiceUtil.Get<IEvent>().Publish<ProfileUpdateEvent, int>(profile.Id);
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.PIM, e, "UpdateProfile: RTE: {0}", profile.Id);
            }

            return returnValue;
        }

        /// <summary>
        /// Create a profile receipt
        /// </summary>
        /// <param name="workflowId">The workflow id</param>
        /// <param name="contentVersion">The latest content version</param>
        /// <param name="resultCode">The result of workflow or profile update</param>
        /// <param name="pauseAfterSending">If true, pause the thread for 5 milliseconds, default true</param>
        public void SendProfileReceipt(int workflowId, int contentVersion, ResultCode resultCode, string CloudVerificationId = null, bool pauseAfterSending = true)
        {
            // The verification id is not put on the receipt object; it is only passed to
            // EnqueueAndSend. Sending runs on a background task whose result is not observed.
            var receipt = new ProfileReceipt
            {
                WorkflowId = workflowId,
                ContentVersion = contentVersion,
                ResultCode = resultCode
            };

            Log.Verify(LogEnum.PIM, "FW: init: SendProfileReceipt: type={0}, time={1}, workflowId={2}",
                                     receipt.Type, receipt.AppTime, receipt.WorkflowId);

            TaskUtil.FireAndForget<bool>(() => ((ICloudIoTHub)ServiceUtil.Get<ICloud>()).EnqueueAndSend(receipt, CloudVerificationId), null);

            // With the default pause, each receipt blocks the calling thread for 5 ms. A
            // 10-profile batch therefore spends at least 50 ms sleeping, and during a sync that
            // time is spent inside profileSyncLock.
            if (pauseAfterSending)
            {
                Thread.Sleep(5);
            }
        }

        // Convert the PIM eventTime to the next scheduling part of the day
        private long NextPeriodic(long eventTime, long intervalSeconds, bool rescheduleWithInterval = false)
        {
            var currentOffset = TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now);
            DateTimeOffset eventDateTimeOffset = DateTimeOffset.FromUnixTimeSeconds(eventTime).UtcDateTime;
            var eventOffset = TimeZoneInfo.Local.GetUtcOffset(eventDateTimeOffset);
            Log.Debug(LogEnum.PIM, "NextPeriodic: eventTime={0}, ISO={1}, intervalSeconds={2}", eventTime, eventDateTimeOffset.LogFormat(), intervalSeconds);
            Log.Debug(LogEnum.PIM, "NextPeriodic: currentOffset={0}", currentOffset.ToString());
            Log.Debug(LogEnum.PIM, "NextPeriodic: eventOffset={0}", eventOffset.ToString());

            long nextUnixTime;

            var now = DateTimeOffset.Now;
            Log.Debug(LogEnum.PIM, "NextPeriodic: START: now={0}", now.LogFormat());

            // Example: eventTime 32400 reads 09:00 in UTC fields on the epoch day. At offset
            // +02:00 this becomes 09:00+02:00 on that day, which is past, so the time is moved to
            // today.
            var nextTime = new DateTimeOffset(eventDateTimeOffset.Year, eventDateTimeOffset.Month, eventDateTimeOffset.Day, eventDateTimeOffset.Hour, eventDateTimeOffset.Minute, eventDateTimeOffset.Second, currentOffset);
            Log.Debug(LogEnum.PIM, "NextPeriodic: ISO: nextTime={0}", nextTime.LogFormat());

            // See if we need to increment event time
            if (nextTime <= now || rescheduleWithInterval)
            {
                // Add the interval seconds repeatedly until greater than current time

                if (rescheduleWithInterval)
                {
                    Log.Debug(LogEnum.PIM, "NextPeriodic: rescheduleWithInterval RESCHEDULE REQUESTED");
                }
                else
                {
                    Log.Debug(LogEnum.PIM, "NextPeriodic: nextTime <= now - RESCHEDULING");
                }

                // Using time of day for interval calculation
                var eventTs = nextTime.TimeOfDay;
                // Example of a forced reschedule: now is 10:00 local, the event is at 09:00 and
                // the interval is 86400 s. This gives today 09:00, then tomorrow 09:00, which is
                // after now and is returned. The forced path always adds at least one interval,
                // even when today's time is still ahead.
                nextTime = new DateTimeOffset(now.Year, now.Month, now.Day, eventTs.Hours, eventTs.Minutes, eventTs.Seconds, currentOffset);
                Log.Debug(LogEnum.PIM, "NextPeriodic: add 1 interval: nextTime={0}", nextTime.LogFormat());
                nextTime = nextTime.AddSeconds(intervalSeconds);
                Log.Debug(LogEnum.PIM, "NextPeriodic: add 1 interval: new nextTime={0}", nextTime.LogFormat());

                while (nextTime <= now)
                {
                    nextTime = nextTime.AddSeconds(intervalSeconds);
                    Log.Debug(LogEnum.PIM, "NextPeriodic: add 1 interval: new nextTime={0}", nextTime.LogFormat());
                }
            }

            Log.Debug(LogEnum.PIM, "NextPeriodic: RETURN: nextTime={0} offset={1}, next time UTC={2}, now={3}", nextTime.FormatForDisplay("{0:g}"),
                                                                                                                   currentOffset,
                                                                                                                   nextTime.FormatUtc("{0:g}"),
                                                                                                                   eventDateTimeOffset.LogFormat());
            nextUnixTime = nextTime.ToUnixTimeSeconds();

            return nextUnixTime;
        }

        /// <summary>
        /// Extract payload data from a device profile
        /// </summary>
        /// <param name="profile">The device profile</param>
        /// <returns>An IPimEventData</returns>
        public IPIMEventData ExtractEventData(DeviceProfile profile, bool rescheduleWithInterval = false)
        {
            try
            {
                // Immediate upload will trigger the device to report any pass/fail test results.
               bool upload = false;
                long scheduled = 0;

                // Disabled profiles never get an event.
                if (profile.WorkflowState == false)
                {
                    return null;
                }

                // This is the local UTC offset right now. It is used both to find the next
                // scheduled entry and to rebuild that entry further down.
                var offset = TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now);

                // Event types are matched after upper-casing, so any letter case works. A null
                // EventTime or EventType throws; the exception is caught and the method returns
                // null.
                switch (profile.EventTime.EventType.ToUpper())
                {
                    case "SCHEDULED":
                        // Scheduled entries are millisecond epochs that hold local wall-clock time
                        // as if it were UTC, so now is shifted by the local offset before the
                        // comparison. The first entry in list order that is after now is used, not
                        // necessarily the smallest. 0, the default when no entry qualifies, means
                        // no event.
                        var time = profile.EventTime.EventSchedule.Scheduled
                                                                   .FirstOrDefault(i => i > (DateTimeOffset.UtcNow.Add(offset).ToUnixTimeMilliseconds()));

                        if (time == 0)
                        {
                            Log.Debug(LogEnum.PIM, "ExtractEventData: profileId={0} time=0", profile.Id);
                            return null;
                        }
                        scheduled = time;
                        break;

                    case "PERIODIC":
                        // EventInterval is in minutes, so 1440 becomes 86400 seconds. NextPeriodic
                        // then moves the profile's base time forward from there.
                        long periodicInterval = (long)TimeSpan.FromMinutes(profile.EventTime.EventSchedule.Periodic.EventInterval).TotalSeconds;
                        long periodicScheduledTime = profile.EventTime.EventSchedule.Periodic.EventTime;

                        if (periodicInterval <= 0)
                        {
                            Log.Error(LogEnum.PIM, "ExtractEventData: profileId={0} BAD periodic interval={1}", profile.Id, periodicInterval);
                            return null;
                        }

                        periodicScheduledTime = NextPeriodic(periodicScheduledTime, periodicInterval, rescheduleWithInterval);
                        Log.Info(LogEnum.PIM, "ExtractEventData: profileId={0} event={1} interval={2}, next scheduled local={3} s={4}", profile.Id,
                                                                                                                                        profile.EventTime.EventSchedule.Periodic.EventTime,
                                                                                                                                        periodicInterval,
                                                                                                                                        DateTimeOffset.FromUnixTimeSeconds(periodicScheduledTime).LogFormat(),
                                                                                                                                        periodicScheduledTime);
                        scheduled = periodicScheduledTime;
                        upload = true;
                        break;

                    case "ONESHOT":
                        // One-shot events are due immediately, counted in seconds. They are the
                        // only kind that keeps the upload flag false.
                        var now = DateTimeOffset.UtcNow;
                        scheduled = now.ToUnixTimeSeconds();
                        Log.Debug(LogEnum.PIM, "ExtractEventData: profileId={0} ONESHOT!", profile.Id);
                        break;

                    case "USERINITIATED":
                        Log.Debug(LogEnum.PIM, "ExtractEventData: profileId={0} USER INITIATED workflow", profile.Id);
                        return null;

                    default:
                        Log.Error(LogEnum.PIM, "ExtractEventData: profileId={0} UNKNOWN event type={1}", profile.Id, profile.EventTime.EventType);
                        return null;
                }

                // Converts the chosen millisecond entry to seconds by relabelling its UTC fields
                // with the current offset. Example: an entry whose UTC fields read 14:30 becomes
                // 14:30 local, which is 12:30 UTC at offset +02:00. Entries that are past after
                // this shift return null.
                if (profile.EventTime.EventType.ToUpper() == "SCHEDULED")
                {
                    // Scheduled - need to take into account current offset built around epoch
                    var eventLocal = DateTimeOffset.FromUnixTimeMilliseconds(scheduled);
                    DateTimeOffset eventTS = eventLocal.UtcDateTime;
                    var eventOffset = new DateTimeOffset(eventTS.Year, eventTS.Month, eventTS.Day, eventTS.Hour, eventTS.Minute, eventTS.Second, offset);

                    // Do not accept stale scheduled date/times
                    if (eventOffset < DateTimeOffset.Now)
                    {
                        Log.Info(LogEnum.PIM, "ExtractEventData: IGNORING stale time={0}", eventOffset.FormatTimeForDisplay());
                        return null;
                    }

                    Log.Info(LogEnum.PIM, "ExtractEventData: event local={0} offset={1} UTC={2} eventOffset={3}", eventOffset.LocalDateTime.FormatForDisplay("{0:g}"),
                                                                                                          offset,
                                                                                                          eventTS.LogFormat(),
                                                                                                            eventOffset.ToUniversalTime().LogFormat());

                    scheduled = eventOffset.ToUnixTimeSeconds();
                    Log.Debug(LogEnum.PIM, "ExtractEventData: ****** work around = {0}", scheduled);
                    upload = true;
                }

                // The offset passed to Create is the local offset at the scheduled instant, which
                // can differ from the current offset across a daylight-saving change.
                var scheduledOffsetTS = DateTimeOffset.FromUnixTimeSeconds(scheduled);
                var scheduledUTC = (DateTimeOffset)scheduledOffsetTS.UtcDateTime;
                var scheduledOffset = TimeZoneInfo.Local.GetUtcOffset(scheduledUTC);

                return pimEventDAO.Create(profile.Id, scheduled, scheduledOffset, upload);
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.PIM, e, "ExtractEventData: RTE");
            }
            return null;
        }

        /// <summary>
        /// Schedule an event with the data provided in the profile.
        /// </summary>
        /// <param name="eventData">The event data extracted from the profile</param>
        /// <returns>True if successful, false otherwise</returns>
        public bool ScheduleEvent(IPIMEventData eventData)
        {
            try
            {
                // The profile is loaded only for the log line, but a missing profile or a null
                // eventData throws here and is caught. So the event is stored only when its
                // profile exists, and callers can pass a null result from ExtractEventData
                // straight in and get false.
                var profile = GetProfile<DeviceProfile>(eventData.Id);

                Log.Verify(LogEnum.PIM, "ScheduleEvent for profileName={0}, pfofileEventType={1}, DAO={2}, local={3}, ISO={4}, repeating={5}",
                                         profile.Name,
                                         profile.EventTime.EventType,
                                         eventData.Scheduled,
                                         DateTimeOffset.FromUnixTimeSeconds(eventData.Scheduled).LogFormat(),
                                         DateTimeOffset.FromUnixTimeSeconds(eventData.Scheduled).ToLocalTime().LogFormat(),
                                         (eventData.Repeating ? "Yes" : "No"));

                pimEventDAO.Add(eventData);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.PIM, e, "ScheduleEvent E: eventId = {0}", eventData?.Id);
            }

            return false;
        }

        /// <summary>
        /// Get a list of IDeviceProfile objects from a list of IScheduledProfile objects.
        /// </summary>
        /// <param name="eventData">An IEnumerable of IScheduledProfile objects</param>
        /// <returns>An IEnumerable of IDeviceProfile objects</returns>
        public IEnumerable<DeviceProfile> GetDue(IEnumerable<IPIMEventData> eventData)
        {
            // Returns a lazy sequence, so the profiles are loaded again on every enumeration. An
            // event is due when its time in seconds is at or before now. A due event whose profile
            // is missing yields a null entry.
            if (eventData == null)
            {
                return null;
            }

            return eventData.Where(i => i.Scheduled <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                            .Select(i => GetProfile<DeviceProfile>(i.Id));
        }

        /// <summary>
        /// Sorts a list of IDeviceProfile objects by workflow priority and returns the highest priority.
        /// </summary>
        /// <param name="profiles">An enumerable of IDeviceProfile objects to sort.</param>
        /// <returns>The IDeviceProfile object with the highest priority.</returns>
        public DeviceProfile GetHighestPriority(IEnumerable<DeviceProfile> profiles)
        {
            try
            {
                // OrderByDescending with the priority comparer puts the highest Priority value
                // first, and ids with equal priority keep their input order because the sort is
                // stable. An empty input gives null. A null entry makes the key selector throw,
                // and that or any other exception is logged and gives null.
                return profiles.OrderByDescending(i => i.Id, new PIMPriorityComparer(SystemProfile?.WorkflowPriority.ToList())).
                                FirstOrDefault();
            }
            catch (NullReferenceException e)
            {
                Log.Error(LogEnum.PIM, e, "GetHighestPriority RTE");
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.PIM, e, "Sort E");
            }
            return null;
        }

        /// <summary>
        /// Retrieve the highest priority, scheduled profile that is ready to run.
        /// </summary>
        /// <returns>A device profile</returns>
        public DeviceProfile RetrieveDueProfile(DeviceProfile deviceInitiatedProfile = null)
        {
            DeviceProfile deviceProfile = null;

            try
            {
                // A remote compatibility state of block, in any letter case, stops all scheduled
                // work by returning null.
                if (Repository.Get<IRemoteConfigDAO>().RemoteConfigData.Compatibility?.State?.Equals("block", StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    Log.Info(LogEnum.PIM, "RetrieveDueProfile: Sending to the Service Required screen");
                    return null;
                }

                var scheduledEvents = GetScheduledEvents();
                var deviceProfiles = GetDue(scheduledEvents);

                Log.Debug(LogEnum.PIM, "RetrieveDueProfile: Time={0}", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                Log.Debug(LogEnum.PIM, "RetrieveDueProfile: ScheduledEvents={0}", string.Join("\n", scheduledEvents.Select(i => i.ToString())));
                // deviceProfiles is lazy, so this log line and the AddRange below each reload the
                // profiles from storage.
                Log.Debug(LogEnum.PIM, "RetrieveDueProfile: DeviceProfiles={0}", JArray.FromObject(deviceProfiles).ToString(Newtonsoft.Json.Formatting.None));

                var listProfiles = new List<DeviceProfile>();

                listProfiles.AddRange(deviceProfiles);
                // A profile that the device asked for competes with the due ones on priority and
                // is not guaranteed to win.
                if (deviceInitiatedProfile != null)
                {
                    listProfiles.Add(deviceInitiatedProfile);
                }

                deviceProfile = GetHighestPriority(listProfiles);
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.PIM, e, "RetrieveSoonestDueProfile E");
            }

            return deviceProfile;
        }

        /// <summary>
        /// Attempts to determine whether the exclusion criteria are met or not.
        /// </summary>
        /// <param name="profile">The payload to evaluate exclusion criteria for.</param>
        /// <returns>The reason why the exclusion criteria was not met.</returns>
        public ExclusionCriteriaResult EvaluateExclusionCriteria(DeviceProfile profile, bool userInitiated)
        {
            try
            {
                // Queue Depth
                var uploadQueueDepth = ServiceUtil.Get<ICloud>().GetQueueDepthCount();
                var uploadQueueDepthMax = Repository.Get<IRemoteConfigDAO>().RemoteConfigData.MaxQueueDepth;

                // Example: with a maximum of 50 and 50 items queued, the run is refused.
                if (uploadQueueDepth >= uploadQueueDepthMax)
                {
                    Log.Info(LogEnum.PIM, "EvaluateExclusionCriteria: ExclusionCriteriaResult.UploadQueueDepth {0} >= {1}", uploadQueueDepth, uploadQueueDepthMax);
                    return ExclusionCriteriaResult.UploadQueueDepth;
                }

                if (userInitiated == false)
                {
                    // Background Connection attempts retry interval
                    EvaluateBackgroundConnectionAttemptIntervalControl();
                    // Example with RetryCount 3 and RetryDelay 60: three allowed background runs
                    // raise the count to 3. The fourth call stamps a delay at now, puts the count
                    // back to 0 and is refused, as is every background call for the next 60
                    // minutes. The first call after that resets the throttle and counts as attempt
                    // 1.
                    if (pimData.AttemptDelayTimestamp != null)
                    {
                        // A missing delay setting is read as 0 minutes, so a delay that has
                        // started expires at once.
                        TimeSpan resetInterval = TimeSpan.FromMinutes(this.SystemProfile?.BackgroundConnectionAttemptIntervalControl?.RetryDelay ?? 0);
                        var resetTimestamp = pimData.AttemptDelayTimestamp?.Add(resetInterval) ?? DateTimeOffset.UtcNow;

                        if (DateTimeOffset.UtcNow < resetTimestamp)
                        {
                            Log.Verify(LogEnum.PIM, "EvaluateExclusionCriteria: Timestamp {0} Exclusion Criteria (background connection attempts) NOT met", resetTimestamp.LogFormat());
                            return ExclusionCriteriaResult.BackgroundConnectionAttempts;
                        }
                        else
                        {
                            ResetBackgroundConnectionAttemptIntervalControl(BackgroundConnectionResetTrigger.Expired);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.PIM, e, "EvaluateExclusionCriteria RTE");
            }

            if (userInitiated == false)
            {
                IncrementBackgroundConnectionAttemptIntervalControlAttempts();
            }

            return ExclusionCriteriaResult.Success;
        }

        /// <summary>
        /// Get the payloads to reschedule (typically a periodic; more labels may be defined).
        /// NB Assumption - all scheduled events are periodic
        /// </summary>
        /// <param name="completed"></param>
        /// <returns>A list of payloads to reschedule</returns>
        public IEnumerable<DeviceProfile> PayloadsToRescheduleWorkflow(DeviceProfile completed)
        {
            List<DeviceProfile> returnValue = new List<DeviceProfile>();

            try
            {
                var completedLabel = completed.UploadPayloadLabel;
                var allEvents = pimEventDAO.GetAll();
                foreach (var e in allEvents)
                {
                    var profile = GetProfile<DeviceProfile>(e.Id);
                    if (profile.PayloadsToRescheduleWorkflow != null && profile.PayloadsToRescheduleWorkflow.Contains(completedLabel))
                    {
                        returnValue.Add(profile);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.PIM, e, "PayloadsToRescheduleWorkflow E");
            }

            return returnValue;
        }

        /// <summary>
        /// Update internal workflow structures after profile execution success.
        /// This method will reschedule periodic profiles if required.
        /// </summary>
        /// <returns>True if successful, false otherwise</returns>
        public bool ProfileExecutionSuccessful(DeviceProfile profile, bool payloadGenerated)
        {
            bool returnValue = false;
            bool resetNotification = false;
            try
            {
                // Reset the background connection attempts retry interval
                ResetBackgroundConnectionAttemptIntervalControl(BackgroundConnectionResetTrigger.ProfileExecutionSuccessful);

                if (profile.Id == ProfileType.ScheduledFollowUp || profile.Id == ProfileType.ScheduledDeviceCheck)
                {
                    // These two values back MostRecentSuccessfulDeviceInteractionTimestamp and are
                    // saved in the finally block.
                    pimData.MostRecentSuccessfulDeviceInteractionTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    pimData.MostRecentDeviceInteractionStatus = true;

                    resetNotification = true;
                }

                // Re-schedule any periodics that are tied to this completing profile
                // such as periodic reads in any profile
                bool rescheduledFinishedPayload = false;
                // Rescheduling always adds at least one interval, so a profile that has just run
                // does not become due again at the same time.
                bool rescheduleWithInterval = true;
                if (payloadGenerated)
                {
                    Log.Debug(LogEnum.PIM, "ProfileExecutionSuccessful: rescheduling any periodic payloads specified");
                    foreach (var recheduleItem in PayloadsToRescheduleWorkflow(profile))
                    {
                        // Only reschedule if Periodic
                        if (recheduleItem.EventTime.EventType.ToUpper() == "PERIODIC")
                        {
                            ScheduleEvent(ExtractEventData(recheduleItem, rescheduleWithInterval));

                            // Track whether or not the profile that just executed was rescheduled
                            if (recheduleItem.Id == profile.Id)
                            {
                                rescheduledFinishedPayload = true;
                            }
                        }
                    }
                }

                // Update or remove this event in the internal event DAO
                if (profile.Id <= 0)
                {
                    returnValue = false;
                }
                else
                {
                    returnValue = true;
                    // Look up internal workflow data based on passed in id
                    IPIMEventData pimEventData = pimEventDAO.Get(profile.Id);

                    // When this profile was rescheduled as one of its own linked payloads, its
                    // event is not rescheduled a second time.
                    if (rescheduledFinishedPayload)
                    {
                        Log.Info(LogEnum.PIM, "ProfileExecutionSuccessful: SKIPPING RESCDHEDULING: profile WAS already rescheduled");
                        if (profile.Id == ProfileType.ScheduledFollowUp || profile.Id == ProfileType.ScheduledDeviceCheck)
                        {
                            resetNotification = true;
                        }
                    }
                    else if (pimEventData != null && pimEventData.Repeating)
                    {
                        IPIMEventData rescheduleData = ExtractEventData(profile, rescheduleWithInterval);

                        // Create new event data to save to the internal event DAO if periodic
                        if (rescheduleData != null)
                        {
                            Log.Info(LogEnum.PIM, "ProfileExecutionSuccessful: Payload {0} periodic, scheduling with new workflow data", profile.Id);
                            returnValue = ScheduleEvent(rescheduleData);
                            if (returnValue && (profile.Id == ProfileType.ScheduledFollowUp || profile.Id == ProfileType.ScheduledDeviceCheck))
                            {
                                resetNotification = true;
                            }
                        }
                        else
                        {
                            // Payload not found or not set to start a workflow, remove so it doesn't get processed again
                            Log.Info(LogEnum.PIM, "ProfileExecutionSuccessful: Payload {0} NOT FOUND or workflow not set", profile.Id);
                            pimEventDAO.Remove(profile.Id);
                        }
                    }
                    else
                    {
                        // Remove so it doesn't get processed again
                        Log.Info(LogEnum.PIM, "ProfileExecutionSuccessful: Removing non-repeating profile: {0}", profile.Id);
                        pimEventDAO.Remove(profile.Id);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.PIM, e, "ProfileExecutionSuccessful {0}", profile.Id);
            }
            finally
            {
                // Store onto disk the PIM event data and general PIM data
                pimDAO.Save();
                pimEventDAO.Save();

                // For the two scheduled profiles the notification is always cancelled first.
                // resetNotification is normally already true for them, so the notification is then
                // scheduled again from the new earliest event. Errors while scheduling are logged
                // and do not change the return value.
                if (profile.Id == ProfileType.ScheduledFollowUp || profile.Id == ProfileType.ScheduledDeviceCheck)
                {
                    CancelDeviceConnectionProblemNotification();
                }

                if (resetNotification)
                {
                    try
                    {
                        ScheduleDeviceConnectionProblemNotification();
                    }
                    catch (Exception e)
                    {
                        Log.Error(LogEnum.PIM, e, "ProfileExecutionSuccessful: EXCEPTION");
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Update internal state of PIM after failed execution.
        /// This method will reschedule periodic profiles if required.
        /// Otherwise, the non-periodic profiles will be removed from the internal structures.
        /// </summary>
        public void ProfileExecutionFailed(DeviceProfile profile, bool userInitiated)
        {
            if (profile.Id == ProfileType.ScheduledFollowUp || profile.Id == ProfileType.ScheduledDeviceCheck)
            {
                this.pimData.MostRecentDeviceInteractionStatus = false;
            }

            // Evaluate the background connection attempts retry interval reset trigger
            EvaluateBackgroundConnectionAttemptIntervalControl();

            try
            {
                // Retry logic 
                if (profile.RetryOnFailure == true)
                {
                    // Rebuild retry data
                    var pimEventData = pimEventDAO.Get(profile.Id);

                    // Set the retry flag but leave the original time alone
                    if (pimEventData.Retry == false)
                    {
                        // The original time is kept, so once it is past, GetDue keeps treating the
                        // event as due.
                        pimEventData.Retry = true;
                    }

                    Log.Debug(LogEnum.PIM, "ProfileExecutionFailed: Retry={0}", pimEventData.ToString());
                    Log.Verify(LogEnum.PIM, "ProfileExecutionFailed: Workflow failed, retrying {0}", profile.Name);
                }
                else if (profile.EventTime != null && profile.EventTime.EventType != null && profile.EventTime.EventType.ToUpper().Equals("PERIODIC"))
                {
                    bool rescheduleWithInterval = true;
                    ScheduleEvent(ExtractEventData(profile, rescheduleWithInterval));
                }
                else
                {
                    pimEventDAO.Remove(profile.Id);
                }

            }
			catch (Exception e)
			{
				Log.Error(LogEnum.PIM, e, "ProfileExecutionFailed: RTE RE-SCHEDULE for {0}", profile.Id);
			}
			finally
            {
                // Store onto disk the PIM event data and general PIM data
                pimEventDAO.Save();
                pimDAO.Save();
            }
        }

        /// <summary>
        /// Looks up the script names for a sequence in the PIM data and returns the scripts in that
        /// order. An unknown sequence name is logged and gives an empty list, while any named
        /// script missing from the DAO gives null, so callers can tell the two apart. Only
        /// KeyNotFoundException is caught.
        /// </summary>
        public IEnumerable<DeviceInteractionScript> GetScriptsForSequence(string sequenceName)
        {
            Log.Info(LogEnum.PIM, "GetScriptsForSequence {0}", sequenceName);
            List<DeviceInteractionScript> returnValue = new List<DeviceInteractionScript>();
            try
            {
                var sequenceList = Repository.Get<IPimDAO>().PimData.ScriptSequenceMap[sequenceName];

                var scriptDAO = Repository.Get<IScriptDAO>();
                foreach (var scriptName in sequenceList)
                {
                    var script = scriptDAO.GetScript(scriptName);
                    if (script != null)
                    {
                        Log.Info(LogEnum.PIM, "GetScriptsForSequence found {0}", scriptName);
                        returnValue.Add(script);
                    }
                    else
                    {
                        Log.Error(LogEnum.PIM, "FW: getScriptsforSequence: ERROR - Missing {0} script", scriptName);
                        return null;
                    }
                }
            }
            catch (KeyNotFoundException e)
            {
                Log.Error(LogEnum.PIM, e, "FW: getScriptsforSequence: ERROR - scriptCollection not found {0}", sequenceName);
            }
            return returnValue;
        }

        /// <summary>
        /// Keeps each stored event at the same local wall-clock time after the device's offset
        /// changes through a zone move or daylight saving. An event is touched only when the offset
        /// stored with it differs from the offset the device now reports for that instant; it then
        /// keeps its clock fields with the offset in force now. Changed events are added back to
        /// the DAO but not saved here. Returns whether any event changed.
        /// </summary>
        public bool RescheduleDeviceEventsForTimeZoneChange()
        {
            bool hasUpdatedEvents = false;
            bool hasUpdatedNotifications = false;
            var pimEvents = pimEventDAO.GetAll();
            foreach (var pimEvent in pimEvents)
            {
                var eventTimeEpoch = pimEvent.Scheduled;
                var profileName = ProfileNameForId(pimEvent.Id);

                DateTimeOffset eventTSEpoch = DateTimeOffset.FromUnixTimeSeconds(eventTimeEpoch).UtcDateTime;
                var eventOffset = pimEvent.Offset;
                // Example: an event at 09:00 stored with +01:00 (08:00 UTC) becomes 09:00+03:00
                // after a move to +03:00, which is 06:00 UTC.
                var eventTS = eventTSEpoch.ToOffset(eventOffset);

                var currentOffset = TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now);
                var now = DateTimeOffset.Now;
                var eventCurrentOffset = TimeZoneInfo.Local.GetUtcOffset(eventTS);
                Log.Debug(LogEnum.PIM, "RescheduleDeviceEventsForTimeZoneChange: eventOffset={0} eventCurrentOffset={1}",
                                        eventOffset,
                                        eventCurrentOffset);

                if (eventCurrentOffset != eventOffset)
                {
                    Log.Verify(LogEnum.PIM, "RescheduleDeviceEventsForTimeZoneChange: profile={0} AUTO - eventTime={1}, eventOffset={2} eventTSEpoch={3} eventSeconds={4}",
                                                                                   profileName,
                                                                                   eventTS.LogFormat(),
                                                                                   eventOffset,
                                                                                   eventTSEpoch.LogFormat(),
                                                                                   eventTimeEpoch);

                    DateTimeOffset nextScheduledEvent = new DateTimeOffset(eventTS.Year, eventTS.Month, eventTS.Day, eventTS.Hour, eventTS.Minute, eventTS.Second, currentOffset);

                    // No backfilling of immediate events
                    if (GetProfile<DeviceProfile>(pimEvent.Id).EventTime.EventType == "ONESHOT")
                    {
                        nextScheduledEvent = now;
                        Log.Debug(LogEnum.PIM, "RescheduleDeviceEventsForTimeZoneChange: ONESHOT profileName={0}", profileName);
                    }
                    else if (nextScheduledEvent < now || pimEvent.Retry == true)
                    {
                        Log.Verify(LogEnum.PIM, "RescheduleDeviceEventsForTimeZoneChange: NOT BACK filling eventTS={0} - profileName = {1} NEXT == {2}",
                                                                                       nextScheduledEvent.FormatDateTimeForDisplay(),
                                                                                       profileName,
                                                                                       now.FormatDateTimeForDisplay());
                        nextScheduledEvent = now;
                    }

                    pimEvent.Scheduled = nextScheduledEvent.ToUnixTimeSeconds();
                    pimEvent.Offset = currentOffset;

                    Log.Verify(LogEnum.PIM, "RescheduleDeviceEventsForTimeZoneChange: work around  - profileName = {0} eventTime = {1}",
                                                                                   profileName,
                                                                                   nextScheduledEvent.FormatDateTimeForDisplay());

                    pimEventDAO.Add(pimEvent);
                    hasUpdatedEvents = true;

                    if (pimEvent.Id == ProfileType.ScheduledDeviceCheck || pimEvent.Id == ProfileType.ScheduledFollowUp)
                    {
                        hasUpdatedNotifications = true;
                    }
                }
                else
                {
                    Log.Debug(LogEnum.PIM, "RescheduleDeviceEventsForTimeZoneChange: timezones MATCH offset={0} - don't read", eventCurrentOffset);
                }
            }

            // The notification is recomputed only when one of the two scheduled profiles moved and
            // a system profile exists.
            if (hasUpdatedNotifications && this.SystemProfile != null)
            {
                ScheduleDeviceConnectionProblemNotification();
            }
            return hasUpdatedEvents;
        }

        /// <summary>
        /// Within this class the flag is only ever set to true, by StartDeviceProfileStateMachine.
        /// While it is true StartProfileExecution refuses new runs, so it stays true until
        /// something calls the public setter.
        /// </summary>
        public bool ExecutionInProgress
        {
            get { return _executionInProgress; }
            set { _executionInProgress = value; }
        }

        /// <summary>
        /// Marked volatile so that reads made outside executionLock see the latest value.
        /// </summary>
        private volatile bool _executionInProgress;

        /// <summary>
        /// While this is true, sync batches that arrive before setup completes are re-published as
        /// events instead of being answered with an Unknown receipt.
        /// </summary>
        public bool PairingInProgress
        {
            get { return _pairingInProgress; }
            set { _pairingInProgress = value; }
        }

        private volatile bool _pairingInProgress;

        /// <summary>
        /// A stored value of 0 means there has been no successful interaction yet and is reported
        /// as null.
        /// </summary>
        public DateTimeOffset? MostRecentSuccessfulDeviceInteractionTimestamp
        {
            get
            {
                var value = pimData.MostRecentSuccessfulDeviceInteractionTimestamp;
                return value != 0 ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeSeconds(value) : null;
            }
        }

        /// <summary>
        /// Each of these flags loads and parses its profile on every read. A missing or unreadable
        /// profile reads as disabled.
        /// </summary>
        public bool IsScheduledFollowupEnabled
        {
            get
            {
                var profile = GetProfile<DeviceProfile>(ProfileType.ScheduledFollowUp);
                return profile?.WorkflowState == true ? true : false;
            }
        }

        public bool IsScheduledDeviceCheckEnabled
        {
            get
            {
                var profile = GetProfile<DeviceProfile>(ProfileType.ScheduledDeviceCheck);
                return profile?.WorkflowState == true ? true : false;
            }
        }

        public bool IsPatientInitiatedFollowupEnabled
        {
            get
            {
                var profile = GetProfile<DeviceProfile>(ProfileType.PatientInitiatedFollowUp);
                return profile?.WorkflowState == true ? true : false;
            }
        }

        /// <summary>
        /// True when the follow-up profile's stored event has a time above zero. Without such an
        /// event, the time is worked out from the profile itself and must lie in the future; a null
        /// result from ExtractEventData compares as false.
        /// </summary>
        public bool IsFollowupScheduled
        {
            get
            {
                var allEvents = pimEventDAO.GetAll();
                foreach (var e in allEvents)
                {
                    GetProfile<DeviceProfile>(e.Id);
                    if (e.Id == ProfileType.ScheduledFollowUp)
                    {
                        if (e.Scheduled > 0)
                        {
                            return true;
                        }
                        break;
                    }
                }

                var profile = GetProfile<DeviceProfile>(ProfileType.ScheduledFollowUp);
                if (profile != null)
                {
                    var profileScheduled = ExtractEventData(profile)?.Scheduled;
                    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                    return profileScheduled > now ? true : false;
                }
                return false;
            }
        }

        /// <summary>
        /// True when the follow-up or device-check event exists and is due now. A due event whose
        /// profile is missing still counts, because GetDue yields a null entry for it.
        /// </summary>
        public bool PatientRetryAvailable
        {
            get
            {
                var events = new List<IPIMEventData>();
                var eventOnDemandFollowup = pimEventDAO.Get(ProfileType.ScheduledFollowUp);
                if (eventOnDemandFollowup != null)
                {
                    events.Add(eventOnDemandFollowup);
                }
                var eventDirectUpload = pimEventDAO.Get(ProfileType.ScheduledDeviceCheck);
                if (eventDirectUpload != null)
                {
                    events.Add(eventDirectUpload);
                }

                var dueProfiles = GetDue(events);
                Log.Debug(LogEnum.PIM, "PatientRetryAvailable: Time={0}", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                Log.Debug(LogEnum.PIM, "PatientRetryAvailable: DueProfiles={0}", JArray.FromObject(dueProfiles).ToString(Newtonsoft.Json.Formatting.None));

                return dueProfiles.Count() > 0 ? true : false;
            }
        }

        /// <summary>
        /// Refuses null or disabled profiles, then hands off to StartProfileExecution. A false
        /// result can also mean that a run was already in progress.
        /// </summary>
        public bool ExecuteDeviceProfile(DeviceProfile deviceProfile,
                                         AdvertisedDeviceData advertisedDeviceData,
                                         bool userInitiated,
                                         IWorkflowProgressUpdates workflowProgressUpdates = null)
        {
            if (deviceProfile == null)
            {
                Log.Error(LogEnum.PIM, "ExecuteDeviceProfile: deviceProfile=null");
                return false;
            }

            if (!deviceProfile.WorkflowState)
            {
                Log.Error(LogEnum.PIM, "ExecuteDeviceProfile: workflowState=FALSE");
                return false;
            }

            Log.Info(LogEnum.PIM, "ExecuteDeviceProfile: device profile.name={0}", deviceProfile.Name);

            return StartProfileExecution(deviceProfile, advertisedDeviceData, userInitiated, workflowProgressUpdates);
        }

        public IEnumerable<IPIMEventData> GetScheduledEvents()
        {
			return pimEventDAO.GetAll();
        }

        /// <summary>
        /// Returns the earlier event time, in seconds, of the two scheduled profiles, or 0 when
        /// neither counts. A time counts if it is in the future or its event is retrying, so a
        /// retrying past time can win. Example: a follow-up at now+3600 and a retrying device check
        /// at now-600 return now-600.
        /// </summary>
        public long GetEarliestScheduledEventDate()
        {
            var scheduledEvents = pimEventDAO.GetAll();
            long earliestScheduledTime = 0;

            // "relevant" Scheduled trigger notifications are only notifications for 200 & 210 profiles
            long scheduledFollowupScheduled = 0;
            long scheduledDeviceCheckScheduled = 0;

            // Only consider scheduled times in the future unless they are still retrying
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            bool scheduledFollowupRetry = false;
            bool scheduledDeviceCheckRetry = false;

            foreach (var e in scheduledEvents)
            {
                var profile = GetProfile<DeviceProfile>(e.Id);
                if (e.Id == ProfileType.ScheduledFollowUp)
                {
                    scheduledFollowupScheduled = e.Scheduled;
                    scheduledFollowupRetry = e.Retry;
                }
                else if (e.Id == ProfileType.ScheduledDeviceCheck)
                {
                    scheduledDeviceCheckScheduled = e.Scheduled;
                    scheduledDeviceCheckRetry = e.Retry;
                }
            }

            if (scheduledFollowupScheduled > now || scheduledFollowupRetry)
            {
                earliestScheduledTime = scheduledFollowupScheduled;
            }

            if (scheduledDeviceCheckScheduled > now || scheduledDeviceCheckRetry)
            {
                if (earliestScheduledTime > 0)
                {
                    if (scheduledDeviceCheckScheduled < earliestScheduledTime)
                    {
                        earliestScheduledTime = scheduledDeviceCheckScheduled;
                    }
                }
                else
                {
                    earliestScheduledTime = scheduledDeviceCheckScheduled;
                }
            }

            return earliestScheduledTime;
        }

        /// <summary>
        /// Sets one alarm at the earliest relevant event time plus the system profile's
        /// ComplianceNotificationDelay in days, then moves it forward in whole delays until it is
        /// no longer in the past. Example: an earliest event 10 days ago with a delay of 7 gives 3
        /// days ago, then 4 days ahead. With no relevant event, a scheduled alarm is cancelled;
        /// without a system profile, nothing changes. The stored flag takes whatever
        /// ShowNotification returns.
        /// </summary>
        public void ScheduleDeviceConnectionProblemNotification()
        {
            Log.Verify(LogEnum.PIM, "ScheduleDeviceConnectionProblemNotification");

            long earliestScheduledTime = GetEarliestScheduledEventDate();

            if (earliestScheduledTime > 0)
            {
                var systemProfile = GetProfile<SystemProfile>(ProfileType.System);
                if (systemProfile != null)
                {
                    var now = DateTime.Now;
                    var notification = NotificationFactory.DeviceConnectionProblem;
                    notification.IntervalSeconds = (long)TimeSpan.FromDays(systemProfile.ComplianceNotificationDelay).TotalSeconds;
                    var scheduledEventDate = DateTimeOffset.FromUnixTimeSeconds(earliestScheduledTime).LocalDateTime;

                    var alarmDate = scheduledEventDate.AddSeconds(notification.IntervalSeconds.Value);
                    // The alarm is only advanced when ComplianceNotificationDelay is above zero.
                    while (alarmDate < now && notification.IntervalSeconds.Value > 0)
                    {
                        alarmDate = alarmDate.AddSeconds(notification.IntervalSeconds.Value);
                    }

                    if (pimData != null)
                    {
                        pimData.DeviceConnectionProblemNotificationScheduled = NotificationFactory.ShowNotification(notification, alarmDate, force: true, isReschedule: false);
                        pimDAO.Save();
                    }
                }
            }
            else
            {
                Log.Verify(LogEnum.PIM, "ScheduleDeviceConnectionProblemNotification: No pending events");

                if (pimData.DeviceConnectionProblemNotificationScheduled)
                {
                    CancelDeviceConnectionProblemNotification();
                }
            }
        }

        /// <summary>
        /// Cancels the alarm, clears the scheduled flag and saves. The cleared flag lets
        /// ApplyDeviceProfileUpdate and UpdateProfile take their first-time scheduling branch
        /// again.
        /// </summary>
        private void CancelDeviceConnectionProblemNotification()
        {
            Log.Info(LogEnum.PIM, "CancelDeviceConnectionProblemNotification");
            NotificationFactory.CancelNotification(NotificationFactory.DeviceConnectionProblem);
            pimData.DeviceConnectionProblemNotificationScheduled = false;
            pimDAO.Save();
        }

        /// <summary>
        /// executionLock turns the check of ExecutionInProgress and its setting to true into one
        /// step, so two callers cannot both start a run. The Execute call of the state machine runs
        /// while the lock is held. A user-initiated start also resets the background throttle.
        /// </summary>
        private bool StartProfileExecution(DeviceProfile profile,
                                           AdvertisedDeviceData advertisedDeviceData,
                                           bool userInitiated,
                                           IWorkflowProgressUpdates workflowProgressUpdates)
        {
            bool profileStarted = false;

            if (profile != null)
            {
                Log.Info(LogEnum.PIM, "StartProfileExecution: Try Lock");
                lock (executionLock)
                {
                    Log.Info(LogEnum.PIM, "StartProfileExecution: Yes Lock");
                    if (!ExecutionInProgress)
                    {
                        if (userInitiated)
                        {
                            // Reset the background connection attempts retry interval
                            ResetBackgroundConnectionAttemptIntervalControl(BackgroundConnectionResetTrigger.UserInitiated);
                        }

                        StartDeviceProfileStateMachine(new DeviceProfileParams(profile, advertisedDeviceData, userInitiated), workflowProgressUpdates);
                        profileStarted = true;
                    }
                    else
                    {
                        Log.Verify(LogEnum.PIM, "StartProfileExecution: Already running: NOT STARTING {0}", profile.Name);
                    }
                    Log.Info(LogEnum.PIM, "StartProfileExecution: Release Lock");
                }
            }
            else
            {
                Log.Error(LogEnum.PIM, "StartProfileExecution: MISSING PROFILE");
            }

            return profileStarted;
        }

        /// <summary>
        /// Holds the most recently started state machine; each new run replaces it.
        /// </summary>
        DeviceProfileStateMachine deviceProfileStateMachine;

        private void StartDeviceProfileStateMachine(DeviceProfileParams deviceProfileParams, IWorkflowProgressUpdates workflowProgressUpdates)
        {
            ExecutionInProgress = true;
            deviceProfileStateMachine = new DeviceProfileStateMachine(deviceProfileParams, null, workflowProgressUpdates);
            deviceProfileStateMachine.Execute();
        }

        /// <summary>
        /// Reset the background connection attempts retry interval control
        /// </summary>
        public void ResetBackgroundConnectionAttemptIntervalControl(BackgroundConnectionResetTrigger resetTrigger)
        {
            pimData.AttemptDelayTimestamp = null;
            pimData.AttemptCount = 0;
            pimDAO.Save();

            switch (resetTrigger)
            {
                case BackgroundConnectionResetTrigger.ProfileExecutionSuccessful:
                    Log.Verify(LogEnum.PIM, "ResetBackgroundConnectionAttemptIntervalControl: ProfileExecutionSuccessful");
                    break;
                case BackgroundConnectionResetTrigger.UserInitiated:
                    Log.Verify(LogEnum.PIM, "ResetBackgroundConnectionAttemptIntervalControl: UserInitiated");
                    break;
                case BackgroundConnectionResetTrigger.Expired:
                    Log.Verify(LogEnum.PIM, "ResetBackgroundConnectionAttemptIntervalControl: Expired");
                    break;
                case BackgroundConnectionResetTrigger.BackgroundToForeground:
                    Log.Verify(LogEnum.PIM, "ResetBackgroundConnectionAttemptIntervalControl: BackgroundToForeground");
                    break;
            }
        }

        /// <summary>
        /// Increment the background connection attempts retry interval control attempts
        /// </summary>
        private void IncrementBackgroundConnectionAttemptIntervalControlAttempts()
        {
            // Called only for background runs that passed the exclusion checks; the new count is
            // saved straight away.
            pimData.AttemptCount += 1;
            pimDAO.Save();
            Log.Verify(LogEnum.PIM, "IncrementBackgroundConnectionAttemptIntervalControlAttempts: count={0}", pimData.AttemptCount);
        }

        /// <summary>
        /// Starts the retry delay once the attempt count reaches the system profile's RetryCount
        /// and no delay is already running. The delay is stamped now and the count restarts at 0.
        /// Without a system profile or its throttle settings, the delay never starts.
        /// </summary>
        private void EvaluateBackgroundConnectionAttemptIntervalControl()
        {
            SystemProfile systemProfile = this.SystemProfile;
            if (pimData.AttemptDelayTimestamp == null && systemProfile?.BackgroundConnectionAttemptIntervalControl != null && pimData.AttemptCount >= systemProfile.BackgroundConnectionAttemptIntervalControl.RetryCount)
            {
                DateTimeOffset newTimestamp = DateTimeOffset.UtcNow;
                pimData.AttemptDelayTimestamp = newTimestamp;
                pimData.AttemptCount = 0;
                pimDAO.Save();
                Log.Verify(LogEnum.PIM, "EvaluateBackgroundConnectionAttemptIntervalControl: Max count reached Wait for timestamp {0} to pass", newTimestamp.LogFormat());
            }
        }

        /// <summary>
        /// Supplies the name that GetProfile stamps on each profile. Any id not listed, such as a
        /// script id, becomes UnknownProfile.
        /// </summary>
        private string ProfileNameForId(int id)
        {
            switch (id)
            {
                case ProfileType.System: return "SystemProfile";
                case ProfileType.ScheduledFollowUp: return "ScheduledFollowupProfile";
                case ProfileType.ScheduledDeviceCheck: return "ScheduledDeviceCheckProfile";
                case ProfileType.UnscheduledFollowUp: return "UnscheduledFollowUpProfile";
                case ProfileType.DirectAlertsProgramming: return "DirectAlertsProgrammingProfile";
                case ProfileType.ParameterSync: return "ParameterSyncProfile";
                case ProfileType.ClinicianInitiatedFollowUp: return "ClinicianInitiatedFollowUpProfile";
                case ProfileType.PatientInitiatedFollowUp: return "PatientInitiatedFollowUpProfile";
                case ProfileType.DevMed: return "DevMedProfile";
                case ProfileType.DualPatientNotifier: return "DualPatientNotifierProfile";
                case ProfileType.Maintenance: return "MaintenanceProfile";
                case ProfileType.HeartBeat: return "HeartBeatProfile";
                case ProfileType.Clinic: return "ClinicProfile";
                case ProfileType.Notification: return "NotificationProfile";
            }
            return "UnknownProfile";
        }

        /// <summary>
        /// Creates the timestamp map on first use. A profile is new when it has no recorded
        /// timestamp (a recorded 0 counts the same) or the incoming timestamp is strictly later.
        /// Example: with last 1000, a new 1000 is rejected and 1001 is accepted. Timestamps are
        /// recorded only by ProfileSyncSuccessful.
        /// </summary>
        private bool IsNewProfileUpdate(int profileId, long profileUpdateTimestamp)
        {
            if (pimDAO.PimData.ProfileUpdateMap == null)
            {
                pimDAO.PimData.ProfileUpdateMap = new Dictionary<int, long>();
            }

            pimDAO.PimData.ProfileUpdateMap.TryGetValue(profileId, out long lastProfileUpdateTimestamp);

            var isNew = lastProfileUpdateTimestamp == 0 || profileUpdateTimestamp > lastProfileUpdateTimestamp;
            if (!isNew)
            {
                Log.Error(LogEnum.PIM, "Old update timestamp, ignoring {0}: last={1}, new={2}", profileId, lastProfileUpdateTimestamp, profileUpdateTimestamp);
            }
            return isNew;
        }

        /// <summary>
        /// Chains workflows: after any success other than a patient-initiated follow-up, and only
        /// in the foreground, the next due profile runs at once as user-initiated. If no run is in
        /// progress, that start also resets the background throttle. The call goes through the
        /// registered IPIM rather than this instance.
        /// </summary>
        public void OnWorkflowSuccess(SuccessArgs successArgs)
        {
            var pim = ServiceUtil.Get<IPIM>();
            if (successArgs.ProfileId != ProfileType.PatientInitiatedFollowUp && (!ServiceUtil.Get<IConfiguration>().IsInBackground))
            {
                var nextDue = pim.RetrieveDueProfile();
                if (nextDue != null)
                {
                    Log.Info(LogEnum.WORKFLOW, "Workflow success event - scheduled workflow ready to run");
                    pim.ExecuteDeviceProfile(nextDue, null, true);
                }
            }
        }
    }
}

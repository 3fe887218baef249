using System;
using System.Collections.Generic;
using Cytebex.Services.IMD.Communication;
using Cytebex.Services.Workflow.Json;
using PatientApp.Data;
using PatientApp.PIM.Data;
using PatientApp.PIM.DeviceProfileExecution;
using PatientApp.PIM.Profiles;

namespace PatientApp.PIM
{
    /// <summary>
    /// PIM (Patient Interaction Manager)
    /// Core API to execute patient interaction with a Merlin Device.
    /// This includes event scheduling, the workflow to obtain device interrogation data
    /// and relay that information to the Cloud Server for processing and notification for HCP.
    /// </summary>
    public interface IPIM
    {
        /// <summary>
        /// Exposed read-only. IPIM offers no setter, so callers cannot replace the system profile
        /// through this interface.
        /// </summary>
        SystemProfile SystemProfile { get; }

        /// <summary>
        /// Initializes the PIM as in start PIM Event Manager,
        /// Bluetooth Management and scheduling routine event for the purpose of timing based events
        /// such as an interrogation.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Profile ids are ints, so Profile values need a cast, for example
        /// (int)Profile.ScheduledDeviceCheck gives 210. The constraint on T means only IProfile
        /// types can be requested, and the caller picks the concrete type instead of casting the
        /// result.
        /// </summary>
        T GetProfile<T>(int id) where T : IProfile;

        /// <summary>
        /// Determines if there is already a pairing/interrogation process occuring/inprogress.
        /// </summary>
        bool PairingInProgress { get; set; }

        /// <summary>
        /// Determines if there is already a pairing/interrogation process occuring/inprogress.
        /// </summary>
        bool ExecutionInProgress { get; set; }

        /// <summary>
        /// Has no setter, unlike PairingInProgress and ExecutionInProgress, so callers of IPIM can
        /// read retry availability but not change it.
        /// </summary>
        bool PatientRetryAvailable { get; }

        /// <summary>
        /// Gets the time that the most recent device interaction was successfully completed. 
        /// </summary>
        DateTimeOffset? MostRecentSuccessfulDeviceInteractionTimestamp { get; }

        /// <summary>
        /// Evaluates the data in the event data to determine if the event can be considered as
        /// being in the past or now and it hasn't already been executed.
        /// </summary>
        /// <param name="profile">The device profile to extract the event data from in order to assess it.</param>
        /// <param name="rescheduleWithInterval">Optional argument to reschedule the event with a tolerance.</param>
        /// <returns>The event data extracted from the profile.</returns>
        IPIMEventData ExtractEventData(DeviceProfile profile, bool rescheduleWithInterval = false);

        /// <summary>
        /// Schedules a device timing based event. Based on the event data that is passed in,
        /// a new event will be added by the event manager and all associated preparation work
        /// will be done to prepare for the eventual firing of the event.
        /// </summary>
        /// <param name="eventData">The associated event data that was extracted from a parsed 
        /// JSON object or extracted from the event manager if a previously created event is being rescheduled.</param>
        /// <returns>True if the event is schedulable. False, otherwise.</returns>
        bool ScheduleEvent(IPIMEventData eventData);

        /// <summary>
        /// Determines which profiles are currently due by iterating through all scheduled
        /// events in the Events Manager and determining which ones are due for execution.
        /// </summary>
        /// <param name="eventData">The event data associated with the profiles to return that are due.</param>
        /// <returns>A sequence of profiles that are due for execution.</returns>
        IEnumerable<DeviceProfile> GetDue(IEnumerable<IPIMEventData> eventData);

        /// <summary>
        /// Returns the highest priority profile in the passed in list.
        /// Priority is determined by looking at the payload name.
        /// </summary>
        /// <param name="profiles">The list of profiles from which to return the highest priority.</param>
        /// <returns>The profile that has the highest priority of the ones passed in.</returns>
        DeviceProfile GetHighestPriority(IEnumerable<DeviceProfile> profiles);

        /// <summary>
        /// Retrieves the profile that is due for execution.
        /// </summary>
        /// <param name="deviceInitiatedProfile">Optional profile initiated by the device.</param>
        /// <returns>The profile that is due for execution.</returns>
        DeviceProfile RetrieveDueProfile(DeviceProfile deviceInitiatedProfile = null);

        /// <summary>
        /// Reconciles the device and local app scripts with the provided cloud scripts for backward
        /// compatibility and to ensure that the profiles that were provided to the device from the Onesie software
        /// have a backup on the device, prior to being provided through the cloud.
        /// </summary>
        /// <param name="profiles">Profiles that are synchronized from the back end that need to
        /// be updated on the device.</param>
        /// <param name="signatureValid">Whether or not the signature was valid.</param>
        /// <param name="cloudVerificationId">ID that came from the cloud to pass back onto the cloud for verification.</param>
        void HandleProfileSync(IEnumerable<ProfileData> profiles, bool signatureValid, string cloudVerificationId, long timestamp);

        /// <summary>
        /// Performs any necessary updates to the device profiles.
        /// This version of the method has no return value and is necessary for the older
        /// format of syncing profiles where the activation/pairing process has already occurred
        /// and the device scripts that came from the activation process are in valid.
        /// </summary>
        /// <param name="profiles">The profiles that need to be updated from the cloud.</param>
        /// <param name="cloudVerificationId">A cloud verification ID that should be passed back
        /// onto the cloud that verificiation was performed on the device.</param>
        /// <param name="timestamp">The time when the cloud profile/device scripts were requested.
        /// This is to validate that the validity/invalidity of the device scripts can be evaluated.</param>
        /// <returns>True if successful, false otherwise.</returns>
        bool PerformProfileSync(IEnumerable<ProfileData> profiles, string cloudVerificationId, long timestamp);

        /// <summary>
        /// Takes the base64 encoded and signed script data and updates all existing device scripts with the
        /// new profile scripts.
        /// </summary>
        /// <param name="cloudVerificationId">ID that came from the cloud to pass back onto the cloud for verification.</param>
        void HandleStaticScriptSync(string base64EncodedDeviceScripts, bool signatureValid, string cloudVerificationId);

        /// <summary>
        /// Takes the base64 encoded and signed script data and updates all existing device scripts with the
        /// new profile scripts.
        /// </summary>
        /// <param name="cloudVerificationId">ID that came from the cloud to pass back onto the cloud for verification.</param>
        bool PerformStaticScriptSync(string base64EncodedDeviceScripts, string cloudVerificationId);

        /// <summary>
        /// Update a profile with the given profile data.
        /// </summary>
        /// <param name="profileData">The profile data to update with.</param>
        /// <returns>The updated profile.</returns>
        IProfile UpdateProfile(IProfileData profileData);

        /// <summary>
        /// Executes bluetooth based, primary business logic of executing the current Merlin command
        /// that is being communicated.
        /// </summary>
        /// <param name="userInitiated">Whether or not the execution was a user/manual initiated execution.</param>
        bool ExecuteDeviceProfile(DeviceProfile deviceProfile, AdvertisedDeviceData advertisedDeviceData, bool userInitiated, IWorkflowProgressUpdates workflowProgressUpdates = null);

        /// <summary>
        /// Returns the passed in profile
        /// </summary>
        /// <param name="profile">The profile that you want to perform the exclusion criteria on.</param>
        /// <param name="userInitiated">Whether or not the profile execution is from a user action.</param>
        /// <returns>FALSE if any of the exclusion criteria returns false</returns>
        ExclusionCriteriaResult EvaluateExclusionCriteria(DeviceProfile profile, bool userInitiated = false);

        /// <summary>
        /// Handles resetting the state variables and tasks after the profile is executed successfully.
        /// </summary>
        /// <param name="profile">The profile that has been executed.</param>
        /// <returns>True if payload execution is successful, false otherwise.</returns>
        bool ProfileExecutionSuccessful(DeviceProfile profile, bool payloadCreated);

        /// <summary>
        /// Handles resetting the state variables and tasks after the profile has failed to be executed.
        /// </summary>
        /// <param name="profile">The profile that failed to be executed.</param>
        void ProfileExecutionFailed(DeviceProfile profile, bool userInitiated = false);

        /// <summary>
        /// Gets the payloads to reschedule workflow.
        /// </summary>
        IEnumerable<DeviceProfile> PayloadsToRescheduleWorkflow(DeviceProfile completed);

        /// <summary>
        /// Returns a bool, unlike ScheduleDeviceConnectionProblemNotification, so the caller can
        /// act on the outcome of rescheduling device events after a time zone change.
        /// </summary>
        bool RescheduleDeviceEventsForTimeZoneChange();

        /// <summary>
        /// Returns nothing, so a caller cannot learn from this call whether a notification was
        /// scheduled. IPimData keeps a separate DeviceConnectionProblemNotificationScheduled flag.
        /// </summary>
        void ScheduleDeviceConnectionProblemNotification();

        /// <summary>
        /// Get scripts for specified sequence
        /// </summary>
        /// <param name="sequenceName">The sequence to get the scripts from</param>
        /// <returns>Sequence of DeviceInteractionScripts</returns>
        IEnumerable<DeviceInteractionScript> GetScriptsForSequence(string sequenceName);

        /// <summary>
        /// Get all scheduled events
        /// </summary>
        IEnumerable<IPIMEventData> GetScheduledEvents();

        /// <summary>
        /// Callers pass the cause of the reset as a BackgroundConnectionResetTrigger, so this one
        /// method serves every reset cause.
        /// </summary>
        void ResetBackgroundConnectionAttemptIntervalControl(BackgroundConnectionResetTrigger resetTrigger);

        /// <summary>
        /// Read-only switches, one per profile kind: scheduled follow-up, scheduled device check
        /// and patient-initiated follow-up. None has a setter, so they can only be read through
        /// IPIM.
        /// </summary>
        bool IsScheduledFollowupEnabled { get; }
        bool IsScheduledDeviceCheckEnabled { get; }
        bool IsPatientInitiatedFollowupEnabled { get; }
        /// <summary>
        /// Reports whether a follow-up is scheduled, which is separate from whether scheduled
        /// follow-up is enabled.
        /// </summary>
        bool IsFollowupScheduled { get; }
    }
}

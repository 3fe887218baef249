using PatientApp.Cloud.IoTHubMessages;
using System;
using System.Collections.Generic;

namespace PatientApp.Data.Objects
{
    /// <summary>
    /// Persisted app state. Timestamps are Unix milliseconds. RelationshipRefreshCredentialTs and
    /// PatientAppIdentityRefreshCredentialTs are not nullable and read 0, the Unix epoch, until
    /// set, whereas the other timestamps use null. TncAccepted keys must match the listed names
    /// exactly, since the default comparer is case sensitive. The foreground and background lists
    /// stay null until they are assigned.
    /// </summary>
    public interface IAppData
    {
        /// <summary> Dictionary to keep track if a user has accepted/Viewed  T&C List of strings FirstViewed,AboutDataController,AboutMyData,UsingPA.InstallingPA,UsingPA.Connectivity,UsingPA.ConnectivityState,UsingPA.Internet,UsingPA.Bluetooth,UsingPA.Permissions,UsingPA.DuringProcedure,UsingPA.LeavingApp,UsingPA.RemovingPA,CommitmentAccepted,TermsAccepted </summary>
        Dictionary<string, bool> TncAccepted { get; set; }

        /// <summary> Key -> FormattedDateTime(From DOB in SetupData Obj),Key-> Locale String, Keeping track of Previous locales to find the last Succesfully Applied locale, required to know the previously sucessfully applied locale incase of an error</summary>
        Dictionary<string, string> PreviousLocalesMapped { get; set; }
        /// <summary>
        /// Kept with PreviousLocalesMapped so the app can return to a locale that last applied
        /// successfully.
        /// </summary>
        string LastSuccessfulSystemLocale { get; set; }

        /// <summary>
        /// Plain bool: it reads false until it is set.
        /// </summary>
        bool IsLocaleUpdateReceived { get; set; }

        /// <summary>
        /// May differ from LastSuccessfulSystemLocale, since they are separate fields.
        /// </summary>
        string LastAppliedLocale { get; set; }

        /// <summary> PushNotificationToken retreived from Device </summary>
        string PushNotificationToken { get; set; }
        /// <summary>
        /// Null means no bond loss is recorded. ResultCode has ServerBondLost, ImdBondLost and
        /// OsBondLost.
        /// </summary>
        ResultCode? BondLostResultCode { get; set; }
        /// <summary>
        /// Null means no redisplay date is set.
        /// </summary>
        DateTimeOffset? CompatibilityRedisplayDate { get; set; }
        /// <summary>
        /// Merlin user id from SetupData obj
        /// </summary>
        int UserRecordId { get; set; }

        /// <summary>  Set to True after a patient's app has successfully paired with active DIM</summary>
        bool IsPaired { get; set; }

        /// <summary> Set to True upon notifying the patient on the OS notification center</summary>
        bool PatientNotifierTriggered { get; set; }

        /// <summary> Set to True after successfully registering the device token with Notification Hub</summary>
        bool PushNotificationTokenRegistered { get; set; }

        /// <summary> Set to True after the Setup is complete </summary>
        bool SetupComplete { get; set; }

        /// <summary> DateTimeOffset in unix time milliseconds of last time push notification was received </summary>
        long? LastPushNotificationReceivedDate { get; set; }

        /// <summary> DateTimeOffset in unix time milliseconds of last time postcommit connection was established </summary>
        long? LastIoTHubConnectionSuccessfulTimestamp { get; set; }

        /// <summary> Relationship Credential from most recent notification </summary>
        string RelationshipRefreshCredential { get; set; }

        /// <summary> DateTimeOffset in Unix timestamp Milliseconds (long) for most recently received Relationship Refresh Credential </summary>
        long RelationshipRefreshCredentialTs { get; set; }

        /// <summary> DateTimeOffset in Unix timestamp Milliseconds (long) for most recently received PatientAppIdentity Refresh Credential </summary>
        long PatientAppIdentityRefreshCredentialTs { get; set; }

        /// <summary> List of the Unix millisecond timestamps that the app has been fully foregrounded</summary>
        List<long> AppForegroundedTimestamps { get; set; }

        /// <summary> List of the Unix millisecond timestamps that the app has been backgrounded</summary>
        List<long> AppBackgroundedTimestamps { get; set; }
    }
}

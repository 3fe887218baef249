using Cytebex.Services.Platform.Common.Extensions;
using Newtonsoft.Json;
using PatientApp.Cloud.IoTHubMessages;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PatientApp.Data.Objects
{
    /// <summary>
    /// Stored through Newtonsoft.Json under the JsonProperty names. A property can be renamed
    /// freely, but changing a name string leaves previously saved values unread.
    /// </summary>
    public class AppData : IAppData
    {
        [JsonProperty(PropertyName = "initialLanguageSelected")]
        public bool InitialLanguageSelected { get; set; }

        [JsonProperty(PropertyName = "compatibilityRedisplayDate")]
        public DateTimeOffset? CompatibilityRedisplayDate { get; set; }
        
        [JsonProperty(PropertyName = "pushNotificationToken")]
        public string PushNotificationToken { get; set; }
        
        [JsonProperty(PropertyName = "pushNotificationTokenRegistered")]
        public bool PushNotificationTokenRegistered  { get; set; }
       
        [JsonProperty(PropertyName = "isPaired")]
        public bool IsPaired { get; set; }

        /// <summary>
        /// _Last_ successful system locale applied/synced to Azure
        /// </summary>
        [JsonProperty(PropertyName = "lastSuccessfulSystemLocale")]
        public string LastSuccessfulSystemLocale { get; set; }

        /// <summary>
        /// The JSON name differs from the property name, and saved data uses the JSON name.
        /// </summary>
        [JsonProperty(PropertyName = "localeUpdateReceived")]
        public bool IsLocaleUpdateReceived { get; set; }

        [JsonProperty(PropertyName = "userRecordId")]
        public int UserRecordId { get; set; }

        /// <summary>
        /// The completion of patient selecting their desired data delivery option from the landing page of the patient app
        /// </summary>
        [JsonProperty(PropertyName = "setupComplete")]
        public bool SetupComplete { get; set; }

        [JsonProperty(PropertyName = "lastAppliedLocale")]
        public string LastAppliedLocale { get; set; }

        /// <summary>
        /// Nullable, so "not set" stays distinct from every ResultCode value.
        /// </summary>
        [JsonProperty(PropertyName = "bondLostResultCode")]
        public ResultCode? BondLostResultCode { get; set; }

        [JsonProperty(PropertyName = "lastPushNotificationReceivedDate")]
        public long? LastPushNotificationReceivedDate { get; set; }

        [JsonProperty(PropertyName = "lastIoTHubConnectionSuccessfulTimestamp")]
        public long? LastIoTHubConnectionSuccessfulTimestamp { get; set; }

        [JsonProperty(PropertyName = "relationshipRefreshCredential")]
        public string RelationshipRefreshCredential { get; set; }

        [JsonProperty(PropertyName = "relationshipRefreshCredentialTs")]
        public long RelationshipRefreshCredentialTs { get; set; }

        [JsonProperty(PropertyName = "patientAppIdentityRefreshCredentialTs")]
        public long PatientAppIdentityRefreshCredentialTs { get; set; }
        
        /// <summary>
        /// The collections start empty, so a new instance or JSON without the key needs no null
        /// checks. An explicit JSON null still replaces them with null.
        /// </summary>
        [JsonProperty(PropertyName = "tncAccepted")]
        public Dictionary<string, bool> TncAccepted { get; set; } = new Dictionary<string, bool>();

        [JsonProperty(PropertyName = "patientNotifierTriggered")]
        public bool PatientNotifierTriggered { get; set; }

        /// <summary>
        /// Updating current mapping: key -> From, value -> To
        /// Added new mapping: key -> From, value -> To
        /// </summary>
        [JsonProperty(PropertyName = "previousLocalesMapped")]
        public Dictionary<string, string> PreviousLocalesMapped { get; set; } = new Dictionary<string, string>();

        [JsonProperty(PropertyName = "appForegroundedTimestamps")]
        public List<long> AppForegroundedTimestamps { get; set; } = new List<long>();

        [JsonProperty(PropertyName = "appBackgroundedTimestamps")]
        public List<long> AppBackgroundedTimestamps { get; set; } = new List<long>();

        public override string ToString()
        {
            return $"{GetType()}={this.PropertyList()}";
        }
    }

    /// <summary>
    /// The purpose of this object is to store any values within the patient app, during an application session (the application has been started and not terminated), for which the business logic
    /// does NOT require to be persisted to the device for subsequent execution launches
    /// This class is unique to the application and has therefore been left under the datastructures directory
    /// </summary>
    public class InMemorySetupData
    {
        /// <summary>
        /// The date of birth as entered/changed by the patient pertaining to the patient’s eIFU’s setup
        /// </summary>
        DateTimeOffset DateOfBirth { get; set; }
        /// <summary>
        /// The abbreviated model number of the device connected to the patient app based on the local profile for the give model number
        /// </summary>
        string AbbreviatedModelNumber { get; set; }
        /// <summary>
        /// The email address the patient enters/updates within the patient app as the chosen email address as which data is to be delivered
        /// </summary>
        string DeliveryEmail { get; set; }
        /// <summary>
        /// The sms/mobile phone number the patient enters/updates within the patient app as the chosen sms/mobile phone number to which data is to be delivered
        /// </summary>
        string DeliverySms { get; set; }
        /// <summary>
        /// The data delivery option the patient selects from within the patient app
        /// This should only ever be populated with one of the following values:
        /// a) "Email"
        /// b) "SMS"
        /// c) "Do Not Share"
        /// </summary>
        string DeliverySelection { get; set; }
        /// <summary>
        /// The user record id returned from the sysadmin in order of identification for the patient’s record
        /// This will be used in subsequent query calls to the sysadmin (and possibly IoTHub)
        /// Once a user record id has been stored for the app for a given app installation, this will be used to query the sysadmin for any configuration changes during subsequent app session launches
        /// </summary>
        int UserRecordId { get; set; } 
        /// <summary>
        /// Whether the system has requests remaining for AC (authorization code) generation
        /// </summary>
        bool AcRequestsRemain { get; set; }
    }
}

/*
 * JSON model of the system profile and its nested sections. Every SystemProfile field is
 * Required.Always, so deserialization fails if any section is missing or null. Inside the
 * sections, the address lines, city, state and zip may be absent, and so may all phone parts. Most
 * types write indented JSON from ToString. ContactPhone and ClinicAddress build readable text by
 * joining their fields.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PatientApp.PIM.Profiles
{
    public class SystemProfile : Profile
    {
        [JsonProperty(PropertyName = "userNotificationWindow", Required = Required.Always)]
        public UserNotificationWindow UserNotificationWindow { get; set; }

        /// <summary>
        /// Debug proxy logging and app logging both use the LoggingUtil type, each with its own
        /// verbose flag.
        /// </summary>
        [JsonProperty(PropertyName = "debugProxyLogging", Required = Required.Always)]
        public LoggingUtil DebugProxyLogging { get; set; }

        [JsonProperty(PropertyName = "appLogging", Required = Required.Always)]
        public LoggingUtil AppLogging { get; set; }

        /// <summary>
        /// Json.NET fills this IEnumerable with a List when deserializing. Nothing here checks for
        /// duplicate workflow IDs.
        /// </summary>
        [JsonProperty(PropertyName = "workflowPriority", Required = Required.Always)]
        public IEnumerable<WorkflowPriority> WorkflowPriority { get; set; }

        [JsonProperty(PropertyName = "foregroundDeviceScanTimeout", Required = Required.Always)]
        public int ForegroundDeviceScanTimeout { get; set; }

        [JsonProperty(PropertyName = "clinicInformation", Required = Required.Always)]
        public ClinicInformation ClinicInformation { get; set; }

        [JsonProperty(PropertyName = "backgroundConnectionAttemptIntervalControl", Required = Required.Always)]
        public BackgroundConnectionAttemptIntervalControl BackgroundConnectionAttemptIntervalControl { get; set; }

        [JsonProperty(PropertyName = "complianceNotificationDelay", Required = Required.Always)]
        public int ComplianceNotificationDelay { get; set; }

        [JsonProperty(PropertyName = "deviceInformation", Required = Required.Always)]
        public DeviceInformation DeviceInformation { get; set; }

        [JsonProperty(PropertyName = "clearDataAndReset", Required = Required.Always)]
        public bool ClearDataAndReset { get; set; }

        /// <summary>
        /// JObject.FromObject serializes nested sections as JSON objects, so the custom ToString on
        /// ContactPhone and ClinicAddress does not affect this output.
        /// </summary>
        public override string ToString()
        {
            return JObject.FromObject(this).ToString();
        }
    }

    public class LoggingUtil
    {
        [JsonProperty(PropertyName = "verbose", Required = Required.Always)]
        public bool Verbose { get; set; }

        public override string ToString()
        {
            return JObject.FromObject(this).ToString();
        }
    }

    public class UserNotificationWindow
    {
        [JsonProperty(PropertyName = "notifyWindowStart", Required = Required.Always)]
        public int NotifyWindowStart { get; set; }

        [JsonProperty(PropertyName = "notifyWindowEnd", Required = Required.Always)]
        public int NotifyWindowEnd { get; set; }

        public override string ToString()
        {
            return JObject.FromObject(this).ToString();
        }
    }

    public class WorkflowPriority
    {
        [JsonProperty(PropertyName = "workflowID", Required = Required.Always)]
        public int WorkflowID { get; set; }

        [JsonProperty(PropertyName = "priority", Required = Required.Always)]
        public int Priority { get; set; }

        public override string ToString()
        {
            return JObject.FromObject(this).ToString();
        }
    }

    public class ClinicInformation
    {
        [JsonProperty(PropertyName = "clinicName", Required = Required.Always)]
        public string ClinicName { get; set; }

        [JsonProperty(PropertyName = "address", Required = Required.Always)]
        public ClinicAddress Address { get; set; }

        [JsonProperty(PropertyName = "contactPhone", Required = Required.Always)]
        public ContactPhone ContactPhone { get; set; }

        public override string ToString()
        {
            return JObject.FromObject(this).ToString();
        }
    }

    /// <summary>
    /// None of these fields are required, so any of them may be null after deserialization.
    /// </summary>
    public class ContactPhone
    {
        [JsonProperty(PropertyName = "country")]
        public string Country { get; set; }

        [JsonProperty(PropertyName = "area")]
        public string AreaCode { get; set; }

        [JsonProperty(PropertyName = "number")]
        public string Number { get; set; }

        public override string ToString()
        {
            // Joins the parts with no separator, and null parts add nothing. For example, country
            // "1", area "555" and number "0100" give "15550100".
            return Country + AreaCode + Number;
        }
    }

    public class ClinicAddress
    {
        [JsonProperty(PropertyName = "address1")]
        public string AddressLine1 { get; set; }

        [JsonProperty(PropertyName = "address2")]
        public string AddressLine2 { get; set; }

        [JsonProperty(PropertyName = "address3")]
        public string AddressLine3 { get; set; }

        [JsonProperty(PropertyName = "city")]
        public string City { get; set; }

        [JsonProperty(PropertyName = "state")]
        public string State { get; set; }

        [JsonProperty(PropertyName = "zip")]
        public string Zip { get; set; }

        /// <summary>
        /// Country is the only required field in the address. The other lines and parts may be
        /// absent.
        /// </summary>
        [JsonProperty(PropertyName = "country", Required = Required.Always)]
        public string Country { get; set; }

        /// <summary>
        /// Adds each part that is not null or empty, followed by two spaces, and skips the rest, so
        /// the result ends with two spaces. For example, city "Springfield" and country "US" with
        /// the others null give "Springfield  US  ". If every part is empty, the result is an empty
        /// string.
        /// </summary>
        public override string ToString()
        {
            return (AddressLine1 == null || AddressLine1.Length == 0 ? string.Empty : AddressLine1 + "  ") +
                   (AddressLine2 == null || AddressLine2.Length == 0 ? string.Empty : AddressLine2 + "  ") +
                   (AddressLine3 == null || AddressLine3.Length == 0 ? string.Empty : AddressLine3 + "  ") +
                   (City == null || City.Length == 0 ? string.Empty : City + "  ") +
                   (State == null || State.Length == 0 ? string.Empty : State + "  ") +
                   (Zip == null || Zip.Length == 0 ? string.Empty : Zip + "  ") +
                   (Country == null || Country.Length == 0 ? string.Empty : Country + "  ");
        }
    }

    /// <summary>
    /// Both values must be present in the JSON. Nothing here checks their range, so zero or
    /// negative values pass through.
    /// </summary>
    public class BackgroundConnectionAttemptIntervalControl
    {
        [JsonProperty(PropertyName = "retryCount", Required = Required.Always)]
        public int RetryCount { get; set; }

        [JsonProperty(PropertyName = "retryDelay", Required = Required.Always)]
        public int RetryDelay { get; set; }

        public override string ToString()
        {
            return JObject.FromObject(this).ToString();
        }
    }

    /// <summary>
    /// All three fields must be present and not null, or deserialization throws.
    /// </summary>
    public class DeviceInformation
    {
        [JsonProperty(PropertyName = "unityApplicationID", Required = Required.Always)]
        public string UnityApplicationId { get; set; }

        [JsonProperty(PropertyName = "marketingName", Required = Required.Always)]
        public string MarketingName { get; set; }

        [JsonProperty(PropertyName = "modelNumber", Required = Required.Always)]
        public string ModelNumber { get; set; }

        public override string ToString()
        {
            return JObject.FromObject(this).ToString();
        }
    }
}

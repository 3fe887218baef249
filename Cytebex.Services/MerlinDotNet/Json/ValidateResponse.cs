using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace Cytebex.Services.MerlinDotNet.Json
{
    //
    // Constants define the contents of the AC validation response. The codes returned from the server determine UI screens that should be shown
    // and any actions to be taken before the Merlin app can connect to the device.
    //
    public class ACValidationResponse
    {
        public static string RNEX = "RNEX"; //Success.868 RequestsExhausted = false. Configure the request.
        public static string REXH = "REXH"; //Success. Display Call vendor and hide Create request btn. RequestsExhausted = true.
        public static string VSCC = "VSCC"; //Success. AC validated.
        public static string VFAL = "VFAL"; //Show ACV failed screen. No retries unless SCFA returned.
        public static string SCFA = "SCFA"; //Failed. 1000 MaxRequestsExceeded events. Show AC Error - From here the user can create a new AC Request
        public static string LOCK = "LOCK"; //Failed. 1240 LockoutPeriod.

        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }

        [JsonProperty(PropertyName = "code")]
        public string Code { get; set; }

        public override string ToString() => $"ACValidationResponse(message={Message}, code={Code})";
    }

    //
    // Contacts
    //

    public class Contacts
    {
        [JsonProperty(PropertyName = "Email")]
        public string Email { get; set; }

        [JsonProperty(PropertyName = "PrimaryPhone")]
        public string PrimaryPhone { get; set; }

        public override string ToString() => $"Contacts(PrimaryPhone={PrimaryPhone}, Email={Email})";
    }

    //
    // HeaderPayload
    //

    public class HeaderPayload
    {
        [JsonProperty(PropertyName = "appVersion")]
        public string AppVersion { get; set; }

        [JsonProperty(PropertyName = "appModelNumber")]
        public string AppModelNumber { get; set; }

        [JsonProperty(PropertyName = "manufacturer")]
        public string Manufacturer { get; set; }

        [JsonProperty(PropertyName = "osName")]
        public string OSName { get; set; }

        [JsonProperty(PropertyName = "publicToken")]
        public string PublicToken { get; set; }

        // This identifies the client device used for the request
        [JsonProperty(PropertyName = "publicKey")]
        public string PublicKey { get; set; }

        [JsonProperty(PropertyName = "azureId")]
        public string AzureId { get; set; }

        [JsonProperty(PropertyName = "registrationCode")]
        public string RegistrationCode { get; set; }

        [JsonProperty(PropertyName = "locale")]
        public string Locale { get; set; }
    }

    /// <summary>
    /// Server reply to activation-code validation. The nested code decides which screen is shown
    /// and what must happen before the app may connect to the device.
    /// </summary>
    public class ValidateResponse
    {
        /// <summary>
        /// A plain int, so it stays 0 when the key is absent.
        /// </summary>
        [JsonProperty(PropertyName = "userRecordId")]
        public int UserRecordId { get; set; }

        [JsonProperty(PropertyName = "contacts")]
        public Contacts UserContacts { get; set; }

        [JsonProperty(PropertyName = "acValidationResponse")]
        public ACValidationResponse ValidationResponse { get; set; }

        [JsonProperty(PropertyName = "merlinAuthPublicKey")]
        public string MerlinAuthPublicKey { get; set; }

        [JsonProperty(PropertyName = "patientAppIdentityRecord")]
        public string PatientAppIdentityRecord { get; set; }

        /// <summary>
        /// The JSON key is "patientAppIMDCredentialRecord" even though the property has a different
        /// name. Keep the key when renaming.
        /// </summary>
        [JsonProperty(PropertyName = "patientAppIMDCredentialRecord")]
        public string ImdBondCredential { get; set; }

        [JsonProperty(PropertyName = "abbreviatedModelNumber")]
        public string AbbreviatedModelNumber { get; set; }

        /// <summary>
        /// Check if validation response contains valid credential
        /// </summary>
        public bool HasImdCredential() => ImdBondCredential != null;

        //
        // ToString
        //

        public override string ToString() => JObject.FromObject(this).ToString();

        //
        // Convenience method for determining if request attempts have not been exhausted:
        // either there is no valid ACV code, or the ACV code is RNEX.
        //

        public bool RequestsNotExhausted()
        {
            // This is the only check that is true when the response or its code is missing. A
            // reply with no code therefore counts as "requests remain", never as exhausted.
            return !AcValidationResponseIsValid() || ValidationResponse?.Code == ACValidationResponse.RNEX;
        }

        //
        // Convenience method for determining if the ACV code is REXH indicating that request attempts have been exhausted.
        //
        public bool RequestsExhausted()
        {
            // False when the nested response or its code is missing, as are all the checks below.
            return AcValidationResponseIsValid() && ValidationResponse?.Code == ACValidationResponse.REXH;
        }

        //
        // Convenience method for determining if the ACV is locked out.
        //
        public bool IsLockedOut()
        {
            return AcValidationResponseIsValid() && ValidationResponse?.Code == ACValidationResponse.LOCK;
        }

        //
        // Convenience method for determining if the ACV code indicates success.
        //

        public bool IsACValidationSuccessful()
        {
            return AcValidationResponseIsValid() && ValidationResponse?.Code == ACValidationResponse.VSCC;
        }

        /// <summary>
        /// True for SCFA, the code after which the user may create a new activation-code request.
        /// </summary>
        public bool IsNewACVRequired()
        {
            return AcValidationResponseIsValid() && ValidationResponse?.Code == ACValidationResponse.SCFA;
        }

        //
        // Convenience method for determining if the ACV code indicates that validation failed.
        //

        public bool IsACValidationFailure()
        {
            return AcValidationResponseIsValid() && ValidationResponse?.Code == ACValidationResponse.VFAL;
        }

        //
        // Determine if AC validation response contains a valid instance
        //

        private bool AcValidationResponseIsValid()
        {
            // A response object with a null code counts as absent. Every code check relies on this
            // so a partial reply never matches a specific code.
            return ValidationResponse != null && ValidationResponse.Code != null;
        }
    }
}

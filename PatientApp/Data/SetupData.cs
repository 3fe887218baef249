using System;
using Cytebex.Services.Platform.Common.Extensions;

namespace PatientApp.Data
{
    /// <summary>
    /// Setup archive data.
    /// </summary>
    public class SetupData : ISetupData
    {
        /// <summary>
        /// Gets or sets the date of birth.
        /// </summary>
        /// <value>The date of birth.</value>
        [Newtonsoft.Json.JsonProperty(PropertyName = "dateOfBirth")]
        public DateTimeOffset DateOfBirth { get; set; }

        /// <summary>
        /// Gets or sets the id of the user record.
        /// </summary>
        /// <value>The user record.</value>
        [Newtonsoft.Json.JsonProperty(PropertyName = "userRecordId")]
        public int UserRecordId { get; set; }

        /// <summary>
        /// Gets or sets the abbreviated model number.
        /// </summary>
        /// <value>The abbreviated model number.</value>
        [Newtonsoft.Json.JsonProperty(PropertyName = "abbreviatedModelNumber")]
        public string AbbreviatedModelNumber { get; set; }

        /// <summary>
        /// Gets or sets the delivery email.
        /// </summary>
        /// <value>The delivery email.</value>
        [Newtonsoft.Json.JsonProperty(PropertyName = "deliveryEmail")]
        public string DeliveryEmail { get; set; }

        /// <summary>
        /// Gets or sets the delivery sms.
        /// </summary>
        /// <value>The delivery sms.</value>
        [Newtonsoft.Json.JsonProperty(PropertyName = "deliverySms")]
        public string DeliverySms { get; set; }

        /// <summary>
        /// Gets or sets the delivery selection.
        /// </summary>
        /// <value>The delivery selection.</value>
        [Newtonsoft.Json.JsonProperty(PropertyName = "deliverySelection")]
        public string DeliverySelection { get; set; }

        /// <summary>
        /// Gets or sets the IMD bond credential.
        /// </summary>
        /// <value>The IMD bond credential.</value>
        [Newtonsoft.Json.JsonProperty(PropertyName = "imdBondCredential")]
        public string ImdBondCredential { get; set; }

        /// <summary>
        /// Gets or sets the Patient App identity record.
        /// </summary>
        /// <value>The Patient App identity record.</value>
        [Newtonsoft.Json.JsonProperty(PropertyName = "patientAppIdentityRecord")]
        public string PatientAppIdentityRecord { get; set; }

        /// <summary>
        /// Gets or sets the Merlin.NET's public key for auth (authentication) ie signature validation.
        /// </summary>
        /// <value>The Merlin.NET's public key to authenticate responses.</value>
        [Newtonsoft.Json.JsonProperty(PropertyName = "merlinDotNetAuthPublicKey")]
        public string MerlinDotNetAuthPublicKey { get; set; }

        /// <summary>
        /// Gets or sets whether ERI AC requests are allowed.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "acRequestsRemain")]
        public bool AcRequestsRemain { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.SetupData"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.SetupData"/>.</returns>
        public override string ToString()
        {
            // GetType() gives the full type name, e.g. "PatientApp.Data.SetupData=", followed by
            // the text from the PropertyList extension. DateOfBirth and UserRecordId are not
            // nullable, so a record read without them carries DateTimeOffset.MinValue and 0 rather
            // than null.
            return $"{GetType()}=" + this.PropertyList();
        }
    }
}

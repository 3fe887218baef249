using System;
using Cytebex.Services.IMD.Data;
using Newtonsoft.Json;

namespace PatientApp.Data
{
    /// <summary>
    /// IMD Device information.
    /// </summary>
    public class DeviceData : IDeviceData
    {
        /// <summary>
        /// Gets or sets the relationship key.
        /// </summary>
        /// <value>The relationship key.</value>
        [JsonProperty(PropertyName = "relationshipKey")]
        public string RelationshipKey { get; set; }

        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        /// <value>The serial number.</value>
        [JsonProperty(PropertyName = "serialNumber")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the model number.
        /// </summary>
        /// <value>The model number.</value>
        [JsonProperty(PropertyName = "modelNumber")]
        public string ModelNumber { get; set; }

        /// <summary>
        /// Gets or sets the firmware version.
        /// </summary>
        /// <value>The firmware version.</value>
        [JsonProperty(PropertyName = "fwVersion")]
        public string FwVersion { get; set; }

        /// <summary>
        /// Gets or sets the device instruction module version.
        /// </summary>
        /// <value>The device instruction module version.</value>
        [JsonProperty(PropertyName = "dimVersion")]
        public string DimVersion { get; set; }

        /// <summary>
        /// Gets or sets the BLE identifier.
        /// </summary>
        /// <value>The BLE identifier.</value>
        [JsonProperty(PropertyName = "bleIdentifier")]
        public string BleIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the relationship timestamp.
        /// </summary>
        /// <value>The relationship timestamp.</value>
        [JsonProperty(PropertyName = "relationshipTimestamp")]
        public long RelationshipTimestamp { get; set; }

        /// <summary>
        /// Gets or sets if the device is at ERI.
        /// </summary>
        /// <value><c>true</c> if the device is at ERI; otherwise, <c>false</c>.</value>
        [JsonProperty(PropertyName = "deviceAtERI")]
        public bool DeviceAtERI { get; set; }

        /// <summary>
        /// Gets or sets if the device is bonded.
        /// </summary>
        /// <value><c>true</c> if the device is bonded; otherwise, <c>false</c>.</value>
        [JsonProperty(PropertyName = "bonded")]
        public bool Bonded { get; set; }

        /// <summary>
        /// Gets or sets if this device is authorized for Service App access.
        /// </summary>
        /// <value><c>true</c> if this device is authorized for Service App access; otherwise, <c>false</c>.</value>
        [JsonProperty(PropertyName = "serviceApp")]
        public Boolean ServiceApp { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.DeviceData"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.DeviceData"/>.</returns>
        public override string ToString()
        {
            // RelationshipKey and RelationshipTimestamp are left out of this text. Null strings
            // concatenate as empty, so a missing value shows as nothing, or as '' for the quoted
            // fields. The bools print as True or False, e.g. " Bonded='True'". Only the last
            // Format closes the bracket, so a field appended after it would land outside the
            // brackets.
            return "DeviceData [SerialNumber=" + SerialNumber +
                " ModelNumber=" + ModelNumber + " FwVersion='" + FwVersion + "'" +
                " DimVersion='" + DimVersion + "'" +
                " BleIdentifier='" + BleIdentifier + "'" + string.Format(" DeviceAtERI='{0}'", DeviceAtERI) +
                string.Format(" Bonded='{0}'", Bonded) + string.Format(" ServiceApp='{0}']", ServiceApp);
        }
    }
}

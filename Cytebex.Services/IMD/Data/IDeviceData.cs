namespace Cytebex.Services.IMD.Data
{
    /// <summary>
    /// The select devices data which are need by other services to support generic setup and relationship retrieval.
    /// </summary>
    public interface IDeviceData
    {
        /// <summary>
        /// Gets or sets the relationship key for the device.
        /// </summary>
        string RelationshipKey { get; set; }

        /// <summary>
        /// Gets or sets the device's serial number.
        /// </summary>
        string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the device's model number.
        /// </summary>
        string ModelNumber { get; set; }

        /// <summary>
        /// Gets or sets the device's firmware version.
        /// </summary>
        string FwVersion { get; set; }

        /// <summary>
        /// Gets or sets the device's device interaction model version.
        /// </summary>
        string DimVersion { get; set; }

        /// <summary>
        /// Gets or sets the devices BLE Identifier.
        /// </summary>
        string BleIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the timestamp used for the relationship retrieval.
        /// </summary>
        long RelationshipTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the device ERI mode state.
        /// </summary>
        public bool DeviceAtERI { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the device has a bond (explicit or implied).
        /// </summary>
        public bool Bonded { get; set; }

        /// <summary>
        /// Gets or sets the device state of the service application.
        /// </summary>
        public bool ServiceApp { get; set; }
    }
}

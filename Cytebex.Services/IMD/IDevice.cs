namespace Cytebex.Services.IMD
{
    using Cytebex.Services.IMD.Communication;
    using Cytebex.Services.IMD.Data;
    using Cytebex.Services.MerlinDotNet.Json;
    using Cytebex.Services.Workflow.Communication;
    using DordaTec;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Provides an interface to an implantable medical device.
    /// </summary>
    public interface IDevice
    {
        /// <summary>
        /// Gets or sets the device's serial number.
        /// </summary>
        string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the device's model number.
        /// </summary>
        string ModelNumber { get; set; }

        /// <summary>
        /// Gets or sets the device's ble connection parameters.
        /// </summary>
        BleConnectionParameters BleConnectionParameters { get; set; }

        /// <summary>
        /// Gets the device's communication channel.
        /// </summary>
        IChannel Channel { get; }

        /// <summary>
        /// Gets the device's communication performance data.
        /// </summary>
        PerformanceData PerformanceData { get; }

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
        /// Gets or sets the relationship key for the device.
        /// </summary>
        string RelationshipKey { get; set; }

        /// <summary>
        /// Gets or sets the timestamp used for the relationship retrieval.
        /// </summary>
        long RelationshipTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the device ERI mode state.
        /// </summary>
        bool DeviceAtERI { get; set; }

        /// <summary>
        /// Gets or sets the device state of the service application.
        /// </summary>
        bool ServiceApp { get; set; }

        /// <summary>
        /// Gets a value indicating whether bluetooth is enabled (i.e. powered on).
        /// </summary>
        bool BluetoothEnabled { get; }

        /// <summary>
        /// Gets a value indicating whether the app has location permission, location services are enabled, and (for Android 12+ only) nearby permission is granted.
        /// </summary>
        bool HasBluetoothPermission { get; }

        /// <summary>
        /// Gets a value indicating whether the devices information show it in an ERI mode (i.e. serialization protect).
        /// </summary>
        bool InService { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the device has a bond (explicit or implied).
        /// </summary>
        bool Bonded { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the connection to the device is taking place.
        /// </summary>
        bool ConnectionInProgress { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the device will mock interactions with the hardware.
        /// </summary>
        bool MockDeviceInteractions { get; set; }

        /// <summary>
        /// Gets or sets the timestamp used for the last time device was discovered.
        /// </summary>
        DateTimeOffset? LastDiscovered { get; set; }

        /// <summary>
        /// Initializes the IMD device.
        /// </summary>
        /// <param name="mockCommunicationStateMachine">The mock communication state machine which is only used with testing.</param>
        /// <param name="mockDeviceInteractions">If true mock device interactions, if false use the real ble hardware.</param>
        /// <param name="isVerboseLogging">True to enable verbosely logging for debugging, otherwise false.</param>
        void Initialize(ICommunicationStateMachine mockCommunicationStateMachine, bool mockDeviceInteractions, bool isVerboseLogging);

        /// <summary>
        /// Calls service to clear relationship key for device.
        /// </summary>
        void BondLost();

        /// <summary>
        /// Switches to the ble service session and start it.
        /// </summary>
        /// <param name="caPublicKeyPem">The pem Certificate Authority (CA) public key used to generate bonding credentials.</param>
        /// <param name="bleConfigParams">The ble config params that detail the ble configuration.</param>
        void StartBluetoothSession(string caPublicKeyPem, BleConfigParams bleConfigParams);

        /// <summary>
        /// Switches to the workflow session and starts it.
        /// </summary>
        void StartWorkflowSession();

        /// <summary>
        /// Updates the ble config params.
        /// </summary>
        /// <param name="bleConfigParams">The new ble config params.</param>
        void UpdateBleConfigParams(BleConfigParams bleConfigParams);

        /// <summary>
        /// Connects with the implantable device.
        /// </summary>
        /// <param name="connectionConfiguration">The device connection configuration.</param>
        void Connect(ConnectionConfiguration connectionConfiguration);

        /// <summary>
        /// Force the state of the device as disconnected and releases any
        /// held resources.
        /// </summary>
        /// <param name="disconnectReason">The reason for the disconnect.</param>
        void Disconnect(DisconnectReason disconnectReason = DisconnectReason.Normal);

        /// <summary>
        /// Stores a provided BLE DeviceEntry value in the DB.
        /// </summary>
        /// <param name="deviceEntry">The BLE DeviceEntry value which can be saved.</param>
        void SerializeDeviceEntry(DeviceEntry deviceEntry);

        /// <summary>
        /// Saves the device information to the persistant store.
        /// </summary>
        void SaveDeviceInformation();

        /// <summary>
        /// Saves the device information to the persistant store asynchronously.
        /// </summary>
        /// <returns>A task to await completion.</returns>
        Task SaveDeviceInformationAsync();

        /// <summary>
        /// Set the proxy logging level.
        /// </summary>
        /// <param name="isVerbose">A value indicating whether to enable verbose BLE logging which will be logged into the 5.5 logs.</param>
        void SetProxyLoggingVerbose(bool isVerbose);
    }
}

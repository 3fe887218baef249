namespace Cytebex.Services.IMD.Communication
{
    using Cytebex.Services.IMD.Data;
    using Cytebex.Services.Workflow.Communication;

    /// <summary>
    /// The disconnect reasons.
    /// </summary>
    public enum DisconnectReason
    {
        /// <summary>
        /// For any disconnection the application has initiated, the default reason value is normal.
        /// </summary>
        Normal,

        /// <summary>
        /// A celluler logging timeout disconnection.
        /// </summary>
        Timeout,

        /// <summary>
        /// Idle timeout disconnection.
        /// </summary>
        IdleTimeout,

        /// <summary>
        /// An interrupted disconnection.
        /// </summary>
        Interrupted,

        /// <summary>
        /// Bluetooth on device has been powered off, leaving app in limbo until it's turned on again.
        /// </summary>
        BlePoweredOff,

        /// <summary>
        /// For any not successfully completed session start, the reason will be set to this.
        /// </summary>
        CouldNotStartSession,

        /// <summary>
        /// Failed communicating with the device and/or getting the Device Interaction Model. Most likely this is a centralized error.
        /// </summary>
        FindDeviceFailed,

        /// <summary>
        /// For any not successfully completed connection to the device, the reason will be set to this.
        /// </summary>
        ConnectFailed,

        /// <summary>
        /// For not successfully completed Bluetooth session for the possibility of the bond credentials being invalid.
        /// </summary>
        InvalidBondCredentials,

        /// <summary>
        /// For not successfully completed Bluetooth session for the possibility of the bond credentials being expired.
        /// </summary>
        ExpiredBondCredentials,

        /// <summary>
        /// For not being able to authorize the Bluetooth session due to a permissions or accessibility issue.
        /// </summary>
        AuthorizationError,

        /// <summary>
        /// Issue with bonding for reasons past the bond credentials issue.
        /// </summary>
        BondingFailed,

        /// <summary>
        /// Relationship has expired. Switched to telemetry mode (or for EM - have exited).
        /// </summary>
        RelationshipExpired,

        /// <summary>
        /// For when user explicitly cancels a desired disconnection.
        /// </summary>
        UserCanceled,

        /// <summary>
        /// For not successfully completed Bluetooth pairing when the user cancels the pairing dialog.
        /// </summary>
        PairingCancelled,

        /// <summary>
        /// Lost the bond. Reset internal state machine (i.e. if previously paired, clear the pair information and start over from Finding Device).
        /// </summary>
        BondLost,

        /// <summary>
        /// Device went into Service App, exit PZ.
        /// </summary>
        DeviceInServiceApp,

        /// <summary>
        /// RC settings altered (?).
        /// </summary>
        NoRCAlertsTriggered,

        /// <summary>
        /// Reconnect to Programmed device when device has been programmed by Merlin @ home since last Launch Pulse Advisor app session.
        /// </summary>
        ProgrammedByMerlinSinceLastAppSession,

        /// <summary>
        /// Location permissions have not been allowed in the app.
        /// </summary>
        LocationPermissionRequired,

        /// <summary>
        /// Loacation services disabled on the device.
        /// </summary>
        LocationServicesDisabled,

        /// <summary>
        /// The Nearby permission has not been allowed in the app.
        /// </summary>
        NearbyPermissionRequired,

        /// <summary>
        /// The DIM cannot be loaded due device errors.
        /// </summary>
        DimError,

        /// <summary>
        /// Missing bond credentials required to initiate the BLE session.
        /// </summary>
        MissingBondCredential,

        /// <summary>
        /// User has stale bond (CharacteristicsReadNotPermitted).
        /// </summary>
        StaleBond,

        /// <summary>
        /// User has not entered the pairing code in time.
        /// </summary>
        PasskeyEntryTimeout,

        /// <summary>
        /// For when any other disconnect reason happens.
        /// </summary>
        Unknown,

        /// <summary>
        /// The forced state of the state machine to invalid state.
        /// </summary>
        ForcedInterrupted,

        /// <summary>
        /// Ble Stack Issue
        /// </summary>
        BleStackIssue,

        /// <summary>
        /// A disconnection made while cleaning up after the workflow was committed.
        /// </summary>
        CleanupDisconnection,

        /// <summary>
        /// The relationship credential was refused as invalid.
        /// </summary>
        RelationshipCredentialInvalid,

        /// <summary>
        /// The relationship credential has been revoked.
        /// </summary>
        RelationshipCredentialRevocationPresent,

        /// <summary>
        /// The relationship credential could not be verified.
        /// </summary>
        RelationshipCredentialUnverified,

        /// <summary>
        /// The credential that resumes a relationship has expired.
        /// </summary>
        RelationshipResumptionCredentialExpired,

        /// <summary>
        /// Pairing did not finish within its allowed time.
        /// </summary>
        MaxTimeExceeded,

        /// <summary>
        /// The pairing code entered by the user was wrong.
        /// </summary>
        PasskeyEntryIncorrect
    }

    /// <summary>
    /// The high level communication state machine interface containing member variables to be exposed for data capture and high level access, and event handlers for state changes.
    /// </summary>
    public interface ICommunicationStateMachine
    {
        /// <summary>
        /// Gets the communication channel the state machine using.
        /// </summary>
        IChannel Channel { get; }

        /// <summary>
        /// Gets the performance data collected by the communication state machine.
        /// </summary>
        PerformanceData PerformanceData { get; }

        /// <summary>
        /// Gets a value indicating whether the device is in a service state that should not be communicated with.
        /// </summary>
        bool InService { get; }

        /// <summary>
        /// Executes the next command sequence async.
        /// </summary>
        /// <param name="data">The command data to pass to command function.</param>
        void Execute(object data = null);

        /// <summary>
        /// Starts the BLE session.
        /// </summary>
        /// <param name="caPublicKeyPem">The pem Certificate Authority (CA) public key used to generate bonding credentials.</param>
        /// <param name="bleConfigParams">The ble config params that detail the ble configuration.</param>
        void StartSession(string caPublicKeyPem, BleConfigParams bleConfigParams);

        /// <summary>
        /// Sets the current workflow state of the communication state machine to the connect method.
        /// </summary>
        /// <param name="connectionConfiguration">The connection configuration.</param>
        void ConnectToDevice(ConnectionConfiguration connectionConfiguration);

        /// <summary>
        /// Forces state of the communication state machine to the interrupted state if Execute is not expected to be called.
        /// </summary>
        /// <param name="disconnectReason">The DisconnectReason.</param>
        void Disconnect(DisconnectReason disconnectReason);

        /// <summary>
        /// Starts the Workflow session.
        /// </summary>
        void StartWorkflowSession();
    }
}

namespace Cytebex.Platform.IMD.Communication
{
    /// <summary>
    /// Why a device session ended. Normal is the first value, so it is the default.
    /// </summary>
    public enum DisconnectReason
    {
        Normal,
        Timeout,
        IdleTimeout,
        Interrupted,
        BlePoweredOff,
        CouldNotStartSession,
        FindDeviceFailed,
        ConnectFailed,
        InvalidBondCredentials,
        ExpiredBondCredentials,
        AuthorizationError,
        BondingFailed,
        RelationshipExpired,
        UserCanceled,
        PairingCancelled,
        BondLost,
        DeviceInServiceApp,
        NoRCAlertsTriggered,
        ProgrammedByMerlinSinceLastAppSession,
        LocationPermissionRequired,
        LocationServicesDisabled,
        NearbyPermissionRequired,
        /// <summary>
        /// Reasons below this line are the bond, passkey and restart cases.
        /// </summary>
        DimError,

        /// <summary>
        /// Missing bond credential
        /// </summary>
        MissingBondCredential,

        /// <summary>
        /// Sent when an attempt is made to bond that alerady exists, but cannot be verified or used.
        /// </summary>
        StaleBond,

        /// <summary>
        /// Sent when passkey entry took too long.
        /// </summary>
        PasskeyEntryTimeout,

        /// <summary>
        /// Used when no more specific reason applies.
        /// </summary>
        Unknown,
        /// <summary>
        /// Separate from Interrupted, so an interruption forced by the app can be told apart.
        /// </summary>
        ForcedInterrupted,

        /// <summary>
        /// Used for our app layer to know that the BLE stack is in a broken state, so that we can fully restart our session to fix
        /// </summary>
        BleStackIssue
    }
}

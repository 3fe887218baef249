/*
 * Reasons device pairing can fail: Bluetooth, permissions, network, credentials, passkeys, sync
 * and more.
 */
namespace PatientApp.Features.Setup.PairDevice
{
    public enum PairingFailureReason
    {
        /// <summary>
        /// Unknown is explicitly zero, so a default or uninitialised value reads as Unknown; later
        /// members count up from one.
        /// </summary>
        Unknown = 0,
        BluetoothNotEnabled,
        FindDeviceFailed,
        NoInternetConnectivity,
        InvalidIMDCredential,
        PairingTimedOut,
        PairingCancelled,
        ConnectionInterrupted,
        ConnectionError,
        PasskeyInvalid,
        PasskeyExpired,
        ProfileSyncFailed,
        ScriptSyncFailed,
        LocationPermissionRequired,
        LocationServicesDisabled,
        NearbyPermissionRequired,
        ServerUnavailable,
        NetworkUnavailable,
        ModelReconciliation,
        ServiceApp,
        Compatibility
    }
}

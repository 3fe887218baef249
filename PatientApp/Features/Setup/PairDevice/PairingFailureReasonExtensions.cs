/*
 * Maps each PairingFailureReason to a ResultCode, with several reasons collapsing onto one shared
 * code. Unknown, and any value not listed, maps to ResultCode.Unknown.
 */
using PatientApp.Cloud.IoTHubMessages;

namespace PatientApp.Features.Setup.PairDevice
{
    public static class PairingFailureReasonExtensions
    {
        public static ResultCode ToResultCode(this PairingFailureReason pairingFailureReason)
        {
            switch (pairingFailureReason)
            {
                case PairingFailureReason.BluetoothNotEnabled: return ResultCode.BleOff;
                case PairingFailureReason.InvalidIMDCredential: return ResultCode.InvalidCredentials;
                case PairingFailureReason.PairingTimedOut: return ResultCode.PairingTimeout;
                case PairingFailureReason.ConnectionInterrupted: return ResultCode.BleCommunicationLost;
                // The four reasons that have no specific code share ResultCode.Failed.
                // Compatibility, for example, shows no dialog on the pairing page but still
                // reports Failed.
                case PairingFailureReason.FindDeviceFailed:
                case PairingFailureReason.PairingCancelled:
                case PairingFailureReason.ConnectionError:
                case PairingFailureReason.Compatibility: return ResultCode.Failed;
                // An invalid passkey and an expired passkey both report BleTempKeyError, so the
                // result code cannot tell them apart.
                case PairingFailureReason.PasskeyInvalid:
                case PairingFailureReason.PasskeyExpired: return ResultCode.BleTempKeyError;
                case PairingFailureReason.ProfileSyncFailed: return ResultCode.ProfileSyncError;
                case PairingFailureReason.ScriptSyncFailed: return ResultCode.ScriptSyncError;
                // A missing location permission and disabled location services both report
                // LocationServicesUnavailable.
                case PairingFailureReason.LocationPermissionRequired:
                case PairingFailureReason.LocationServicesDisabled: return ResultCode.LocationServicesUnavailable;
                case PairingFailureReason.ServerUnavailable: return ResultCode.ServerUnreachable;
                // Both connectivity reasons map to NoInternet.
                case PairingFailureReason.NoInternetConnectivity:
                case PairingFailureReason.NetworkUnavailable: return ResultCode.NoInternet;
                case PairingFailureReason.ModelReconciliation: return ResultCode.ModelReconciliationFailure;
                case PairingFailureReason.ServiceApp: return ResultCode.ServiceAppState;
                // The default arm means an enum value without its own case returns Unknown instead
                // of throwing.
                case PairingFailureReason.Unknown:
                default: return ResultCode.Unknown;
            }
        }
    }
}

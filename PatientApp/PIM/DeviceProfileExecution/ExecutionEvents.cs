/*
 * Declares event types for running a device profile, a success payload, a conversion from failure
 * reasons to result codes, and a parameter struct. Events that derive from the generic BaseEvent
 * carry a payload: SuccessArgs for success and DeviceProfileFailureReason for failure. The other
 * events carry no data. ToResultCode turns the failure payload into the ResultCode type from the
 * IoT hub message namespace. Several reasons share one code, so the mapping cannot be reversed.
 */
using Cytebex.Services.Platform.Event;
using PatientApp.Cloud.IoTHubMessages;

namespace PatientApp.PIM.DeviceProfileExecution
{
    public class ConnectingEvent : BaseEvent
    {
        
    }
    
    /// <summary>
    /// The payload has a separate UploadFailed flag, so a success event can still report that the
    /// upload did not go through.
    /// </summary>
    public class SuccessfulEvent : BaseEvent<SuccessArgs>
    {
        
    }

    /// <summary>
    /// The payload is the raw failure reason; call ToResultCode on it to get the matching
    /// ResultCode.
    /// </summary>
    public class FailedEvent : BaseEvent<DeviceProfileFailureReason>
    {
        
    }

    public class CancelEvent : BaseEvent
    {
        
    }
    
    public class CanceledEvent : BaseEvent
    {
        
    }
    
    public class WorkflowExecutionInProgressEvent : BaseEvent
    {
        
    }

    public class SuccessArgs
    {
        /// <summary>
        /// The properties are get-only and set only here, so an instance cannot change after it is
        /// built.
        /// </summary>
        public SuccessArgs(int profileId, bool uploadFailed)
        {
            ProfileId = profileId;
            UploadFailed = uploadFailed;
        }

        public int ProfileId { get; }

        public bool UploadFailed { get; }
    }

    public static class ExtensionsUtil
    {
        /// <summary>
        /// Maps each named reason to a ResultCode. Some reasons share a code:
        /// PayloadGenerationError and OutOfSpace both become SessionRecordCreationFailed.
        /// LocationPermissionRequired, LocationServicesDisabled and NearbyPermissionRequired all
        /// become LocationServicesUnavailable.
        /// </summary>
        public static ResultCode ToResultCode(this DeviceProfileFailureReason reason)
        {
            switch (reason)
            {
                case DeviceProfileFailureReason.Canceled:
                    return ResultCode.Cancelled;
                case DeviceProfileFailureReason.BluetoothNotEnabled:
                    return ResultCode.BleOff;
                case DeviceProfileFailureReason.ForegroundScanTimeout:
                    return ResultCode.ForegroundDeviceScanTimeout;
                // ConnectionError gives the same Failed code as the default branch, so callers
                // cannot tell it apart from an unmapped reason.
                case DeviceProfileFailureReason.ConnectionError:
                    return ResultCode.Failed;
                case DeviceProfileFailureReason.ConnectionInterrupted:
                    return ResultCode.BleCommunicationLost;
                case DeviceProfileFailureReason.BondLost:
                    return ResultCode.ImdBondLost;
                case DeviceProfileFailureReason.ReadingError:
                    return ResultCode.ScriptExecutionError;
                case DeviceProfileFailureReason.ServiceApp:
                    return ResultCode.ServiceAppState;
                case DeviceProfileFailureReason.BleSessionTimeout:
                    return ResultCode.BleSessionTimeout;
                case DeviceProfileFailureReason.PayloadGenerationError:
                case DeviceProfileFailureReason.OutOfSpace:
                    return ResultCode.SessionRecordCreationFailed;
                case DeviceProfileFailureReason.LocationPermissionRequired:
                case DeviceProfileFailureReason.LocationServicesDisabled:
                    return ResultCode.LocationServicesUnavailable;
                case DeviceProfileFailureReason.NearbyPermissionRequired:
                    return ResultCode.LocationServicesUnavailable;
                case DeviceProfileFailureReason.MaxUploadQueueDepthReached:
                    return ResultCode.MaxQueueDepth;
                case DeviceProfileFailureReason.BackgroundConnectionAttempts:
                    return ResultCode.RetryLimitExceeded;
                case DeviceProfileFailureReason.ScriptLoadingError:
                    return ResultCode.ScriptLoadingError;
                case DeviceProfileFailureReason.RelationshipCredentialInvalid:
                    return ResultCode.RelationshipCredentialInvalid;
                case DeviceProfileFailureReason.RelationshipCredentialExpired:
                    return ResultCode.RelationshipCredentialExpired;
                case DeviceProfileFailureReason.Unknown:
                    return ResultCode.Unknown;
                // Catches any value not listed above, including integers cast to the enum that
                // match no named member.
                default:
                    return ResultCode.Failed;
            }
        }
    }

    /// <summary>
    /// Because this is a struct, default(DeviceProfileParams) has a null DeviceProfile. Callers
    /// that skip the constructor get no profile.
    /// </summary>
    public struct DeviceProfileParams
    {
        /// <summary>
        /// If the optional arguments are left out, AdvertisedDeviceData is null and UserInitiated
        /// is false.
        /// </summary>
        public DeviceProfileParams(Profiles.DeviceProfile deviceProfile, Cytebex.Services.IMD.Communication.AdvertisedDeviceData advertisedDeviceData = null, bool userInitiated = false)
        {
            DeviceProfile = deviceProfile;
            AdvertisedDeviceData = advertisedDeviceData;
            UserInitiated = userInitiated;
        }

        public Profiles.DeviceProfile DeviceProfile { get; }
        public Cytebex.Services.IMD.Communication.AdvertisedDeviceData AdvertisedDeviceData { get; }
        public bool UserInitiated { get; }
    }
}

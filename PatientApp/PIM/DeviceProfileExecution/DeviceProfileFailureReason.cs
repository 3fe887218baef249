/*
 * Reasons a device profile run can fail; IWorkflowProgressUpdates.OnFailure receives one of them.
 */
namespace PatientApp.PIM.DeviceProfileExecution
{
    public enum DeviceProfileFailureReason
    {
        /// <summary>
        /// Values are implicit and count from 0 in declared order, so Canceled is the default and
        /// Unknown is 19; inserting a member renumbers those after it.
        /// </summary>
        Canceled,
        BluetoothNotEnabled,
        ForegroundScanTimeout,
        ConnectionError,
        ConnectionInterrupted,
        BondLost,
        ReadingError,
        ServiceApp,
        BleSessionTimeout,
        PayloadGenerationError,
        OutOfSpace,
        LocationPermissionRequired,
        LocationServicesDisabled,
        NearbyPermissionRequired,
        MaxUploadQueueDepthReached,
        BackgroundConnectionAttempts,
        ScriptLoadingError,
        RelationshipCredentialInvalid,
        RelationshipCredentialExpired,
        Unknown
    }
}

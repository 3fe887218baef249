/*
 * Outcome codes for workflows and app events; WorkflowStatus sends both the numeric value as
 * result and the member name as resultDescription.
 */
namespace PatientApp.Cloud.IoTHubMessages
{
    public enum ResultCode
    {
        /// <summary>
        /// Members take implicit values from zero in declaration order, so Unknown is 0, Failed 1
        /// and Success 2. Inserting or reordering members changes the integers already sent as
        /// result.
        /// </summary>
        Unknown,
        Failed,
        Success,
        NoInternet,
        InvalidCredentials,
        PairingTimeout,
        ServerUnreachable,
        ScriptExecutionError,
        BleCommunicationLost,
        ModelReconciliationFailure,
        ProfileSyncError,
        ScriptSyncError,
        MaxQueueDepth,
        RetryLimitExceeded,
        BleOff,
        SignatureValidationFailed,
        AppSwUpgradeSuccess,
        AppSwUpgradeFailure,
        AppSwUpgradeNA,
        ServiceAppState,
        ServerBondLost,
        ImdBondLost,
        OsBondLost,
        ForegroundDeviceScanTimeout,
        BleSessionTimeout,
        LocationServicesUnavailable,
        FormatError,
        ScriptLoadingError,
        ProfileLoadingError,
        LvTelemetryLockout,
        CorruptedModel,
        DataIntegrity,
        BleTempKeyError,
        Cancelled,
        SessionRecordCreationFailed,
        RelationshipRefreshSuccess,
        RelationshipCredentialInvalid,
        RelationshipCredentialExpired,
        /// <summary>
        /// The last member; appending new values after it keeps every earlier number unchanged.
        /// </summary>
        Expired
    }
}

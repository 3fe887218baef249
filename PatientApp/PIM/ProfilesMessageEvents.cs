/*
 * Declares events for profile and script updates, workflow progress, dataset uploads and the BLE
 * session. Events that derive from the generic BaseEvent carry a payload: ProfileDataWrapper,
 * string, int, bool or ResultCode. All the others carry no data. Each is an empty class, so it
 * differs from the others only by its type and payload type.
 */
using Cytebex.Services.Platform.Event;
using PatientApp.Cloud.IoTHubMessages;
using PatientApp.Data;

namespace PatientApp.PIM
{
    public class ProfileUpdateMessageEvent : BaseEvent<ProfileDataWrapper>
    {
    }

    /// <summary>
    /// The payload is a plain string.
    /// </summary>
    public class ScriptUpdateMessageEvent : BaseEvent<string>
    {
    }

    /// <summary>
    /// The payload is a single int.
    /// </summary>
    public class ProfileUpdateEvent : BaseEvent<int>
    {
    }

    public class FollowupAndDeviceCheckExecutionCompleteEvent : BaseEvent
    {
    }
    
    public class ExecutionQueueClearedEvent : BaseEvent
    {
    }

    public class NothingToExecute : BaseEvent
    {
    }

    /// <summary>
    /// The payload is a single bool.
    /// </summary>
    public class NetworkProblemEvent : BaseEvent<bool>
    {
    }

    /// <summary>
    /// The payload uses the same ResultCode type that ToResultCode produces from a failure reason.
    /// </summary>
    public class BondLostEvent : BaseEvent<ResultCode>
    {
    }

    public class WrkFlowRetryIntervalExpiredEvent : BaseEvent
    {
    }
    
    public class PendingUploadRetryIntervalExpiredEvent : BaseEvent
    {
    }

    public class StartingWrkFlowEvent : BaseEvent
    {
    }

    public class StartingProfileSyncEvent : BaseEvent
    {
    }

    public class WrkFlowFailedEvent : BaseEvent
    {
    }

    public class ProfileSyncFailedEvent : BaseEvent
    {
    }

    public class WrkFlowCancelledEvent : BaseEvent
    {
    }

    public class DatasetUploadSentEvent : BaseEvent
    {
    }

    public class DatasetUploadedSuccessfullyEvent : BaseEvent
    {
    }

    public class DatasetUploadFailedEvent : BaseEvent
    {
    }

    public class CompletedWrkFlowSuccessfullyEvent : BaseEvent
    {
    }

    public class ProfileSyncSuccessfulEvent : BaseEvent
    {
    }

    public class DeviceScriptSyncSuccessfulEvent : BaseEvent
    {
    }

    public class DeviceScriptSyncFailedEvent : BaseEvent
    {
    }

    public class BLESessionTerminatedEvent : BaseEvent
    {
    }

    public class BLESessionWithTheICMDeviceLostEvent : BaseEvent
    {
    }

    public class CouldNotConnectWithICMDeviceEvent : BaseEvent
    {

    }
    public class ReceivedPushNotificationEvent : BaseEvent
    {
    }
}

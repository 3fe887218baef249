/*
 * Lists identifiers for the app's patient-facing notifications, one member per situation such as a
 * completed transmission, a lost connection or a missing network.
 */
namespace PatientApp.Data.Constants
{
    /// <summary>
    /// Members carry no explicit values, so each is numbered by position from zero; reordering or
    /// inserting a member changes the number of every later member.
    /// </summary>
    public enum NotificationIDs
    {
        Welcome,
        WelcomeWithNextScheduleTransmission,
        DailyCheckSuccessful,
        NoDeviceConnectionBluetoothOff,
        NoDeviceConnectionBluetoothOn,
        NoSendDataNetworkOff,
        NoSendDataNetworkOn,
        ClinicTransmissionSuccess,
        BluetoothUnpaired,
        iOSWakeupIssue,
        RecordSymptomsOnlyRecorded,
        RecordSymptomsRecordedSent,
        MaxUploadReached,
        NothingPendingNextDeviceCheck,
        NothingPendingNextFollowUp,
        RecordSymptomsConnectionLost,
        RecordSymptomsConnectionLostBeforeDataRetrieved,
        RecordSymptomsInternetOff,
        RecordSymptomsRecordedNotRetrieved,
        RecordSymptomsRecordedError,
        ClinicTransmissionSuccessForeground,
        NoDeviceConnectionBluetoothOffForeground,
        NoDeviceConnectionBluetoothOnForeground,
        ConnectionLostBeforeDataRetrievedForeground,
        RetrievedButNotSendForeground,
        NotRetrievedForeground,
        ResetHomeInfoPanel,
    }
}

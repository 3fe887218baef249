/*
 * Names the recording stages in order; NONE is zero, the default for an unset value.
 */
namespace PatientApp.Data.Enums
{
    public enum RecordingStatus
    {
        NONE = 0,
        CONNECTING,
        RECORDING,
        READING,
        SENDING
    }
}

/*
 * Callbacks reporting a device profile workflow's connection, data read, success with SuccessArgs,
 * or failure reason.
 */
namespace PatientApp.PIM.DeviceProfileExecution
{
    public interface IWorkflowProgressUpdates
    {
        void OnConnected();

        void OnDataRead();

        void OnSuccess(SuccessArgs successArgs);

        void OnFailure(DeviceProfileFailureReason failureReason);
    }
}

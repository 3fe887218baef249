/*
 * Names the exclusion criterion that applies: upload queue depth, workflow state, background
 * connection attempts, or Success.
 */
namespace PatientApp.PIM
{
    public enum ExclusionCriteriaResult
    {
        UploadQueueDepth,
        WorkflowState,
        BackgroundConnectionAttempts,
        Success
    }
}

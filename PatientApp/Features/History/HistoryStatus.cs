/*
 * Marks a history entry as successful or pending; Successful is zero, the default.
 */
namespace PatientApp.Features.History
{
    public enum HistoryStatus
    {
        Successful,
        Pending
    }
}

/*
 * Outcomes of the delivery-method request: continue to code entry, canceled, or a named problem.
 */
namespace PatientApp.Features.Setup.DeliveryMethod
{
    public enum Result
    {
        ProceedToCodeEntry,
        MaxAttemptsExceeded,
        NetworkUnavailable,
        ServerUnavailable,
        MerlinDotNetError,
        Canceled,
        InternalServerError
    }
}

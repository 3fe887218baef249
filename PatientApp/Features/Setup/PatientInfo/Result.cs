/*
 * Outcomes the patient-info setup step can report.
 */
namespace PatientApp.Features.Setup.PatientInfo
{
    public enum Result
    {
        /// <summary>
        /// Members take implicit values from zero in declaration order, so inserting or reordering
        /// members changes their integer values.
        /// </summary>
        ProceedToPairing,
        ActivationCodeRequired,
        MaxAttemptsExceeded,
        MaxAttemptsExceededLocked,
        RecordNotFound,
        NetworkUnavailable,
        ServerUnavailable,
        MerlinDotNetError,
        Canceled,
        InternalServerError
    };
}

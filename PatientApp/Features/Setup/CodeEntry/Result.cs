/*
 * Outcomes of activation-code entry in setup, from proceeding to pairing to code, network and
 * server errors.
 */
namespace PatientApp.Features.Setup.CodeEntry
{
    public enum Result
    {
        ProceedToPairing,
        InvalidActivationCode,
        NewCodeRequired,
        MaxAttemptsExceeded,
        NetworkUnavailable,
        ServerUnavailable,
        MerlinDotNetError,
        Canceled,
        InternalServerError
    }
}

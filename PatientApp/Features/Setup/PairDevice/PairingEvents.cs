/*
 * Declares the events the pairing state machine publishes to the pairing page: a passkey to show
 * (string payload), passkey entered, timed out, success, and failure carrying a
 * PairingFailureReason.
 */
using Cytebex.Services.Platform.Event;

namespace PatientApp.Features.Setup.PairDevice
{
    public class EnterPasskeyEvent : BaseEvent<string> {}
    public class PasskeyEnteredEvent : BaseEvent {}
    public class PairingTimedOutEvent : BaseEvent {}
    public class PairingSuccessfulEvent : BaseEvent {}

    public class PairingFailedEvent : BaseEvent<PairingFailureReason> {}
}

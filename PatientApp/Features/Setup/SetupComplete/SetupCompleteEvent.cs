/*
 * Declares an event type with no data of its own, derived from the platform BaseEvent.
 */
using Cytebex.Services.Platform.Event;

namespace PatientApp.Features.Setup.SetupComplete
{
    public class SetupCompleteEvent : BaseEvent
    {
        public SetupCompleteEvent() : base()
        {

        }
    }
}

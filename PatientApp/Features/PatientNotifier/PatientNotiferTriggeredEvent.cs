/*
 * Event type with no payload of its own, built only through the base constructor.
 */
using Cytebex.Services.Platform.Event;

namespace PatientApp.Features.PatientNotifier
{
    public class PatientNotiferTriggeredEvent : BaseEvent
    {
        public PatientNotiferTriggeredEvent() : base()
        {

        }

    }
}

/*
 * Declares an event type with no type argument, derived from BaseEvent.
 */
using Cytebex.Services.Platform.Event;

namespace Cytebex.Services.IMD.Communication
{
    public class DeviceAlreadyAvailableEvent : BaseEvent
    {
    }
}

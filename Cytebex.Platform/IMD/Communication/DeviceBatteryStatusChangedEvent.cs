/*
 * Declares an event type on the non-generic BaseEvent, unlike the BaseEvent<T> events.
 */
using Cytebex.Platform.Event;

namespace Cytebex.Platform.IMD.Communication
{
    public class DeviceBatteryStatusChangedEvent : BaseEvent
    {
    }
}

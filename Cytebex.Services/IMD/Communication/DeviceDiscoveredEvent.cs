/*
 * Declares an event type whose BaseEvent type argument is DevicedDiscoveredArgs.
 */
using Cytebex.Services.Platform.Event;

namespace Cytebex.Services.IMD.Communication
{
    public class DeviceDiscoveredEvent : BaseEvent<DevicedDiscoveredArgs>
    {
    }
}

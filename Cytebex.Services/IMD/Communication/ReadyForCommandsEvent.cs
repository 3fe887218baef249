/*
 * Declares an event type whose BaseEvent type argument is AdvertisedDeviceData.
 */
using Cytebex.Services.Platform.Event;

namespace Cytebex.Services.IMD.Communication
{
    public class ReadyForCommandsEvent : BaseEvent<AdvertisedDeviceData>
    {
    }
}

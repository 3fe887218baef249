using Cytebex.Platform.Event;

namespace Cytebex.Platform.IMD.Communication
{
    /// <summary>
    /// Event publisher that indicates that the device is ready to accept device commands.
    /// Publisher includes the <see cref="AdvertisedDeviceData"/> device details with additional info like IsRecovered and SerialNumber.
    /// </summary>
    public class ReadyForCommandsEvent : BaseEvent<AdvertisedDeviceData>
    {
    }
}

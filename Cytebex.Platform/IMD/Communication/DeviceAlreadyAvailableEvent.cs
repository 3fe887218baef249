using Cytebex.Platform.Event;

namespace Cytebex.Platform.IMD.Communication
{
    /// <summary>
    /// Event publisher that indicates the device / service is already paired with the application.
    /// </summary>
    public class DeviceAlreadyAvailableEvent : BaseEvent
    {
    }
}

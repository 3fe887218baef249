using Cytebex.Platform.Event;

namespace Cytebex.Platform.IMD.Communication
{
    /// <summary>
    /// Event publisher that notifies when Device discovery initiates for IMD devices
    /// </summary>
    public class DiscoveryStartedEvent : BaseEvent
    {
    }
}

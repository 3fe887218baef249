using Cytebex.Platform.Event;

namespace Cytebex.Platform.IMD.Communication
{
    /// <summary>
    /// Event publisher that notifies the reconnection is getting initialized.
    /// </summary>
    public class ReconnectedEvent : BaseEvent
    {
    }
}

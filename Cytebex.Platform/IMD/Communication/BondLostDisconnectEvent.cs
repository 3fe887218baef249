using Cytebex.Services.Platform.Event;

namespace Cytebex.Platform.IMD.Communication
{
    /// <summary>
    /// Event publisher that indicates the device disconnect occured in between connection.
    /// It indicates a device disconnection irrespective of a graceful disconnection which can happen
    /// due to various reason.
    /// </summary>
    public class BondLostDisconnectEvent : BaseEvent
    {
    }
}

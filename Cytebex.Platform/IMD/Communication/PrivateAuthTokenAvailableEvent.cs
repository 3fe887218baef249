using Cytebex.Platform.Event;

namespace Cytebex.Platform.IMD.Communication
{
    /// <summary>
    /// Event publisher that indicates the device private auth token is available now.
    /// </summary>
    public class PrivateAuthTokenAvailableEvent : BaseEvent
    {
    }
}

using Cytebex.Platform.Event;

namespace Cytebex.Platform.IMD.Communication
{
    /// <summary>
    /// Event publisher that indicates the disconnectino is intiated and recconecting attempt has started.
    /// </summary>
    public class ReconnectingEvent : BaseEvent
    {
    }
}

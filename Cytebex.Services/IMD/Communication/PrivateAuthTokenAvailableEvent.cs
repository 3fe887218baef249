using Cytebex.Services.Platform.Event;

namespace Cytebex.Services.IMD.Communication
{
    /// <summary>
    /// Declares an event type with no type argument, derived from BaseEvent.
    /// </summary>
    public class PrivateAuthTokenAvailableEvent : BaseEvent
    {
    }
}

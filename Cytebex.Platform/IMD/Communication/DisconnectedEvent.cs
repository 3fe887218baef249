/*
 * Declares an event type whose BaseEvent type argument is DisconnectReason.
 */
using Cytebex.Platform.Event;

namespace Cytebex.Platform.IMD.Communication
{
    public class DisconnectedEvent : BaseEvent<DisconnectReason> { }
}

/*
 * Declares an event type whose BaseEvent type argument is DisconnectReason.
 */
using Cytebex.Services.Platform.Event;
using DordaTec;

namespace Cytebex.Services.IMD.Communication
{
    public class BondingFailedEvent : BaseEvent<DisconnectReason>
    {
    }
}

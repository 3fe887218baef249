/*
 * Declares an event type whose BaseEvent type argument is a byte array.
 */
using Cytebex.Services.Platform.Event;

namespace Cytebex.Services.IMD.Communication
{
    public class BondedEvent : BaseEvent<byte[]>
    {
    }
}

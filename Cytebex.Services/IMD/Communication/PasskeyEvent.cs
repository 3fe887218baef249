/*
 * Declares an event type whose BaseEvent type argument is string.
 */
using Cytebex.Services.Platform.Event;

namespace Cytebex.Services.IMD.Communication
{
    public class PasskeyEvent : BaseEvent<string>
    {
    }
}

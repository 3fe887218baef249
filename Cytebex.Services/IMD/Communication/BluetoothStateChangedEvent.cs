/*
 * Declares an event type whose BaseEvent type argument is bool.
 */
using Cytebex.Services.Platform.Event;

namespace Cytebex.Services.IMD.Communication
{
    public class BluetoothStateChangedEvent : BaseEvent<bool>
    {
    }
}

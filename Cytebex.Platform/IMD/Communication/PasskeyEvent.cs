using Cytebex.Platform.Event;

namespace Cytebex.Platform.IMD.Communication
{
    /// <summary>
    /// Event publisher which includes the Passkey data during the connection establishment.
    /// </summary>
    public class PasskeyEvent : BaseEvent<string>
    {
    }
}

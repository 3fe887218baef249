using Cytebex.Platform.Event;

namespace Cytebex.Platform.IMD.Communication
{
    /// <summary>
    /// Event publisher that indicates the Bluetooth is disabled.
    /// </summary>
    public class BluetoothDisabledEvent : BaseEvent
    {
    }
}

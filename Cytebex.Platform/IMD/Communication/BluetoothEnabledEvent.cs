using Cytebex.Platform.Event;
namespace Cytebex.Platform.IMD.Communication
{
    /// <summary>
    /// Event publisher that keeps track of Bluetooth state. (On/Off)
    /// </summary>
    public class BluetoothStateChangedEvent : BaseEvent<bool>
    {
    }

    /// <summary>
    /// Event publisher that indicates the Bluetooth is enabled.
    /// </summary>
    public class BluetoothEnabledEvent : BaseEvent
    {
    }
}

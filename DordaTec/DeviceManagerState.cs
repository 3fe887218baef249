/*
 * States of the device manager and the events that move it between them; Invalid is -1, so Init
 * starts at zero.
 */
namespace DordaTec
{
    public enum DeviceManagerState
    {
        Invalid = -1,
        Init,
        Idle,
        DeviceSearch,
        Connecting,
        SecureConnected,
        NonSecureConnected,
        Reconnecting,
        Disconnecting,
    };

    /// <summary>
    /// Events carry no explicit values, so they count up from zero in declaration order.
    /// </summary>
    public enum DeviceManagerStateEvent
    {
        OutOfService,
        InService,
        FindDevices,
        StopFindDevices,
        Connect,
        SecureConnected,
        NonSecureConnected,
        Disconnect,
        Disconnected,
        DisconnectedCTO
    };
}

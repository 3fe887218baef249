/*
 * Repeats the members and values of DeviceManagerState, so casting by number between them keeps
 * each name.
 */
namespace DordaTec
{
    public enum DeviceManagerStateMachineState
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
}

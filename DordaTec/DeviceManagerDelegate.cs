/*
 * Callback contract a DeviceManager uses to report discovered devices and its state changes.
 */
namespace DordaTec
{
    public interface DeviceManagerDelegate
    {
        void DeviceFound(DeviceManager deviceManager, DeviceEntryMsgArgs msgArgs);
        void StateChanged(DeviceManager deviceManager, DeviceManagerStateChangeMsgArgs stateChangeMsgArgs);
    }
}

using System;

namespace DordaTec
{
    /// <summary>
    /// Callbacks a client implements to receive events for a single device entry; each call passes
    /// the entry it concerns.
    /// </summary>
    public interface DeviceEntryDelegate
    {
        /// <summary>
        /// If it is in Secure Connected or Non Secured Connected state.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="msgArgs"></param>
        void Connected(DeviceEntry device, BondedMsgArgs msgArgs);

        /// <summary>
        /// Fires when a dropped link is being re-established, before Connected or Disconnected
        /// reports the outcome.
        /// </summary>
        void Reconnecting(DeviceEntry deviceEntry);

        /// <summary>
        /// Client called DeviceManager.Disconnect to disconnect or unexpectedly got disconnected due to Out of Range, Body to Wrist link breakage or BT stack resulting in exhausting Supervision attemps then link layer disconnects.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="msgArgs"></param>
        void Disconnected(DeviceEntry device, CommProxyMsgArgs msgArgs);

        /// <summary>
        /// Fires upon change in Alert Status. <br/>
        /// **Only an FM1 in FCM and above firmware version supports this feature.**
        /// </summary>
        /// <param name="deviceEntry"></param>
        /// <param name="alertStatus"></param>
        void AlertStatusUpdate(DeviceEntry deviceEntry, AlertStatusMsgArgs alertStatus);

        /// <summary>
        /// Fires upon FM1's Agent mode update (STANDBY vs NORMAL).
        /// </summary>
        /// <param name="deviceEntry"></param>
        /// <param name="msgArgs"></param>
        void AgentModeUpdate(DeviceEntry deviceEntry, AgentModeUpdateMsgArgs msgArgs);

        /// <summary>
        /// Data was successfully written.
        /// </summary>
        /// <param name="device"></param>
        void DataWritten(DeviceEntry device);

        /// <summary>
        /// Data failed to write.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="msgArgs"></param>
        void FailedToWrite(DeviceEntry device, CommProxyMsgArgs msgArgs);

        /// <summary>
        /// Fires when a complete data packet has arrived from the device.
        /// </summary>
        void DataReceived(DeviceEntry device, DataReceivedMsgArgs dataReceivedMsgArgs);

        /// <summary>
        /// Fires for data received as RT frames, kept apart from ordinary DataReceived traffic.
        /// </summary>
        void RtDataReceived(DeviceEntry device, DataReceivedMsgArgs dataReceivedMsgArgs);

        /// <summary>
        /// A packet transfer was aborted.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="msgArgs"></param>
        void AbortDataReceived(DeviceEntry device, CommProxyMsgArgs msgArgs);

        /// <summary>
        /// Fires when a host (Client) queries for the FM1's firmware App Type
        ///  or at the end of a Firmware App Download. <br/>
        /// **Only an FM1 in FCM and above firmware version supports this feature.**
        /// </summary>
        /// <param name="device"></param>
        /// <param name="firmwareAppTypeUpdateMsgArgs"></param>
        void FirmwareAppTypeUpdate(DeviceEntry device, FirmwareAppTypeUpdateMsgArgs firmwareAppTypeUpdateMsgArgs);
        
        /// <summary>
        /// Fires once a firmware application download has finished successfully.
        /// </summary>
        void UpdateFwAppComplete(DeviceEntry device);
        
        /// <summary>
        /// Fires when a firmware application download fails; msgArgs carries the failure status.
        /// </summary>
        void FailedToUpdateFirmwareApp(DeviceEntry device, CommProxyMsgArgs msgArgs);
        
        /// <summary>
        /// Reports download progress while a firmware application update is running.
        /// </summary>
        void FwDownloadProgressUpdate(DeviceEntry device, ProgressChangedMsgArgs msgArgs);

        /// <summary>
        /// Delivers a passkey update during pairing.
        /// </summary>
        void PassKeyUpdate(DeviceEntry device, PasskeyMsgArgs passKeyMsgArgs);
        
        /// <summary>
        /// Reports BLE connection parameters after they change.
        /// </summary>
        void ConnParamsUpdate(DeviceEntry device, ConnectionParamsUpdateMsgArgs connParamsMsgArgs);

        /// <summary>
        /// Reports the RSSI of the Agent; ProxyRSSIUpdate reports the Proxy's RSSI on the same args
        /// type.
        /// </summary>
        void AgentRSSIUpdate(DeviceEntry deviceEntry, RssiUpdateMsgArgs rssiUpdateMsgArgs);

        void ProxyRSSIUpdate(DeviceEntry deviceEntry, RssiUpdateMsgArgs rssiUpdateMsgArgs);

    }
}

/*
 * Internal factory that builds one command object per operation: session start and end, device
 * discovery, connecting, disconnecting, writing data, RSSI reads, pairing, bond checks and
 * telemetry break or mend.
 */
using System.Net.Sockets;
using System.Reflection.Metadata.Ecma335;

namespace DordaTec
{
    internal interface ICmdFactory
    {
        StartSessionCmd CreateStartSessionCmd();
        EndSessionCmd CreateEndSessionCmd();
        FindDevicesCmd CreateFindDevicesCmd();
        /// <summary>
        /// Stopping discovery takes a CommProxyStatus that gives the reason.
        /// </summary>
        StopFindDevicesCmd CreateStopFindDevicesCmd(CommProxyStatus stopReason);
        ConnectCmd CreateConnectCmd(DeviceEntryInternal deviceEntry);
        DisconnectCmd CreateDisconnectCmd(DeviceEntryInternal deviceEntry);
        /// <summary>
        /// A write command carries the target device, channel, protocol, payload size and bytes,
        /// plus whether to encrypt and which KeyType to use.
        /// </summary>
        WriteDataCmd CreateWriteDataCmd(DeviceEntryInternal deviceEntry, Channel channel, BleCommProtocol protocol, int size, byte[] data, bool encrypted, KeyType key);
        ReadRSSICmd CreateReadRSSICmd(DeviceEntryInternal deviceEntry);

        InitiatePairingCmd CreateInitiatePairingCmd();
        CheckLocalBondExistsCmd CreateCheckLocalBondExists(DeviceEntryInternal deviceEntry);
        BreakTelemetryCmd CreateBreakTelemetryCmd();
        MendTelemetryCmd CreateMendTelemetryCmd();

    }
}

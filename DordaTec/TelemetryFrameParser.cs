using System;

namespace DordaTec
{
    /// <summary>
    /// The telemetry frame carried inside BLE frames for DIM and service data. Header: byte 0 the
    /// TelemetryFrameType in the high nibble, bit 2 abort and bits 0-1 the
    /// TelemetryFrameDataIdentifier; byte 1 the payload length. The payload follows, then the
    /// CRC-16 (big-endian) of header and payload.
    /// </summary>
    internal static class TelemetryFrameParser
    {
        private const byte AbortFlag = 0x04;
        private static readonly CrcService crcService = new CrcService(InitialCrc.xFFFF);

        /// <summary>
        /// Writes the frame for size bytes of payload into frame and its length into frameSize.
        /// </summary>
        internal static void createTelemFrame(TelemetryFrameType type, TelemetryFrameDataIdentifier dataId, bool abort,
                                              byte[] payload, int size, ref byte[] frame, ref int frameSize)
        {
            frame[0] = (byte)(((byte)type << 4) | (abort ? AbortFlag : 0) | (byte)dataId);
            frame[1] = (byte)size;
            Array.Copy(payload, 0, frame, Constants.TlmFrameHeaderSize, size);
            ushort crc = crcService.CalculateCRC16(frame, Constants.TlmFrameHeaderSize + size);
            frame[Constants.TlmFrameHeaderSize + size] = (byte)(crc >> 8);
            frame[Constants.TlmFrameHeaderSize + size + 1] = (byte)crc;
            frameSize = Constants.TlmFrameHeaderSize + size + Constants.TLM_FRAME_CRC_SIZE;
        }

        /// <summary>
        /// Reads one frame. False when its length does not match or its CRC does not; the fields
        /// read are still returned.
        /// </summary>
        internal static bool parseTelemFrame(byte[] frame, int len, out TelemetryFrameType type, out DataTransferStatus status, out byte[] payload)
        {
            type = TelemetryFrameType.Invalid;
            status = DataTransferStatus.Aborted;
            payload = new byte[0];
            if (len < Constants.TlmFrameHeaderSize + Constants.TLM_FRAME_CRC_SIZE)
            {
                return false;
            }

            int size = Math.Min(frame[1], len - Constants.TlmFrameHeaderSize - Constants.TLM_FRAME_CRC_SIZE);
            type = (TelemetryFrameType)(frame[0] >> 4);
            status = (frame[0] & AbortFlag) != 0 ? DataTransferStatus.Aborted : (DataTransferStatus)(frame[0] & 0x03);
            payload = Utilities.Slice(frame, Constants.TlmFrameHeaderSize, Constants.TlmFrameHeaderSize + size);

            ushort crc = crcService.CalculateCRC16(frame, Constants.TlmFrameHeaderSize + size);
            return size == frame[1] &&
                   frame[Constants.TlmFrameHeaderSize + size] == (byte)(crc >> 8) &&
                   frame[Constants.TlmFrameHeaderSize + size + 1] == (byte)crc;
        }

        /// <summary>
        /// Hands a received frame to the current device's delegate: RT frames as RtDataReceived,
        /// an abort as AbortDataReceived, the rest as DataReceived, where a bad CRC shows as
        /// DataCRCCheckFailed.
        /// </summary>
        internal static void processFrame(byte[] frame, int len)
        {
            TelemetryFrameType type;
            DataTransferStatus status;
            byte[] payload;
            bool crcOk = parseTelemFrame(frame, len, out type, out status, out payload);

            DeviceEntryInternal device = DeviceManagerInternal.currentDevice;
            DeviceEntryDelegate handler = device?.m_delegate;
            if (handler == null)
            {
                return;
            }
            if (!crcOk)
            {
                BLECommProxyTrace.TraceWarning("(TelemetryFrameParser) CRC check failed");
                handler.DataReceived(device, new DataReceivedMsgArgs(payload, status, true));
            }
            else if (status == DataTransferStatus.Aborted)
            {
                handler.AbortDataReceived(device, new CommProxyMsgArgs(CommProxyStatus.Success));
            }
            else if (type == TelemetryFrameType.RT)
            {
                handler.RtDataReceived(device, new DataReceivedMsgArgs(payload, status));
            }
            else
            {
                handler.DataReceived(device, new DataReceivedMsgArgs(payload, status));
            }
        }
    }
}

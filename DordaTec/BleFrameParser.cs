using System;
using System.Collections.Generic;

namespace DordaTec
{
    /// <summary>
    /// The BLE transport frame. Header: byte 0 the BleCommProtocol, byte 1 the flags (bit 7
    /// encrypted, bits 4-6 the KeyType, low 4 bits reserved), bytes 2-3 big-endian payload length
    /// shifted left by one with the sequence bit in the lowest bit. An encrypted payload is AES-128
    /// in counter mode under the relationship or session key; the counter block is the link nonce
    /// from setEncryptionParams followed by the frame counter, which each side keeps for what it
    /// sends and what it receives. Every frame the agent receives is answered by an Ackd frame whose
    /// one payload byte is Success (ACK) or the CommProxyStatus that refused it (NAK).
    /// </summary>
    internal static class BleFrameParser
    {
        #region fields

        private const byte EncryptedFlag = 0x80;
        private const int NonceSize = 12;

        private static readonly object txLock = new object();
        private static readonly object rxLock = new object();
        private static readonly List<byte> rxBuffer = new List<byte>();
        private static byte[] nonce = new byte[NonceSize];
        private static uint txCounter;
        private static uint rxCounter;
        private static int txSeq;
        private static int lastRxSeq = -1;
        private static bool lastTxEncrypted;

        #endregion fields

        #region transmit

        /// <summary>
        /// Builds one frame of at most BleFrameMaxSize bytes. The sequence bit toggles with each
        /// frame and the transmit counter advances with each encrypted one.
        /// </summary>
        internal static byte[] createBleFrame(BleCommProtocol protocol, byte[] payload, bool encrypted, KeyType keyType)
        {
            lock (txLock)
            {
                byte[] body = payload;
                if (encrypted)
                {
                    body = AES128Lib.AES_CTR(payload, getKey(keyType), counterBlock(txCounter));
                    txCounter++;
                }
                lastTxEncrypted = encrypted;

                byte[] frame = new byte[Constants.BleFrameHeaderSize + body.Length];
                frame[0] = (byte)protocol;
                frame[1] = encrypted ? (byte)(EncryptedFlag | ((int)keyType << 4)) : (byte)0;
                int lengthField = (body.Length << 1) | txSeq;
                frame[Constants.BleFramePayloadLengthOffset - 1] = (byte)(lengthField >> 8);
                frame[Constants.BleFramePayloadLengthOffset] = (byte)lengthField;
                Array.Copy(body, 0, frame, Constants.BleFrameHeaderSize, body.Length);
                txSeq ^= 1;
                return frame;
            }
        }

        /// <summary>
        /// Takes back the sequence bit and counter of the last frame built, so that it is sent
        /// again as the same frame.
        /// </summary>
        internal static void revertTxCounter()
        {
            lock (txLock)
            {
                txSeq ^= 1;
                if (lastTxEncrypted)
                {
                    txCounter--;
                    lastTxEncrypted = false;
                }
            }
        }

        #endregion transmit

        #region link state

        /// <summary>
        /// Clears what a previous link left: partial frames, sequence bits and counters.
        /// </summary>
        internal static void reset()
        {
            lock (rxLock)
            {
                rxBuffer.Clear();
                lastRxSeq = -1;
                rxCounter = 0;
            }
            lock (txLock)
            {
                txSeq = 0;
                txCounter = 0;
                lastTxEncrypted = false;
            }
        }

        /// <summary>
        /// Starts the encryption of a new link once CredentialParser has read the agent's identity
        /// reply: the nonce is the first bytes of the agent's random number and both counters
        /// restart at 0.
        /// </summary>
        internal static void setEncryptionParams(byte[] data)
        {
            byte[] newNonce = new byte[NonceSize];
            Array.Copy(CredentialParser.randomNum, newNonce, Math.Min(CredentialParser.randomNumLen, NonceSize));
            lock (txLock)
            {
                nonce = newNonce;
                txCounter = 0;
                lastTxEncrypted = false;
            }
            lock (rxLock)
            {
                rxCounter = 0;
            }
        }

        /// <summary>
        /// Resumes a persisted session from the agent-ready frame, whose bytes 5-8 hold the agent's
        /// message counter (little-endian). Possible only while the session key is still held.
        /// </summary>
        internal static bool resyncEncryptionParams(byte[] frame)
        {
            DeviceEntryInternal device = DeviceManagerInternal.currentDevice;
            if (device == null || device.m_sessionKey == null || frame == null || frame.Length < 9)
            {
                return false;
            }
            uint counter = (uint)(frame[5] | (frame[6] << 8) | (frame[7] << 16) | (frame[8] << 24));
            lock (txLock)
            {
                txCounter = counter;
            }
            lock (rxLock)
            {
                rxCounter = counter;
            }
            BLECommProxyTrace.TraceDebug("counters resynchronized [" + counter + "]", TraceListener.SecurityEventType.RxNounceCounter);
            return true;
        }

        #endregion link state

        #region receive

        /// <summary>
        /// Takes the bytes of one notification. Frames can span notifications, so bytes are kept
        /// until the header's length is complete; each whole frame is then handed on by protocol.
        /// </summary>
        internal static void processFrame(byte[] data)
        {
            lock (rxLock)
            {
                rxBuffer.AddRange(data);
                while (rxBuffer.Count >= Constants.BleFrameHeaderSize)
                {
                    int len = ((rxBuffer[Constants.BleFramePayloadLengthOffset - 1] << 8) | rxBuffer[Constants.BleFramePayloadLengthOffset]) >> 1;
                    if (len > Constants.BleFrameMaxPayloadSize)
                    {
                        BLECommProxyTrace.TraceWarning("(BleFrameParser) frame length " + len + " dropped");
                        rxBuffer.Clear();
                        break;
                    }
                    if (rxBuffer.Count < Constants.BleFrameHeaderSize + len)
                    {
                        break;
                    }
                    byte[] frame = rxBuffer.GetRange(0, Constants.BleFrameHeaderSize + len).ToArray();
                    rxBuffer.RemoveRange(0, frame.Length);

                    BleCommProtocol protocol;
                    byte[] payload;
                    if (parseBleFrame(frame, out protocol, out payload))
                    {
                        dispatch(protocol, payload);
                    }
                }
            }
        }

        /// <summary>
        /// Checks and decrypts one whole frame. A frame with the sequence bit of the one before it
        /// is a resend and is refused, as is an encrypted frame whose key is not held.
        /// </summary>
        internal static bool parseBleFrame(byte[] frame, out BleCommProtocol protocol, out byte[] payload)
        {
            protocol = (BleCommProtocol)frame[0];
            payload = Utilities.Slice(frame, Constants.BleFrameHeaderSize, frame.Length);
            int seq = frame[Constants.BleFramePayloadLengthOffset] & 0x01;

            if (protocol != BleCommProtocol.Ackd)
            {
                if (seq == lastRxSeq)
                {
                    BLECommProxyTrace.TraceDebug("(BleFrameParser) repeated frame dropped");
                    return false;
                }
                lastRxSeq = seq;
            }

            if ((frame[1] & EncryptedFlag) != 0)
            {
                byte[] key = getKey((KeyType)((frame[1] >> 4) & 0x07));
                if (key == null)
                {
                    BLECommProxyTrace.TraceWarning("(BleFrameParser) no key for encrypted frame");
                    return false;
                }
                payload = AES128Lib.AES_CTR(payload, key, counterBlock(rxCounter));
                rxCounter++;
            }
            return true;
        }

        /// <summary>
        /// ACK and NAK go to the waiting write, telemetry to TelemetryFrameParser, and internal
        /// replies and events (high bit set) to the current device.
        /// </summary>
        private static void dispatch(BleCommProtocol protocol, byte[] payload)
        {
            DeviceEntryInternal device = DeviceManagerInternal.currentDevice;
            if (protocol == BleCommProtocol.Ackd)
            {
                WriteDataCmd.updateAckStatus(payload.Length > 0 ? (CommProxyStatus)payload[0] : CommProxyStatus.Success);
            }
            else if (Constants.ToTelemetryFrameType(protocol) != TelemetryFrameType.Invalid)
            {
                TelemetryFrameParser.processFrame(payload, payload.Length);
            }
            else if (protocol == BleCommProtocol.InternalComm && device != null && payload.Length > 0)
            {
                if ((payload[0] & (byte)BleCommandRespondEvent.Comm_MessageMask) != 0)
                {
                    device.onBleCommProtocolEventReceived(payload);
                }
                else
                {
                    device.onBleCommProtocolDataReceived(payload, payload.Length);
                }
            }
        }

        #endregion receive

        #region keys

        private static byte[] getKey(KeyType keyType)
        {
            DeviceEntryInternal device = DeviceManagerInternal.currentDevice;
            if (device == null)
            {
                return null;
            }
            switch (keyType)
            {
                case KeyType.RELATIONSHIP_KEY:
                case KeyType.RELATIONSHIP_KEY_CTR:
                    return device.m_relationshipKey;
                case KeyType.SESSION_KEY:
                case KeyType.SESSION_KEY_CTR:
                    return device.m_sessionKey;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Nonce, then the frame counter shifted left by four (big-endian), leaving sixteen blocks
        /// per frame.
        /// </summary>
        private static byte[] counterBlock(uint frameCounter)
        {
            byte[] block = new byte[16];
            Array.Copy(nonce, block, NonceSize);
            uint first = frameCounter << 4;
            block[12] = (byte)(first >> 24);
            block[13] = (byte)(first >> 16);
            block[14] = (byte)(first >> 8);
            block[15] = (byte)first;
            return block;
        }

        #endregion keys
    }
}

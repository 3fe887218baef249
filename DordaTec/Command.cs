using System;

namespace DordaTec
{
    using System.Threading;

    /// <summary>
    /// Base class for CmdProcessor commands
    /// </summary>
    public abstract class Command
    {
        /// <summary>
        /// m_cmdId
        /// </summary>
        private CommandId m_cmdId;

        /// <summary>
        /// m_status
        /// </summary>
        private CommProxyStatus m_status;

        /// <summary>
        /// m_responseReady
        /// </summary>
        private volatile bool m_responseReady;

        /// <summary>
        /// m_cmdLock
        /// </summary>
        private readonly object m_cmdLock;

        /// <summary>
        /// Command timeout period in mseconds.
        /// </summary>
        private static int CmdTimeoutPeriod = 30 * 1000;   // 30 seconds

        /// <summary>
        /// Command
        /// </summary>
        /// <param name="id">Id</param>
        public Command(CommandId id)
        {
            m_cmdId = id; 
            m_status = CommProxyStatus.Unknown; 
            m_responseReady = false;
            m_cmdLock = new object(); 
        }

        /// <summary>
        /// Getter for m_cmdId
        /// </summary>
        public CommandId Id
        {
            get { return m_cmdId; } 
        }

        /// <summary>
        /// internal execute
        /// </summary>
        internal abstract  void execute();

        /// <summary>
        /// waitOnResponse
        /// </summary>
        /// <returns></returns>
        public CommProxyStatus waitOnResponse()
        {
            // TracedStatus starts from the current status and is updated before the trace scope
            // closes, so the trace records the value actually returned.
            TracedStatus status = new TracedStatus(m_status);
            using (TraceDebug trace = new TraceDebug($"Command({this.Id}).waitOnResponse", status))
            {
                // A response set before the wait starts is returned at once, because Monitor.Pulse
                // with no waiter is lost and a later Wait would sit out the full timeout.
                if (m_responseReady)
                {
                    status.status = m_status;
                    return m_status;
                }

                lock (m_cmdLock)
                {
                    // Waits up to CmdTimeoutPeriod (30 000 ms). The flag is checked again under the
                    // lock, so a response set between the check above and this lock is returned at once.
                    if (!m_responseReady)
                        Monitor.Wait(m_cmdLock, CmdTimeoutPeriod);
                }

                // After a timeout the command is marked ready with SystemTimeout, so later calls
                // return at once; a late setResponse then overwrites this status.
                if (!m_responseReady)
                {
                    m_responseReady = true;
                    m_status = CommProxyStatus.SystemTimeout;
                }
                status.status = m_status;
            }

            return m_status;
        }

        /// <summary>
        /// setResponse
        /// </summary>
        /// <param name="status">Status</param>
        public void setResponse(CommProxyStatus status)
        {
            using (TraceDebug trace = new TraceDebug($"Command({this.Id}).setResponse"))
            {
                // The flag and status are written before the pulse so that a waiter woken by it,
                // or one arriving later, sees the final status.
                m_responseReady = true;
                m_status = status;

                lock (m_cmdLock)
                {
                    Monitor.Pulse(m_cmdLock);
                }
            }
        }

        /// <summary>
        /// ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return ".ID[" + m_cmdId.ToString() +
                  "], m_status[" + m_status.ToString() + "]";
        }
    }

    /// <summary>
    /// DeviceCmd
    /// </summary>
    internal abstract class DeviceCmd : Command
    {
        /// <summary>
        /// DeviceCmd
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="device">Device</param>
        internal DeviceCmd(CommandId id, DeviceEntryInternal device) : base(id)
        {
            m_device = device;
        }

        /// <summary>
        /// m_device
        /// </summary>
        internal DeviceEntryInternal m_device;
    }

    /// <summary>
    /// StartSessionCmd
    /// </summary>
    internal abstract class StartSessionCmd : Command
    {
        /// <summary>
        /// StartSessionCmd
        /// </summary>
        public StartSessionCmd() : base(CommandId.StartSession) { }
    }

    /// <summary>
    /// EndSessionCmd
    /// </summary>
    internal abstract class EndSessionCmd : Command
    {
        /// <summary>
        /// EndSessionCmd
        /// </summary>
        public EndSessionCmd() : base(CommandId.EndSession) {}
    }

    /// <summary>
    /// FindDevicesCmd
    /// </summary>
    internal abstract class FindDevicesCmd : Command
    {
        /// <summary>
        /// FindDevicesCmd
        /// </summary>
        public FindDevicesCmd() : base(CommandId.FindDevices) { }
    }

    /// <summary>
    /// StopFindDevicesCmd
    /// </summary>
    internal abstract class StopFindDevicesCmd : Command
    {
        /// <summary>
        /// m_status_local
        /// </summary>
        public CommProxyStatus m_status_local;

        /// <summary>
        /// StopFindDevicesCmd
        /// </summary>
        /// <param name="status">Status</param>
        public StopFindDevicesCmd(CommProxyStatus status) : base(CommandId.StopFindDevices)
        {
            m_status_local = status;
        }
    }

    /// <summary>
    /// ConnectCmd
    /// </summary>
    internal abstract class ConnectCmd : DeviceCmd
    {
        /// <summary>
        /// ConnectCmd
        /// </summary>
        /// <param name="device">Device</param>
        internal ConnectCmd(DeviceEntryInternal device) : base(CommandId.Connect, device) { }
    }

    /// <summary>
    /// DisconnectCmd
    /// </summary>
    internal abstract class DisconnectCmd : DeviceCmd
    {
        /// <summary>
        /// DisconnectCmd
        /// </summary>
        /// <param name="device">Device</param>
        internal DisconnectCmd(DeviceEntryInternal device) : base(CommandId.Disconnect, device) { }
    }

    /// <summary>
    /// WriteDataCmd
    /// </summary>
    internal abstract class WriteDataCmd : DeviceCmd
    {
        /// <summary>
        /// bleframe
        /// </summary>
        private static byte[] m_bleFrame = new byte[Constants.BleFrameMaxSize];

        /// <summary>
        /// Static, so all WriteDataCmd instances share one ack slot; only one write can wait on an
        /// ack at a time, and the single worker thread keeps writes in sequence.
        /// </summary>
        private static CommProxyStatus m_ackStatus;
        private static readonly object m_ackStatusLock = new object();
        private static bool m_ackPending;

        public Channel m_channel;
        public BleCommProtocol m_protocol;
        public byte[] m_data;
        private bool m_encrypted;
        private KeyType m_keyType;

        private int m_size;

        public static bool Internal = false;
        public static bool External = true;

        const byte MAX_TLM_FRAME_PAYLOAD_SIZE_TA = 66;
        const byte MAX_TLM_FRAME_PAYLOAD_SIZE_SA = 224;

        /// <summary>
        /// Holds the telemetry frame built by createTelemFrame; tlmframesize gives how many of its
        /// bytes are valid.
        /// </summary>
        private byte[] m_tlmFrame = new byte[Constants.MAX_TLM_FRAME_SIZE];

        /// <summary>
        /// Transmits a single BLE frame.
        /// </summary>
        /// <param name="data">Data</param>
        /// <returns></returns>
        public abstract CommProxyStatus executeTransmitData(byte[] data);

        /// <summary>
        /// WriteDataCmd
        /// </summary>
        /// <param name="deviceEntry">DeviceEntry</param>
        /// <param name="channel">Channel</param>
        /// <param name="protocol">Protocol</param>
        /// <param name="size">Size</param>
        /// <param name="data">Data</param>
        /// <param name="encrypted">Encrypted</param>
        /// <param name="key">Key</param>
        internal WriteDataCmd(
            DeviceEntryInternal deviceEntry,
            Channel channel,  
            BleCommProtocol protocol,
            int size,
            byte[] data,
            bool encrypted,
            KeyType key) : base(CommandId.WriteData, deviceEntry)
        {
            m_channel = channel;
            m_protocol = protocol;
            m_data = data; 
            m_encrypted = encrypted;
            m_keyType = key;
            m_size = size;

            // Building a new command resets the shared ack status, unless another command's
            // frames are still waiting on it.
            lock (m_ackStatusLock)
            {
                if (!m_ackPending)
                    m_ackStatus = CommProxyStatus.Success;
            }
        }

        /// <summary>
        /// executeTelemFrames
        /// </summary>
        /// <param name="payload">Payload</param>
        /// <param name="size">Size.</param>
        private CommProxyStatus executeTelemFrames(byte[] payload, int size)
        {
            CommProxyStatus status = CommProxyStatus.Unknown;

            // size           = total size of this write operation.
            // bytesPending   = bytes to be written (remaining)
            // fragStart      = offset in the overall buffer where this write starts
            // bytesToWrite   = number of bytes to write in this operation. It may include more than 1 frame. 
            //                     This is dependent on FW configuration 

            int bytesPending = size;
            int bytesToWrite = 0;
            int fragstart = 0;
            int tlmframesize = 0;
            FirmwareApplicationType appType = DeviceManagerInternal.currentDevice.FirmwareAppType;
            // Payload limit per telemetry frame is 224 bytes for JunoService firmware and 66 for
            // all other firmware types.
            int TLM_FRAME_MAX_PAYLOAD_SIZE = (appType == FirmwareApplicationType.JunoService) ? MAX_TLM_FRAME_PAYLOAD_SIZE_SA : MAX_TLM_FRAME_PAYLOAD_SIZE_TA;

            // JunoService accepts only a single telemetry frame, so anything over 224 bytes is
            // refused rather than split.
            if (appType == FirmwareApplicationType.JunoService)
            {
                if (size > TLM_FRAME_MAX_PAYLOAD_SIZE)
                    return CommProxyStatus.InvalidParam;
            }

            BLECommProxyTrace.TraceDebug("(WriteDataCmd).executeTelemFrames",TraceListener.SecurityEventType.Invalid);

            // A size of 0 skips the loop and returns Unknown, which execute reports as a failed
            // write.
            while (bytesPending != 0)
            {
                // Determine number of bytes to write
                bytesToWrite = (bytesPending <= TLM_FRAME_MAX_PAYLOAD_SIZE) ? bytesPending : TLM_FRAME_MAX_PAYLOAD_SIZE;

                if (fragstart == 0) // Start of transmission
                {
                    if (bytesPending <= TLM_FRAME_MAX_PAYLOAD_SIZE)
                    // one TLM frame
                    {
                       // The low four bits of the protocol value select the telemetry frame type.
                       TelemetryFrameParser.createTelemFrame((TelemetryFrameType)(((byte)m_protocol) & 0x0F),
                                                             TelemetryFrameDataIdentifier.Complete, false,
                                                             Utilities.Slice(payload,fragstart,size), bytesToWrite,
                                                                ref m_tlmFrame, ref tlmframesize);

                    }
                    else
                    {
                        // More than 1 TLM frame
                        TelemetryFrameParser.createTelemFrame((TelemetryFrameType)(((byte)m_protocol) & 0x0F),
                                                            TelemetryFrameDataIdentifier.Start, false,
                                                            Utilities.Slice(payload, fragstart, size), bytesToWrite,
                                                            ref m_tlmFrame, ref tlmframesize); 
                    }
                }
                else   // middle of transmission
                {
                    if (bytesPending <= TLM_FRAME_MAX_PAYLOAD_SIZE)    // Last of exchange
                    {
                        TelemetryFrameParser.createTelemFrame((TelemetryFrameType)(((byte)m_protocol) & 0x0F),
                                                           TelemetryFrameDataIdentifier.End, false,
                                                            Utilities.Slice(payload, fragstart, size), bytesToWrite,
                                                            ref m_tlmFrame, ref tlmframesize);                          
                    }
                    else
                    {                      
                        // More than 1 TLM frame
                        TelemetryFrameParser.createTelemFrame((TelemetryFrameType)(((byte)m_protocol) & 0x0F),
                                                            TelemetryFrameDataIdentifier.Continue, false,
                                                            Utilities.Slice(payload, fragstart, size), bytesToWrite,
                                                            ref m_tlmFrame, ref tlmframesize);                        
                    }
                }

                // Transmit the frame
                status = executeBleFrames(tlmframesize, m_tlmFrame);
                if (status == CommProxyStatus.Success)
                {
                    // The offset moves only after the frame is acknowledged, so a failure stops
                    // the loop without skipping data.
                    fragstart += bytesToWrite;
                    bytesPending -= bytesToWrite;

                    // If not done then to avoid buffer overflow on the FW give it time to parse
                    if (bytesPending != 0)
                    {
                        // 14 bytes read in 24ms for UL and 26ms for FS so 24ms for 14 is lowest. 
                        // Do math so work with other values and do a little more time then lowest.
                        Thread.Sleep(((bytesToWrite/ 14) + 1)* 12);                       
                    }
                }
                else
                {
                    break; 
                }
            }

            return status;
        }

        /// <summary>
        /// executeBleFrames
        /// </summary>
        /// <param name="payload">payload</param>
        /// <param name="size">size</param>
        /// <returns></returns>
        private CommProxyStatus executeBleFrames(int size, byte[] payload)
        {
            CommProxyStatus status = CommProxyStatus.Unknown;

            // size           = total size of this write operation.
            // bytesPending   = bytes to be written (remaining)
            // fragStart      = offset in the overall buffer where this write starts
            // fragmentSize   = number of bytes to write in this operation. It may include more than 1 frame. This is dependent on Maximum MTU size or number should 
            //                  not exceed a fw predetermined value 
            //                  Split the operation into multiple writes while checking for success.
            int bytesPending = size;
            int fragmentSize = 0;
            int fragstart = 0;
            int retryCount = 0;

            if (DeviceManagerInternal.currentDevice == null)
            {
                status = CommProxyStatus.InvalidState;
                return status;
            }

            BLECommProxyTrace.TraceDebug("(WriteDataCmd).executeBleFrames",TraceListener.SecurityEventType.Invalid);

            while (bytesPending != 0)
            {
                // Each BLE frame carries at most BleFrameMaxPayloadSize bytes; a payload that is
                // an exact multiple gives only full frames and no empty trailing one.
                fragmentSize = (bytesPending < Constants.BleFrameMaxPayloadSize)
                                    ? bytesPending
                                    : Constants.BleFrameMaxPayloadSize;

                byte[] fragment = new byte[fragmentSize];

                // create the fragment
                Array.Copy(payload, fragstart, fragment, 0, fragmentSize);
                 
                m_bleFrame = BleFrameParser.createBleFrame(m_protocol, fragment, m_encrypted, m_keyType);
                // The ack status is cleared before sending, so an ack arriving while the frame is
                // in flight is seen by the check below and not lost.
                lock (m_ackStatusLock)
                {
                    m_ackStatus = CommProxyStatus.Unknown;
                    m_ackPending = true;
                }

                // transmit the packet including encryption.
                status = executeTransmitData(m_bleFrame);
                if (status != CommProxyStatus.Success)
                {
                    // A failed send rolls back the transmit counter that createBleFrame advanced,
                    // so the next frame reuses that count.
                    BleFrameParser.revertTxCounter(); 
                }

                // During a disconnect resync the write returns at once and does not wait for an
                // ack.
                if (DeviceManagerInternal.disconnectResyncInProgress)
                {
                    lock (m_ackStatusLock) { m_ackPending = false; }
                    return status;
                }

                // ack expected only by a Write Cmd, not WriteNoResponse Cmd
                if (status == CommProxyStatus.Success)
                {
                    lock (m_ackStatusLock)
                    {
                        // The wait happens only when no ack has come in yet; updateAckStatus
                        // pulses under the same lock, so an ack that arrives first is not missed.
                        if (m_ackStatus == CommProxyStatus.Unknown)
                        {
                            // Monitor.Wait returns false when writeDataTimeoutPeriod runs out with
                            // no pulse.
                            bool timeout_occurred = Monitor.Wait(m_ackStatusLock, DeviceManagerInternal.writeDataTimeoutPeriod) == false;
                            if (timeout_occurred)
                            {
                                status = CommProxyStatus.SystemTimeout;
                            }
                        }
                        else
                        {
                            BLECommProxyTrace.TraceDebug("(WriteDataCmd).executeBleFrames, skip m_ackStatusLock" +  m_ackStatus.ToString(), TraceListener.SecurityEventType.Invalid);
                        }
                    }

                    if (status == CommProxyStatus.Success)
                    {
                        if (m_ackStatus == CommProxyStatus.Success)
                        {
                            // on to next frame, if any remaining
                            retryCount = 0;
                            fragstart += fragmentSize;
                            bytesPending -= fragmentSize;
                        }
                        else
                        {
                            // Busy and out-of-memory NAKs roll back the counter and resend the
                            // same fragment after 50 ms. The count restarts after each acked
                            // frame, and the third NAK in a row ends the write with SystemTimeout.
                            if (m_ackStatus == CommProxyStatus.SystemBusy || m_ackStatus == CommProxyStatus.NoMemory)
                            {
                                BLECommProxyTrace.TraceWarning("(WriteDataCmd).NAK status" + m_ackStatus.ToString());

                                BleFrameParser.revertTxCounter();
                                retryCount++;
                                if (retryCount == 3)
                                {
                                    status = CommProxyStatus.SystemTimeout;
                                    break;
                                }
                                else
                                {
                                    Thread.Sleep(50);
                                    continue;
                                }
                            }
                            else
                            {
                                // Any other NAK status is passed back to the caller as the write
                                // result.
                                status = m_ackStatus;     // send back the actual status
                                break;
                            }
                        }
                    }
                    else
                    {
                        break;  // Ack wait failed, probably because of LTK Required or Insufficient Security
                    }
                }

                if (status != CommProxyStatus.Success)
                {
                    break;
                }
            }

            lock (m_ackStatusLock) { m_ackPending = false; }
            return status;
        }

        /// <summary>
        /// internal execute
        /// </summary>
        internal override void execute()
        {
            CommProxyStatus status = CommProxyStatus.Unknown;

            // With no current device the command returns without calling setResponse, so a waiter
            // gets SystemTimeout only after the full 30 s wait.
            if (DeviceManagerInternal.currentDevice == null)
            {
                return;
            }

            BLECommProxyTrace.TraceDebug("(WriteDataCmd).execute",TraceListener.SecurityEventType.Invalid);

            switch (m_protocol)
            {
                case BleCommProtocol.DIM:
                case BleCommProtocol.ServiceApp:
                    status = executeTelemFrames(m_data, m_size);
                    break;
                default:
                    status = executeBleFrames(m_size, m_data); 
                    break;
            }

            if (status == CommProxyStatus.Success)
            {
                m_device.onDataWritten();
            }
            else
            {
                // BleSystemError is not reported to the device as a write failure, though the
                // waiter still gets it.
                if (status != CommProxyStatus.BleSystemError)
                {
                    m_device.onFailedToWrite(status); 
                }
            }
            // Signals waitOnResponse only after the device callbacks have run.
            setResponse(status);
        } 

        /// <summary>
        /// Reads without the lock; the value may change right after it is returned.
        /// </summary>
        public static CommProxyStatus getAckStatus()
        {
            return m_ackStatus;
        }
        /// <summary>
        /// Called when an ack or NAK arrives; PulseAll wakes the frame loop waiting in
        /// executeBleFrames.
        /// </summary>
        public static void updateAckStatus(CommProxyStatus ackStatus)
        {
            lock (m_ackStatusLock)
            {
                m_ackStatus = ackStatus;
                Monitor.PulseAll(m_ackStatusLock);
            }
        }
    }

    /// <summary>
    /// ReadRSSICmd
    /// </summary>
    internal abstract class ReadRSSICmd : DeviceCmd
    {
        /// <summary>
        /// ReadRSSICmd
        /// </summary>
        /// <param name="device">Device</param>
        internal ReadRSSICmd(DeviceEntryInternal device): base(CommandId.ReadRSSI, device) { }
    }

    /// <summary>
    /// InitiatePairingCmd
    /// </summary>
    internal abstract class InitiatePairingCmd : Command
    {
        /// <summary>
        /// InitiatePairingCmd
        /// </summary>
        public InitiatePairingCmd() : base(CommandId.InitiatePairing) { }
    }

    /// <summary>
    /// CheckLocalBondExistsCmd
    /// </summary>
    internal abstract class CheckLocalBondExistsCmd : DeviceCmd
    {
        /// <summary>
        /// CheckLocalBondExistsCmd
        /// </summary>
        /// <param name="device">Device</param>
        public CheckLocalBondExistsCmd(DeviceEntryInternal device) : base(CommandId.CheckLocalBondExists, device) { }
    }

    /// <summary>
    /// BreakTelemetryCmd
    /// </summary>
    internal abstract class BreakTelemetryCmd : Command
    {
        /// <summary>
        /// BreakTelemetryCmd
        /// </summary>
        public BreakTelemetryCmd() : base(CommandId.BreakTelemetry) { }
    }

    /// <summary>
    /// MendTelemetryCmd
    /// </summary>
    internal abstract class MendTelemetryCmd : Command
    {
        /// <summary>
        /// MendTelemetryCmd
        /// </summary>
        public MendTelemetryCmd() : base(CommandId.MendTelemetry) { }
    }
}

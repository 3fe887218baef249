/*
 * Drives a firmware download over BLE from an image held in memory: a start command, then for each
 * block a header packet followed by as many data packets as the block length needs, then a
 * six-step activation sequence. Each send is paired with an event to
 * JunoAppControllerStateMachine, whose actions call back into SendBlockHeader, SendBlockData and
 * ActivateFirmware, so the download advances one packet per device response. The read cursor and
 * block counter are shared by the header and data methods and are reset when a download starts. A
 * single static timer, restarted by the state machine on each accepted event, turns a missing
 * response into an error or an activation retry.
 */
using System;
using System.IO;
using System.Timers;

namespace DordaTec
{
    internal class JunoAppController
    {
        private DeviceManagerInternal deviceManagerInternal = DeviceManagerInternal.Instance;
        public JunoAppControllerStateMachine stateMachine = JunoAppControllerStateMachine.Instance;

        /// <summary>
        /// Lazily creates the single controller under a lock, so concurrent first calls share one
        /// instance; the state machine reaches the controller only through this property.
        /// </summary>
        public static JunoAppController Instance
        {
            get
            {
                lock (padlock)
                {
                    if (instance is null)
                    {
                        instance = new JunoAppController();
                    }
                    return instance;
                }
            }
        }

        static object padlock = new object();
        static JunoAppController? instance = null;
        /// <summary>
        /// Firmware files must be strictly shorter than this many bytes (262144, 256 KiB) to
        /// replace the buffer; it also sizes the initial buffer.
        /// </summary>
        static int MaxFWImageSize = 262144;
        /// <summary>
        /// This starts at the maximum size and is set to the file length when a file replaces the
        /// buffer. Header and data parsing walk that many bytes.
        /// </summary>
        int m_firmwareImageSize = MaxFWImageSize;
        /// <summary>
        /// Length of encrypt_IV and of the IV that follows the opcode in the download start packet,
        /// which is therefore 17 bytes long.
        /// </summary>
        static int EncryptIvPacketSize = 16;
        /// <summary>
        /// Upper bound on firmware bytes per data packet, which carries them after a one-byte
        /// opcode; header packets are also allocated at this length.
        /// </summary>
        static int MaxDataPacketSize = 160;
        /// <summary>
        /// Shared response timer; the state machine restarts it after every accepted event and
        /// onFWDownloadTimeout handles its expiry.
        /// </summary>
        public static Timer aFWDownloadTimer = new Timer();

        // version = 1.0.1 = 1000
        // version = 1.0.2 = 1001
        // version = 1.0.3 = 1002
        int m_version = 0;

        /// <summary>
        /// Timeouts allowed during activation before the update fails; the count is cleared
        /// whenever a success response arrives.
        /// </summary>
        static int ActivationRetryCount = 3;

        static byte[] encrypt_IV = new byte[EncryptIvPacketSize];
        /// <summary>
        /// ReadFirmwareImageFile replaces this array with the file contents, so the parse loops are
        /// bounded by m_firmwareImageSize rather than by the length of the initial buffer.
        /// </summary>
        static byte[] firmwareImageData = new byte[MaxFWImageSize];
        /// <summary>
        /// Bytes still owed to the current block, padded to a multiple of 16; zero means the next
        /// packet to send is a header.
        /// </summary>
        int m_block_size = 0;
        /// <summary>
        /// Read cursor into firmwareImageData, shared by header and data parsing. It only moves
        /// forward until the next download start.
        /// </summary>
        int m_read_byte_size = 0;
        /// <summary>
        /// Zero while downloading; ActivateFirmware increments it to choose which activation
        /// command to send (steps 1 to 5), and step 6 completes the update. It returns to zero on
        /// Complete_Event.
        /// </summary>
        public static byte activationStep = 0;
        /// <summary>
        /// The activation step last acknowledged by a success response; timeouts rewind
        /// activationStep to it so the unacknowledged step is sent again.
        /// </summary>
        public static byte currentActivationStep = 0;
        public static int currentRetryCount = 0;
        /// <summary>
        /// Last progress fraction reported to the device; reset to zero when a download starts.
        /// </summary>
        public static float prevProgress = 0;

        /// <summary>
        /// Matches the first four bytes of the loaded image against three exact patterns and stores
        /// a version code for SendDownloadStart; any other pattern leaves m_version unchanged and
        /// returns IncompatibleVersion.
        /// </summary>
        private CommProxyStatus ReadVersion()
        {
            CommProxyStatus status = CommProxyStatus.Success;

            if (firmwareImageData[0] == 0x1 && firmwareImageData[1] == 0x0 &&
                firmwareImageData[2] == 0x0 && firmwareImageData[3] == 0x0)
            {
                m_version = 1000;
            }
            else if (firmwareImageData[0] == 0x1 && firmwareImageData[1] == 0x0 &&
                firmwareImageData[2] == 0x0 && firmwareImageData[3] == 0x1)
            {
                m_version = 1001;
            }
            else if (firmwareImageData[0] == 0x1 && firmwareImageData[1] == 0x0 &&
                firmwareImageData[2] == 0x0 && firmwareImageData[3] == 0x2)
            {
                m_version = 1002;
            }
            else
            {
                status = CommProxyStatus.IncompatibleVersion;
            }

            return status;
        }

        /// <summary>
        /// Replaces the image buffer only when the file is shorter than MaxFWImageSize, and sets
        /// the parse length to the file length; a larger file leaves the previous buffer and size
        /// in place.
        /// </summary>
        private CommProxyStatus ReadFirmwareImageFile(string filePath)
        {
            CommProxyStatus status = CommProxyStatus.InvalidParam;

            BLECommProxyTrace.TraceInfo("JunoAppControllerStateMachine.ReadFirmwareImageFile status: "
                + status.ToString(), TraceListener.SecurityEventType.Invalid);

            if (File.ReadAllBytes(filePath).Length < MaxFWImageSize)
            {
                firmwareImageData = File.ReadAllBytes(filePath);
                m_firmwareImageSize = firmwareImageData.Length;
            }

            return status;
        }

        /// <summary>
        /// Each call advances activationStep by one and sends that step's command: step 1 ends the
        /// download over the download protocol, steps 2 to 5 go through SendData, and step 6 sends
        /// nothing and raises Complete_Event. The state machine calls this once on DownloadComplete
        /// and then once per success response while activating, so each command waits for the
        /// previous one's acknowledgement.
        /// </summary>
        public void ActivateFirmware()
        {
            activationStep++;

            byte[] cmdFirmwareDownloadEnd = new byte[] { 0x0b };
            byte[] cmdWriteCTRLCmd1 = new byte[] { 0x08, 0x02, 0x50, 0x04, 0xFE, 0x01, 0x81, 0x22 };
            byte[] cmdWriteCTRLCmd2 = new byte[] { 0x08, 0x02, 0x4F, 0x04, 0xFE, 0x01, 0x60, 0x44 };
            byte[] cmdWriteCTRLCmd3 = new byte[] { 0x08, 0x02, 0xFE, 0xFE, 0x0b, 0x01, 0x00, 0xEE };
            byte[] cmdStartSBL = new byte[] { 0x03, 0x03, 0xFA };

            BLECommProxyTrace.TraceDebug("JunoAppControllerStateMachine.ActivateFirmware: activationStep = "
                + activationStep.ToString(), TraceListener.SecurityEventType.Invalid);

            if (activationStep == 1)
            {
                DeviceManagerInternal.bleCommProtocol(BleCommProtocol.FirmwareDownload, cmdFirmwareDownloadEnd,
                    cmdFirmwareDownloadEnd.Length, Constants.DontWaitForResponse, Channel.Secure,
                    Constants.CheckState, false, KeyType.NO_KEY);
            }
            else if (activationStep == 2)
            {
                SendData(0x08, cmdWriteCTRLCmd1);
            }
            else if (activationStep == 3)
            {
                SendData(0x08, cmdWriteCTRLCmd2);
            }
            else if (activationStep == 4)
            {
                SendData(0x08, cmdWriteCTRLCmd3);
            }
            else if (activationStep == 5)
            {
                SendData(0x03, cmdStartSBL);
            }
            else if (activationStep == 6)
            {
                stateMachine.ProcessEvent(ControllerStateEvents.Complete_Event);
            }
        }

        /// <summary>
        /// Sends the bytes over the service protocol rather than the download protocol and only
        /// traces the status; the length sent is cmdData.Length, and a failed send does not change
        /// the state.
        /// </summary>
        void SendData(int size, byte[] cmdData)
        {
            CommProxyStatus status = DeviceManagerInternal.bleCommProtocol(BleCommProtocol.ServiceApp, cmdData,
                cmdData.Length, Constants.DontWaitForResponse, Channel.Secure, Constants.CheckState, false,
                KeyType.NO_KEY);

            BLECommProxyTrace.TraceInfo("JunoAppControllerFSM::sendData " + status.ToString(),
                TraceListener.SecurityEventType.Invalid);
        }

        /// <summary>
        /// Progress is the fraction of the image consumed by the read cursor, so header bytes count
        /// as well; for example 40000 of 160000 bytes gives 0.25. The reported value is kept in
        /// prevProgress for the next comparison.
        /// </summary>
        public void SendDownloadProgressChange()
        {
            float progress = (float)m_read_byte_size / (float)m_firmwareImageSize;
            if (progress - prevProgress > 0.01 || (int)prevProgress == 0)
            {
                DeviceManagerInternal.currentDevice.onFWDownloadProgessChanged(progress);
                prevProgress = progress;
            }
        }

        /// <summary>
        /// A failed write during an update ends it through DownloadError, which returns the state
        /// to Idle and reports BleAppUpdateError; failures while idle are ignored.
        /// </summary>
        void OnDataWritten(CommProxyStatus status)
        {
            if (stateMachine.IsUpdateInProgress() && status != CommProxyStatus.Success)
            {
                stateMachine.ProcessEvent(ControllerStateEvents.DownloadError_Event);
            }
        }

        /// <summary>
        /// Every response stops the timer first; the state machine restarts it if the event is
        /// accepted. The second byte is the status, zero meaning success, so data needs at least
        /// two bytes. A success records the acknowledged activation step and clears the retry count
        /// before the event, so the action that runs next sees them.
        /// </summary>
        public void OnDataReceived(byte[] data)
        {
            aFWDownloadTimer.Enabled = false;
            aFWDownloadTimer.Stop();

            if (data[1] == 0)
            {
                currentRetryCount = 0;
                currentActivationStep = activationStep;
                stateMachine.ProcessEvent(ControllerStateEvents.ReceiveCommandResp_Event);
            }
            else
            {
                stateMachine.ProcessEvent(ControllerStateEvents.DownloadError_Event);
            }
        }

        /// <summary>
        /// Consumes the next 16 bytes of the image as a block header and sends it, or finishes the
        /// download when the image is exhausted. The block length is added to m_block_size, so it
        /// must be zero on entry; SendBlockData calls this only then, and SendDownloadStart clears
        /// it.
        /// </summary>
        public void SendBlockHeader()
        {
            BLECommProxyTrace.TraceDebug("JunoAppControllerFSM::sendBlockHeader",
                TraceListener.SecurityEventType.Invalid);

            int state = 1;
            byte[] cmdBlockHeader = new byte[MaxDataPacketSize];

            cmdBlockHeader[0] = 0x09;
            int buffIndex = 0;
            bool isBlockHeaderComplete = false;

            while (m_read_byte_size < m_firmwareImageSize)
            {
                int temp = firmwareImageData[m_read_byte_size++];

                switch (state)
                {
                    // First four header bytes, copied into the packet after the opcode.
                    case 1:
                        cmdBlockHeader[buffIndex + 1] = (byte)temp;
                        buffIndex++;

                        if (buffIndex == 4)
                        {
                            buffIndex = 0;
                            state = 2;
                        }
                        break;

                    // Four length bytes, least significant first: 0x05, 0x01, 0x00, 0x00 sum to
                    // 261.
                    case 2:
                        cmdBlockHeader[buffIndex + 4] = (byte)temp;
                        m_block_size += temp << (8 * buffIndex);
                        buffIndex++;

                        if (buffIndex == 4)
                        {
                            // Rounds the length up to a multiple of 16: 261 gives 16 - 5 = 11 and
                            // becomes 272, while 256 gives a difference of 16 and stays 256.
                            int alignmentDifference = 16 - (m_block_size % 16);

                            if (alignmentDifference != 16)
                            {
                                m_block_size += alignmentDifference;
                            }
                            buffIndex = 0;
                            state = 3;
                        }
                        break;

                    // Eight more bytes are consumed but not copied; the eighth completes the
                    // header.
                    case 3:
                        buffIndex++;

                        if (buffIndex == 8)
                        {
                            isBlockHeaderComplete = true;
                        }
                        break;
                }
                if (isBlockHeaderComplete)
                {
                    break;
                }
            }

            // Reaching the end of the image with no block pending is the normal finish: after the
            // last data packet's response, SendBlockData calls here with the cursor at the end,
            // the loop reads nothing, and DownloadComplete moves the state machine into
            // activation. Ending partway through a header or with block bytes still owed is an
            // error.
            if (m_read_byte_size == m_firmwareImageSize)
            {
                if (m_block_size == 0)
                {
                    DeviceManagerInternal.currentDevice.onFWDownloadProgessChanged(1.0f);
                    stateMachine.ProcessEvent(ControllerStateEvents.DownloadComplete_Event);
                }
                else
                {
                    stateMachine.ProcessEvent(ControllerStateEvents.DownloadError_Event);
                }
            }
            else if (isBlockHeaderComplete)
            {
                BLECommProxyTrace.TraceInfo("Print Fw Data header: " + Utilities.ByteArrayToHexString(cmdBlockHeader),
                    TraceListener.SecurityEventType.Invalid);

                // The event is raised before sending, so the state is WaitBlockHeaderResp and the
                // timer is running when the response arrives.
                stateMachine.ProcessEvent(ControllerStateEvents.BlockHeaderSend_Event);
                DeviceManagerInternal.bleCommProtocol(BleCommProtocol.FirmwareDownload, cmdBlockHeader,
                    cmdBlockHeader.Length, Constants.DontWaitForResponse, Channel.Secure, Constants.CheckState,
                    false, KeyType.NO_KEY);
            }
            else
            {
                stateMachine.ProcessEvent(ControllerStateEvents.DownloadError_Event);
            }
        }

        /// <summary>
        /// Sends the abort and traces its status; the state change happens inside
        /// SendDownloadAbort.
        /// </summary>
        public void AbortFwAppUpdate()
        {
            CommProxyStatus status = SendDownloadAbort();

            BLECommProxyTrace.TraceInfo("JunoAppControllerStateMachine.AbortFwAppUpdate status["
                + status.ToString() + "]", TraceListener.SecurityEventType.Invalid);
        }

        /// <summary>
        /// Unlike the other commands this waits for the device's response, then raises
        /// DownloadError regardless of the status, returning the state machine to Idle and
        /// reporting BleAppUpdateError.
        /// </summary>
        public CommProxyStatus SendDownloadAbort()
        {
            CommProxyStatus status = CommProxyStatus.Unknown;

            byte[] cmdDwnldAbort = new byte[] { 0x0D };

            status = DeviceManagerInternal.bleCommProtocol(BleCommProtocol.FirmwareDownload, cmdDwnldAbort,
                cmdDwnldAbort.Length, Constants.WaitForResponse, Channel.Secure, Constants.CheckState, false,
                KeyType.NO_KEY);

            BLECommProxyTrace.TraceInfo("JunoAppControllerStateMachine.SendDownloadAbort status["
                + status.ToString() + "]", TraceListener.SecurityEventType.Invalid);

            stateMachine.ProcessEvent(ControllerStateEvents.DownloadError_Event);
            return status;
        }

        /// <summary>
        /// Builds the 17-byte start packet from m_version, which ReadVersion sets; version 1001
        /// appends encrypt_IV after the opcode. Any other version, including 1002, returns Unknown
        /// with nothing sent and the cursor untouched.
        /// </summary>
        public CommProxyStatus SendDownloadStart()
        {
            CommProxyStatus status = CommProxyStatus.Unknown;

            byte[] cmdDwnldStart = new byte[EncryptIvPacketSize + 1];

            if (m_version == 1000)
            { //VERSION_1_0_1
                cmdDwnldStart[0] = 0x08;
            }
            else if (m_version == 1001) //VERSION_1_0_2
            {
                cmdDwnldStart[0] = 0x08;
                Array.Copy(encrypt_IV, 0, cmdDwnldStart, 1, EncryptIvPacketSize);
            }
            else
            {
                return status;
            }

            // Clears the block counter so the first header's size accumulates from zero, and
            // rewinds the read cursor to the start of the image.
            m_block_size = 0;
            m_read_byte_size = 0;

            status = DeviceManagerInternal.bleCommProtocol(BleCommProtocol.FirmwareDownload, cmdDwnldStart,
                cmdDwnldStart.Length, Constants.DontWaitForResponse, Channel.Secure, Constants.CheckState,
                false, KeyType.NO_KEY);

            BLECommProxyTrace.TraceInfo("JunoAppControllerFSM::sendDownloadStart status: "
                + status.ToString(), TraceListener.SecurityEventType.Invalid);

            return status;
        }

        /// <summary>
        /// Sends the next slice of the current block, up to MaxDataPacketSize bytes and stopping
        /// early at the block end: a 272-byte block goes out as a full 160-byte packet, then 112
        /// bytes in a packet that is still 161 long. With no block pending it sends the next header
        /// instead, so one response handler drives both. Running out of image before either stop is
        /// an error.
        /// </summary>
        public void SendBlockData()
        {
            byte[] cmdBlockData = new byte[MaxDataPacketSize + 1];

            cmdBlockData[0] = 0x0A;
            int temp;
            int dataIndex = 0;
            bool BlockComplete = false;

            if (m_block_size == 0)
            {
                SendBlockHeader();
                return;
            }

            while (m_read_byte_size < m_firmwareImageSize)
            {
                temp = firmwareImageData[m_read_byte_size++];
                cmdBlockData[dataIndex + 1] = (byte)temp;
                m_block_size--;
                dataIndex++;

                if (m_block_size == 0)
                {
                    BlockComplete = true;
                    break;
                }

                if (MaxDataPacketSize == dataIndex)
                {
                    BlockComplete = true;
                    break;
                }
            }

            if (BlockComplete)
            {
                // Reported before the event, from a cursor that already includes this packet.
                SendDownloadProgressChange();

                stateMachine.ProcessEvent(ControllerStateEvents.BlockDataSend_Event);
                DeviceManagerInternal.bleCommProtocol(BleCommProtocol.FirmwareDownload, cmdBlockData,
                    cmdBlockData.Length, Constants.DontWaitForResponse, Channel.Secure, Constants.CheckState, false,
                    KeyType.NO_KEY);
            }
            else
            {
                stateMachine.ProcessEvent(ControllerStateEvents.DownloadError_Event);
            }
        }

        /// <summary>
        /// Runs when no response arrives in time; System.Timers.Timer raises Elapsed on a
        /// thread-pool thread. During the download itself (activationStep zero) any timeout fails
        /// the update.
        /// </summary>
        public void onFWDownloadTimeout(object? sender, ElapsedEventArgs e)
        {
            BLECommProxyTrace.TraceDebug("JunoAppControllerFSM.OnFwDownloadTimeout",
                TraceListener.SecurityEventType.Invalid);

            aFWDownloadTimer.Enabled = false;
            aFWDownloadTimer.Stop();

            if (activationStep == 0)
            {
                stateMachine.ProcessEvent(ControllerStateEvents.DownloadError_Event);
                return;
            }

            // activation retry logic
            currentRetryCount++;

            // Activation fails after three timeouts, or when the step that timed out had already
            // been acknowledged.
            if (currentRetryCount >= ActivationRetryCount
                || currentActivationStep == activationStep)
            {
                stateMachine.ProcessEvent(ControllerStateEvents.DownloadError_Event);
            }

            BLECommProxyTrace.TraceDebug
                ("JunoAppControllerFSM::onFwDownloadTimeout A(" + activationStep.ToString()
                + ") CA(" + currentActivationStep.ToString()
                + ") RC(" + currentRetryCount.ToString() + ")",
                TraceListener.SecurityEventType.Invalid);

            // Rewinds to the last acknowledged step and replays a response; while Activating this
            // calls ActivateFirmware, which steps forward again and resends the step that timed
            // out. Example: step 2 acknowledged, step 3 times out, activationStep goes from 3 to 2
            // and back to 3. After a DownloadError the state is Idle and the replayed event
            // changes nothing.
            activationStep = currentActivationStep;
            stateMachine.ProcessEvent(ControllerStateEvents.ReceiveCommandResp_Event);
        }

        /// <summary>
        /// Stops the timer without changing the controller state.
        /// </summary>
        internal static void exit()
        {
            aFWDownloadTimer.Enabled = false;
            aFWDownloadTimer.Stop();
        }
    }
}

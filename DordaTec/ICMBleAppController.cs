/*
 * Sends a firmware image to a device over BLE and then activates it, acting as the action side of
 * ICMBleAppControllerStateMachine. UpdateFwApp loads and checks the image, resets the shared
 * counters and posts the start event. The state machine then calls back into SendDownloadStart,
 * SendBlockHeader, SendBlockData and ActivateFirmware. OnDataReceived, OnDataWritten,
 * OnDisconnected and onFWDownloadTimeout turn device replies, write results, disconnects and
 * timeouts into further events. The image buffer, read offset, remaining block size and activation
 * counters are state shared across these calls, so an update must be started through UpdateFwApp
 * before any send method runs.
 */
using System;
using System.IO;

namespace DordaTec
{
    public class ICMBleAppController
    {
        #region Static Members
        private DeviceManagerInternal deviceManagerInternal = DeviceManagerInternal.Instance;
        /// <summary>
        /// One timeout timer for the whole update; the state machine arms it after each accepted
        /// event, OnDataReceived stops it on every reply, and its Elapsed handler is
        /// onFWDownloadTimeout.
        /// </summary>
        public static System.Timers.Timer aFWDownloadTimer = new System.Timers.Timer();

        public ICMBleAppControllerStateMachine stateMachine = ICMBleAppControllerStateMachine.Instance;

        /* Private Members */
        private ControllerStates m_ControllerState;

        /// <summary>
        /// Image format version set by ReadVersion from the first four image bytes: 1001 or 1002.
        /// </summary>
        private int m_version;
        /// <summary>
        /// Length in bytes of the loaded image, including its 32-byte header.
        /// </summary>
        private int m_firmwareImageSize;
        /// <summary>
        /// Image bytes still to send in the single block; it starts at the image size minus 32 and
        /// SendBlockData counts it down to 0.
        /// </summary>
        private int m_block_size;
        /// <summary>
        /// Offset of the next image byte to send; it starts at 32 so the header is skipped, and it
        /// is also the numerator of the progress ratio.
        /// </summary>
        private int m_read_byte_size;
        /// <summary>
        /// Device buffer address taken from the first 0x91 reply; 0 means not yet received, which
        /// is how OnDataReceived tells the address reply from later replies.
        /// </summary>
        private int m_bufferAddress;
        /// <summary>
        /// During activation, a timeout fails the update once currentRetryCount reaches this value.
        /// </summary>
        private static int ActivationRetryCount = 3;
        /// <summary>
        /// Stays 0 during the transfer; ActivateFirmware raises it to 1 through 4, one per
        /// activation message, and the state machine reads it to choose the timeout interval.
        /// </summary>
        public static byte activationStep = 0;
        /// <summary>
        /// Last activation step for which a success reply arrived; a timeout rolls activationStep
        /// back to it so the following step is sent again.
        /// </summary>
        private static byte currentActivationStep = 0;
        /// <summary>
        /// Consecutive activation timeouts; cleared whenever a success reply arrives.
        /// </summary>
        private static int currentRetryCount = 0;
        /// <summary>
        /// Last progress fraction reported, from 0 to 1.
        /// </summary>
        private static float prevProgress = 0;

        /// <summary>
        /// Size limit in bytes (256 KiB); ReadFirmwareImageFile accepts only files strictly smaller
        /// than this.
        /// </summary>
        private static int MaxFWImageSize = 262144;
        /// <summary>
        /// Length of the IV held at image bytes 16 to 31 and sent after the start message id.
        /// </summary>
        private static int EncryptIvPacketSize = 16;
        /// <summary>
        /// Length of the block header message including its id byte; unused trailing bytes stay
        /// zero.
        /// </summary>
        private static int HeaderPacketSize = 16;
        /// <summary>
        /// Image bytes per data packet; with the one-byte message id, each packet is 161 bytes.
        /// </summary>
        private static int MaxDataPacketSize = 160;

        private static byte[] m_encrypt_IV = new byte[EncryptIvPacketSize];
        /// <summary>
        /// Replaced by the array read from the file, so afterwards its length is the file's length.
        /// </summary>
        private static byte[] m_firmwareImageData = new byte[MaxFWImageSize];

        /* Class that control ICM Ble AppSwitching */
        private static object padlock = new object();
        private static ICMBleAppController instance = null;

        /* Creates or returns singleton instance of class */
        public static ICMBleAppController Instance
        {
            get
            {
                // ensure singleton instance is thread safe
                // by placing the creation code in a lock zone
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new ICMBleAppController();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Handles expiry of aFWDownloadTimer. During the transfer (activationStep 0), any timeout
        /// fails the update. During activation, it counts a retry and fails the update after
        /// ActivationRetryCount timeouts, or when the step that timed out had already been
        /// answered. In every activation case it then rolls activationStep back and replays a
        /// command response, so ActivateFirmware sends the following step again.
        /// </summary>
        public void onFWDownloadTimeout(Object sender, System.Timers.ElapsedEventArgs e)
        {
            BLECommProxyTrace.TraceDebug("ICMBleAppController.OnFwDownloadTimeout", TraceListener.SecurityEventType.Invalid);

            // Stopped first so it does not fire again while this handler posts events;
            // ProcessEvent re-arms it if the update continues.
            aFWDownloadTimer.Enabled = false;
            aFWDownloadTimer.Stop();

            if (activationStep == 0)
            {
                stateMachine.ProcessEvent(ControllerStateEvents.DownloadError_Event);
            }
            else
            {
                currentRetryCount++;
                if (currentRetryCount >= ActivationRetryCount || currentActivationStep == activationStep)
                {
                    // If this error has already moved the machine to Idle, the replay below
                    // changes nothing: Idle stays Idle on a command response and no action runs
                    // for it.
                    stateMachine.ProcessEvent(ControllerStateEvents.DownloadError_Event);
                }
                BLECommProxyTrace.TraceDebug("JunoAppControllerFSM::onFwDownloadTimeout A(" + activationStep + ") CA(" + currentActivationStep + ") RC(" + currentRetryCount + ")", TraceListener.SecurityEventType.Invalid);
                // Example: steps 1 and 2 are answered (currentActivationStep 2), then step 3 is
                // sent and times out. The retry count becomes 1, activationStep returns to 2, and
                // the replayed response makes ActivateFirmware raise it to 3 and resend the app
                // launch message.
                activationStep = currentActivationStep;

                /* Simulate Receive Command Response Meesage to process FW Activation */
                stateMachine.ProcessEvent(ControllerStateEvents.ReceiveCommandResp_Event);
            }
        }

        /// <summary>
        /// A failed write during an update is fatal; write results while Idle are ignored.
        /// </summary>
        private void OnDataWritten(CommProxyStatus status)
        {
            if (stateMachine.IsUpdateInProgress() && (status != CommProxyStatus.Success))
            {
                stateMachine.ProcessEvent(ControllerStateEvents.DownloadError_Event);
            }
        }

        /// <summary>
        /// Posts Complete_Event only when activationStep is 4, then posts DownloadError_Event in
        /// every case. DownloadError_Event while already Idle leaves the state unchanged and
        /// reports nothing, because ProcessEvent only reports on a change into Idle.
        /// </summary>
        private void OnDisconnected()
        {
            if (activationStep == 4)
            {
                stateMachine.ProcessEvent(ControllerStateEvents.Complete_Event);
            }
            stateMachine.ProcessEvent(ControllerStateEvents.DownloadError_Event);
        }

        /// <summary>
        /// Routes a device reply. data[1] is a status byte, data[2] a reply id and data[3] a result
        /// code, and a nonzero status fails the update. While m_ControllerState is
        /// WaitDownLoadStartResp_State, replies belong to the start exchange. Otherwise each
        /// success reply marks activationStep as answered, clears the retry count and posts a
        /// command response, which the state machine turns into the next data packet or activation
        /// message. Expects at least four bytes, and seven for the buffer-address reply.
        /// </summary>
        private void OnDataReceived(byte[] data)
        {
            /* Stop Firmware Activation Step Timer */
            aFWDownloadTimer.Enabled = false;
            // The event posted below re-arms the timer if the update is still running.
            aFWDownloadTimer.Stop();

            if (data[1] == 0x00)
            {
                if (m_ControllerState == ControllerStates.WaitDownLoadStartResp_State)
                {
                    if (data[3] == 0x00)
                    {
                        /* Check whether the response is to Firmware Activation MSG Begin resp or not */
                        if ((m_bufferAddress == 0) && (data[2] == 145)) // 0x91
                        {
                            // Builds a 24-bit address from data[4] (low) through data[6] (high);
                            // bytes 00 20 01 give 0x012000, which is 73728. SendBlockHeader writes
                            // it back in the same low-first order.
                            m_bufferAddress = (int)data[6];
                            m_bufferAddress <<= 8;
                            m_bufferAddress += (int)data[5];
                            m_bufferAddress <<= 8;
                            m_bufferAddress += (int)data[4];
                            BLECommProxyTrace.TraceDebug("BLEAppControllerFSM::onDataReceived BufferAddr " + m_bufferAddress, TraceListener.SecurityEventType.Invalid);
                            // Keeps WaitDownLoadStartResp_State and makes the state machine send
                            // the start message; its reply then takes the else branch, because the
                            // address is now nonzero.
                            stateMachine.ProcessEvent(ControllerStateEvents.BufferAddr_Event);
                        }
                        else
                        {
                            /* Process FW Activation to Blocks */
                            stateMachine.ProcessEvent(ControllerStateEvents.ReceiveCommandResp_Event);
                        }
                    }
                    else
                    {
                        // A nonzero result code during the start exchange fails the update.
                        stateMachine.ProcessEvent(ControllerStateEvents.DownloadError_Event);
                    }
                }
                else
                {
                    // Clearing the retry count and recording the answered step means a later
                    // timeout resends only the step after this one.
                    currentRetryCount = 0;
                    currentActivationStep = activationStep;

                    if (activationStep == 1)
                    {
                        BLECommProxyTrace.TraceDebug("BLEAppControllerFSM::onDataReceived Agent download completed", TraceListener.SecurityEventType.Invalid);
                    }
                    else if (activationStep == 2)
                    {
                        // Only a 0x92 reply with a nonzero result stops the update here; any other
                        // step-2 reply goes on to the next step like a verified one.
                        if (data[2] == 146) // 0x92
                        {
                            if (data[3] == 0)
                            {
                                BLECommProxyTrace.TraceDebug("BLEAppControllerFSM::onDataReceived Agent image verified", TraceListener.SecurityEventType.Invalid);
                            }
                            else
                            {
                                BLECommProxyTrace.TraceDebug("BLEAppControllerFSM::onDataReceived Agent image corrupted!", TraceListener.SecurityEventType.Invalid);
                                stateMachine.ProcessEvent(ControllerStateEvents.DownloadError_Event);
                                return;
                            }
                        }
                    }
                    else if (activationStep == 3)
                    {
                        // The step-3 reply is only logged; the update goes on whatever its result.
                        if ((data[2] == 147) && (data[3] == 0)) // 0x93
                        {
                            BLECommProxyTrace.TraceDebug("BLEAppControllerFSM::onDataReceived Agent launch success", TraceListener.SecurityEventType.Invalid);
                        }
                    }

                    /* Process FW Activation to Blocks */
                    stateMachine.ProcessEvent(ControllerStateEvents.ReceiveCommandResp_Event);
                }
            }

            else
            {
                // A nonzero status byte fails the update in any state.
                stateMachine.ProcessEvent(ControllerStateEvents.DownloadError_Event);
            }
        }

        /// <summary>
        /// Reports bytes read over image size, so the 32 header bytes count as done: with a
        /// 1000-byte image and 192 bytes read, 0.192 is reported. The skip for a change of 0.01 or
        /// less applies only once prevProgress has reached 1, since casting any smaller value to
        /// int gives 0. SendBlockData calls this before each data packet.
        /// </summary>
        public void SendDownloadProgressChange()
        {
            float progress = (float)m_read_byte_size / (float)m_firmwareImageSize;

            if (((progress - prevProgress) <= 0.01) && ((int)prevProgress != 0))
                return;

            prevProgress = progress;

            DeviceManagerInternal.currentDevice.onFWDownloadProgessChanged(prevProgress);
        }

        /// <summary>
        /// Identifies the image by its first four bytes and, for a known version, copies the
        /// 16-byte IV from bytes 16 to 31. Needs at least 32 bytes, which UpdateFwApp checks first.
        /// Any other header returns IncompatibleVersion and leaves m_version and the IV unchanged.
        /// </summary>
        private CommProxyStatus ReadVersion()
        {
            CommProxyStatus result = CommProxyStatus.Success;

            if ((m_firmwareImageData[0] == 0x01) && (m_firmwareImageData[1] == 0x00) && (m_firmwareImageData[2] == 0x00) && (m_firmwareImageData[3] == 0x02)) //1002
            {
                m_version = 1002;
                Array.Copy(m_firmwareImageData, 16, m_encrypt_IV, 0, EncryptIvPacketSize);
            }
            else if ((m_firmwareImageData[0] == 0x01) && (m_firmwareImageData[1] == 0x00) && (m_firmwareImageData[2] == 0x00) && (m_firmwareImageData[3] == 0x01)) //1001
            {
                m_version = 1001;
                Array.Copy(m_firmwareImageData, 16, m_encrypt_IV, 0, EncryptIvPacketSize);
            }
            else
            {
                result = CommProxyStatus.IncompatibleVersion;
            }
            return result;
        }

        /// <summary>
        /// Assumes the controller is updating and sends
        /// download abort command to the device
        /// </summary>
        public void AbortFwAppUpdate()
        {
            // The status is only logged; SendDownloadAbort has already ended the update by posting
            // DownloadError_Event.
            CommProxyStatus status = SendDownloadAbort();

            BLECommProxyTrace.TraceInfo("ICMBleAppControllerStateMachine.AbortFwAppUpdate status[" + status + "]", TraceListener.SecurityEventType.Invalid);
        }

        /// <summary>
        /// Sends the one-byte abort message with Constants.WaitForResponse, where the other
        /// download messages pass DontWaitForResponse. It then posts DownloadError_Event whatever
        /// the status, so the machine goes to Idle and the failure is reported as
        /// BleAppUpdateError. When reached from the Abort_Event action, this nested event is what
        /// ends the abort.
        /// </summary>
        public CommProxyStatus SendDownloadAbort()
        {
            CommProxyStatus status = CommProxyStatus.Unknown;

            var cmdData = new byte[] { 0x0D }; // DOWNLOAD_ABORT

            status = DeviceManagerInternal.bleCommProtocol
            (BleCommProtocol.FirmwareDownload, cmdData, cmdData.Length,
             Constants.WaitForResponse, Channel.Secure, Constants.CheckState,
             false, KeyType.NO_KEY);

            BLECommProxyTrace.TraceInfo("ICMBleAppControllerStateMachine.SendDownloadAbort status[" + status + "]", TraceListener.SecurityEventType.Invalid);

            stateMachine.ProcessEvent(ControllerStateEvents.DownloadError_Event);

            return status;
        }

        /// <summary>
        /// Sends message id 0x08 followed by the 16-byte IV, 17 bytes in all. Only a version 1001
        /// image is sent; for any other version the method returns without sending anything.
        /// </summary>
        public void SendDownloadStart()
        {
            CommProxyStatus status = CommProxyStatus.Unknown;
            byte[] cmdData = new byte[1 + EncryptIvPacketSize];

            if (m_version == 1001)                                      //1001
            {
                cmdData[0] = 0x08;                                     // DOWNLOAD_START (Message Id)
                Array.Copy(m_encrypt_IV, 0, cmdData, 1, EncryptIvPacketSize);
            }
            else
            {
                status = CommProxyStatus.NotSupported;
                return;
            }

            status = DeviceManagerInternal.bleCommProtocol
            (BleCommProtocol.FirmwareDownload, cmdData, cmdData.Length,
             Constants.DontWaitForResponse, Channel.Secure, Constants.CheckState,
             false, KeyType.NO_KEY);

            BLECommProxyTrace.TraceInfo("BLEAppControllerStateMachine.SendDownloadStart " + status, TraceListener.SecurityEventType.Invalid);
        }

        /// <summary>
        /// Accepts a file shorter than MaxFWImageSize bytes and replaces m_firmwareImageData with
        /// its contents. A file of 262144 bytes or more returns InvalidParam and leaves the buffer
        /// unchanged. Exceptions from File.ReadAllBytes, such as for a missing file, reach the
        /// caller.
        /// </summary>
        public CommProxyStatus ReadFirmwareImageFile(string filePath)
        {
            CommProxyStatus result = CommProxyStatus.InvalidParam;
            BLECommProxyTrace.TraceInfo("BLEAppControllerStateMachine.ReadFirmwareImageFile status: " + result, TraceListener.SecurityEventType.Invalid);
            if (File.ReadAllBytes(filePath).Length < MaxFWImageSize)
            {
                 m_firmwareImageData = File.ReadAllBytes(filePath);
                 m_firmwareImageSize = m_firmwareImageData.Length;
                 result = CommProxyStatus.Success;
            }                

            return result;
        }

        /// <summary>
        /// Advances activationStep and acts on the new step: 1 sends 0x0B, 2 the agent launch
        /// message, 3 the app launch message, and 4 posts Complete_Event, which ends the update in
        /// Idle. It runs once from the DownloadComplete_Event action, then once per command
        /// response received in Activating_State. A timeout lowers activationStep first, so the
        /// same step is sent again. Steps above 4 do nothing.
        /// </summary>
        public void ActivateFirmware()
        {
            activationStep++;
            byte[] activateCmd = new Byte[] { (byte)0x0B }; // Start transfer
            byte[] agentLaunchCmd = new Byte[] { 0x03, (byte)0x12, (byte)0xEB};
            byte[] appLaunchCmd = new Byte[] { 0x03, (byte)0x13, (byte)0xEA };
            BLECommProxyTrace.TraceInfo("BLEAppControllerFSM::activateFirmware: activationStep = " + activationStep, TraceListener.SecurityEventType.Invalid);

            if (activationStep == 1)
            {
                DeviceManagerInternal.bleCommProtocol
                 (BleCommProtocol.FirmwareDownload, activateCmd, activateCmd.Length,
                  Constants.DontWaitForResponse, Channel.Secure, Constants.CheckState,
                  false, KeyType.NO_KEY);                  
            }
            else if (activationStep == 2)
            {
                DeviceManagerInternal.bleCommProtocol
                (BleCommProtocol.FirmwareDownload, agentLaunchCmd, agentLaunchCmd.Length,
                 Constants.DontWaitForResponse, Channel.Secure, Constants.CheckState,
                 false, KeyType.NO_KEY);                
            }
            else if (activationStep == 3)
            {
                // Set before the app launch message goes out, so the reason is already in place
                // for any disconnect that follows it.
                DeviceManagerInternal.disconnectedReason = CommProxyStatus.BleAppSwitchOrUpdate;
                DeviceManagerInternal.bleCommProtocol
                (BleCommProtocol.FirmwareDownload, appLaunchCmd, appLaunchCmd.Length,
                 Constants.DontWaitForResponse, Channel.Secure, Constants.CheckState,
                 false, KeyType.NO_KEY);
            }

            else if (activationStep == 4)
            {
                stateMachine.ProcessEvent(ControllerStateEvents.Complete_Event);
            }
        }

        /// <summary>
        /// Sends all of cmdData on the ServiceApp channel without waiting and only logs the status;
        /// size does not change what is sent.
        /// </summary>
        private void SendData(int size, byte[] cmdData)
        {
            CommProxyStatus status = CommProxyStatus.Unknown;
            status = DeviceManagerInternal.bleCommProtocol(BleCommProtocol.ServiceApp, cmdData, cmdData.Length, Constants.DontWaitForResponse, Channel.Secure, Constants.CheckState, false, KeyType.NO_KEY);
            BLECommProxyTrace.TraceInfo("BLEAppControllerStatemachine::sendData " + status, TraceListener.SecurityEventType.Invalid);
        }

        /// <summary>
        /// Fills one data packet from the image and sends it; it runs for each command response in
        /// WaitBlockHeaderResp_State or WaitBlockDataResp_State. When no block bytes remain, it
        /// posts DownloadComplete_Event instead, which starts activation. Example: a 400-byte image
        /// leaves 368 block bytes, sent as 160, 160 and 48, and the fourth call finds m_block_size
        /// at 0.
        /// </summary>
        public void SendBlockData()
        {
            // All 161 bytes are sent each time; a short final packet leaves its tail as zeros.
            var cmdData = new byte[MaxDataPacketSize + 1];
            cmdData[0] = 0x0A;                   // DOWNLOAD_SEND_DATA

            if (m_block_size == 0)
            {
                stateMachine.ProcessEvent(ControllerStateEvents.DownloadComplete_Event);
                return;
            }

            byte temp;
            uint counter = 0;
            bool isBreak = false;

            // The loop stops by break when the block is used up or the packet is full. It only
            // runs out if the image ends before m_block_size reaches 0, and that case fails the
            // update below.
            while (m_read_byte_size < m_firmwareImageSize)
            {
                temp = m_firmwareImageData[m_read_byte_size++];
                cmdData[counter + 1] = temp;

                m_block_size--;
                counter++;

                if (m_block_size == 0)
                {
                    isBreak = true;
                    break;
                }
                else if (counter == MaxDataPacketSize)
                {
                    isBreak = true;
                    break;
                }
            }
            if (isBreak == true)
            {
                SendDownloadProgressChange();
                // Posted before sending, so the state is confirmed and the timer re-armed before
                // the packet leaves.
                stateMachine.ProcessEvent(ControllerStateEvents.BlockDataSend_Event);
                DeviceManagerInternal.bleCommProtocol
                (BleCommProtocol.FirmwareDownload, cmdData, cmdData.Length,
                 Constants.DontWaitForResponse, Channel.Secure, Constants.CheckState,
                 false, KeyType.NO_KEY);
            }
            else
            {
                stateMachine.ProcessEvent(ControllerStateEvents.DownloadError_Event);
            }
        }

        /// <summary>
        /// Builds the 16-byte header: id 0x09, the buffer address in three bytes low first, a
        /// reserved zero, then the remaining block size in four bytes low first. Example: address
        /// 0x012000 and 368 bytes give 09 00 20 01 00 70 01 00 00 followed by zeros. It runs once,
        /// as the action for the first command response after the start exchange, so the image
        /// after its header goes as one block.
        /// </summary>
        public void SendBlockHeader()
        {
            BLECommProxyTrace.TraceDebug("BLEAppControllerStateMachine.SendBlockHeader", TraceListener.SecurityEventType.Invalid);

            var cmdData = new byte[HeaderPacketSize];

            cmdData[0] = 0x09;  // DOWNLOAD_SEND_BLOCK_HEADER
            cmdData[1] = (byte)(m_bufferAddress & 0xFF);
            cmdData[2] = (byte)((m_bufferAddress >> 8) & 0xFF);
            cmdData[3] = (byte)((m_bufferAddress >> 16) & 0xFF);

            cmdData[4] = 0x00; // reserved for device usage

            cmdData[5] = (byte)(m_block_size & 0xFF);
            cmdData[6] = (byte)((m_block_size >> 8) & 0xFF);
            cmdData[7] = (byte)((m_block_size >> 16) & 0xFF);
            cmdData[8] = (byte)((m_block_size >> 24) & 0xFF);

            // The event keeps WaitBlockHeaderResp_State, which the transition that called this
            // method had set, and re-arms the timer before the header goes out.
            stateMachine.ProcessEvent(ControllerStateEvents.BlockHeaderSend_Event);
            DeviceManagerInternal.bleCommProtocol
                                 (BleCommProtocol.FirmwareDownload, cmdData, cmdData.Length,
                                  Constants.DontWaitForResponse, Channel.Secure, Constants.CheckState,
                                  false, KeyType.NO_KEY);
            return;
        }

        /// <summary>
        /// Starts an update. It refuses while one is running, loads the file, and needs more than
        /// 32 bytes and a known version. It then sets the read offset past the 32-byte header and
        /// the block size to the rest. Counters and progress are cleared before
        /// DownLoadStart_Event, because the timeout handler and the state machine read them from
        /// the first event on. Success means the start event was posted; later failures reach
        /// DeviceManagerInternal through the state machine.
        /// </summary>
        private CommProxyStatus UpdateFwApp(string fwFileUrl)
        {
            CommProxyStatus result = CommProxyStatus.Unknown;
           
            if (stateMachine.IsUpdateInProgress())
            {
                return CommProxyStatus.InvalidState;
            }                

            result = ReadFirmwareImageFile(fwFileUrl);

            if ((result == CommProxyStatus.InvalidParam) || (m_firmwareImageSize <= 32))
            {
                return CommProxyStatus.InvalidParam;
            }

             result = ReadVersion();

            if (result == CommProxyStatus.IncompatibleVersion)
            {
                return result;
            }

            m_read_byte_size = 0;
            m_bufferAddress = 0;
            if ((m_version == 1001) || (m_version == 1002))
            {
                m_read_byte_size += 32;
                m_block_size = m_firmwareImageSize - 32;
            }
            else
            {
                return CommProxyStatus.NotSupported;
            }

            activationStep = 0;
            currentActivationStep = 0;
            currentRetryCount = 0;
            prevProgress = 0;
            stateMachine.ProcessEvent(ControllerStateEvents.DownLoadStart_Event);

            result = CommProxyStatus.Success;
            BLECommProxyTrace.TraceDebug("BLEAppControllerFSM::updateFwApp " + result, TraceListener.SecurityEventType.Invalid);
            return result;
        }

        /// <summary>
        /// Stops the shared timer so no timeout fires later; the state machine's state is left as
        /// it is.
        /// </summary>
        internal static void exit()
        {
            aFWDownloadTimer.Enabled = false;
            aFWDownloadTimer.Stop();
        }

        #endregion
    }
}

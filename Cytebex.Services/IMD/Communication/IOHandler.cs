/*
 * Carries request and response traffic with a device over Bluetooth by turning the stack's
 * asynchronous callbacks into blocking Write and Read calls. Write resets the read state, sends
 * the data through the DeviceEntry and waits on writeLock until DataWritten or FailedToWrite
 * pulses it. Read then waits on readLock until DataReceived has assembled a response from a
 * Complete packet or a Start, Continue and End sequence, or until a callback sets an error code.
 * The two locks guard the write status and all read state shared between the calling thread and
 * the callback threads. Write must come before each Read, because only Write clears the previous
 * response and its result code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Cytebex.Services.IMD.Data;
using Cytebex.Services.Platform.Common;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Logging;
using ServiceLocator = Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Workflow.Communication;
using Cytebex.Services.Workflow.Exceptions;
using Cytebex.Services.Workflow.Execution.Protocol;

using DordaTec;

namespace Cytebex.Services.IMD.Communication
{
    public class IOHandler
    {
        private readonly PerformanceMonitor monitor;
        private readonly int defaultReadTimeout;
        private readonly int defaultWriteTimeout;
        private readonly int minBytesPerSecond;

        private readonly object writeLock = new object();
        private readonly object readLock = new object();
        /// <summary>
        /// Outcome of the current read, set by the callbacks (CRC, invalid length, bad sequence,
        /// abort) or by Read itself. Write resets it to NotSet, and Read treats any other value
        /// found after waking as a failure already reported by a callback.
        /// </summary>
        private ReadResultCode readResultCode;
        /// <summary>
        /// True only while AbortLastCommand runs, so that DataReceived routes packets to the abort
        /// handler. It is separate from AbortRequested, which stops all reads and writes.
        /// </summary>
        private volatile bool isAborting = false;
        private CommProxyStatus writeStatus;

        private List<byte> receivedData = new List<byte>();
        private bool readSuccessful;
        /// <summary>
        /// Total length of the incoming message, decoded from its first packet, with the leading
        /// byte and the length field counted in.
        /// </summary>
        private int messageLength;
        /// <summary>
        /// Effective read timeout in milliseconds. Write sets it to the default, Read may raise it
        /// to its own argument, and a Start packet extends it by the time the rest of the message
        /// needs at minBytesPerSecond.
        /// </summary>
        private int readTimeout;
        /// <summary>
        /// Number of bytes of the current multi-packet message received so far. It is compared
        /// against messageLength to tell a valid Continue from a valid End.
        /// </summary>
        private int readIndex;
        /// <summary>
        /// Status of the previous packet, used by ValidateDataTransferStatus to check packet order.
        /// Null means no packet has been seen since the last reset.
        /// </summary>
        private DataTransferStatus? lastDataTransferStatus = null;
        private volatile bool _abortRequested;

        public IOHandler(PerformanceMonitor performanceMonitor, BleConfigParams bleConfigParams)
        {
            monitor = performanceMonitor;
            defaultReadTimeout = bleConfigParams.DefaultReadTimeout;
            defaultWriteTimeout = bleConfigParams.DefaultWriteTimeout;
            minBytesPerSecond = bleConfigParams.MinBytePerSecond;
        }

        public bool AbortRequested
        {
            get => _abortRequested;
            // Pulsing both locks makes a Write or Read blocked in Monitor.Wait return at once
            // instead of running out its timeout. Write then throws and Read reports Aborted.
            // Pulse wakes only one waiter per lock.
            set
            {
                // When Abort is requested the any thread hanging in a wait instruction must be retriggered
                _abortRequested = value;
                lock (writeLock)
                {
                    Monitor.Pulse(writeLock);
                }

                lock (readLock)
                {
                    Monitor.Pulse(readLock);
                }
            }
        }

        /// <summary>
        /// Write to the device
        /// </summary>
        public void Write(DeviceEntry deviceEntry, byte[] data)
        {
            // To collect performance data about latency
            monitor.OnWriteStarted();

            if (!AbortRequested)
            {
                // The read state is reset before WriteData because the response can arrive on a
                // callback thread before WriteData returns. Resetting afterwards could erase that
                // response.
                lock (readLock)
                {
                    // Initialize values for next read operation
                    readSuccessful = false;
                    readResultCode = ReadResultCode.NotSet;
                    readTimeout = defaultReadTimeout;
                    readIndex = 0;
                    lastDataTransferStatus = null;

                    ClearBuffers();
                }

                lock (writeLock)
                {
                    writeStatus = CommProxyStatus.Unknown;
                }

                Log.Info(LogEnum.INFO_COMMUNICATION_DATA_WRITE_REQUEST, args: data.AsHexString());
                
                CommProxyStatus dataWriteRequestStatus = deviceEntry.WriteData(data);
                CommProxyStatusLogger.LogCommProxyStatus(dataWriteRequestStatus);

                // Check if the write request is send to the device
                if (dataWriteRequestStatus == CommProxyStatus.Success)
                {
                    // Wait until the write is completed and a DataWritten call is received
                    lock (writeLock)
                    {
                        // If DataWritten or FailedToWrite already ran before this lock was taken,
                        // the wait is skipped; otherwise that earlier pulse would be lost and the
                        // write would wait out the full timeout. The result is false only when
                        // Monitor.Wait timed out.
                        var timeout = writeStatus != CommProxyStatus.Unknown || Monitor.Wait(writeLock, defaultWriteTimeout);
                        if (writeStatus == CommProxyStatus.Success)
                        {
                            Log.Info(LogEnum.INFO_COMMUNICATION_DATA_WRITE_SUCCEEDED);
                            monitor.OnWriteCompleted(data.Length);
                            return;
                        }
                        else if (!timeout)
                        {
                            Log.Error(LogEnum.ERROR_COMMUNICATION_DATA_WRITE_IMD_TIMEOUT);
                        }
                    }
                }
                else
                {
                    Log.Error(LogEnum.ERROR_COMMUNICATION_DATA_WRITE_REQUEST_FAILED, args: dataWriteRequestStatus);
                }
            }
            else
            {
                Log.Error(LogEnum.ERROR_COMMUNICATION_DATA_WRITE_REQUEST_ABORTED);
            }

            // To clear the latency performance data when writing not was successful.
            monitor.OnWriteFailed();

            // Every path that does not return ends here: write aborted, request refused, write
            // timed out, or a failure status reported. A BlePowerOff status or a disabled adapter
            // gives BluetoothOffException, and anything else gives WriteFailureException.
            lock (writeLock)
            {
                if (writeStatus == CommProxyStatus.BlePowerOff || !ServiceLocator.ServiceUtil.Get<IDevice>().BluetoothEnabled)
                {
                    throw new BluetoothOffException("Write failed due to Bluetooth off");
                }
                else
                {
                    throw new WriteFailureException("Data could not be written to the device");
                }
            }
        }

        /// <summary>
        /// To handle status from the Bluetooth stack that the last write succeeded.
        /// </summary>
        public void DataWritten()
        {
            lock (writeLock)
            {
                writeStatus = CommProxyStatus.Success;

                // Wake up the waiting thread
                Monitor.Pulse(writeLock);
            }
        }

        /// <summary>
        /// To handle status from the Bluetooth stack that the last write failed.
        /// </summary>
        public void FailedToWrite(CommProxyStatus status)
        {
            lock (writeLock)
            {
                this.writeStatus = status;
                Log.Error(LogEnum.ERROR_COMMUNICATION_DATA_WRITE_REQUEST_FAILED, args: status);
                CommProxyStatusLogger.LogCommProxyStatus(status);

                // Wakeup the waiting thread
                Monitor.Pulse(writeLock);
            }
        }

        /// <summary>
        /// Read from device with given timeout 
        ///
        /// It should not be timed since the read
        /// could take longer to complete.
        /// </summary>
        public ReadResult Read(int initialTimeout)
        {
            monitor.OnReadStarted();

            if (!AbortRequested)
            {
                Log.Info(LogEnum.INFO_COMMUNICATION_DATA_READ_REQUEST, args: initialTimeout);

                lock (readLock)
                {
                    // Check if the read of this message already has a longer read timeout running
                    bool readTimeoutStillRunning = false;
                    // readTimeout may already be larger than the requested value, either from
                    // Write's default or from a Start packet's extension. In that case the larger
                    // value is kept and waited in full, for example Read(2000) after readTimeout
                    // grew to 7000 waits up to 7000 ms.
                    if (initialTimeout < readTimeout)
                    {
                        readTimeoutStillRunning = true;
                    }
                    else
                    {
                        readTimeout = initialTimeout;
                    }

                    // Wait until the read is completed and a DataReceived is called
                    bool timeout = true;
                    // If the response was complete before Read took the lock, no wait happens, and
                    // timeout stays true, meaning the read did not time out.
                    if (!readSuccessful)
                    {
                        timeout = Monitor.Wait(readLock, readTimeout);
                        // A Start packet can extend readTimeout during the first wait, but that
                        // wait still ends after the original value, so the difference is waited as
                        // well. Example: Read(2000), then a Start packet of a 5000-byte message at
                        // 1000 bytes/s adds 5000 ms. readTimeout becomes 7000, and after the first
                        // 2000 ms time out, a further 5000 ms wait follows.
                        if ((!readTimeoutStillRunning) && !AbortRequested && !timeout && (readTimeout > initialTimeout))
                        {
                            Log.Info(LogEnum.INFO_COMMUNICATION_DATA_READ_START_LOGICAL_TIMEOUT, args: readTimeout - initialTimeout);
                            timeout = Monitor.Wait(readLock, readTimeout - initialTimeout);
                        }
                    }

                    // The checks run in this order: success, then a code set by a callback, then
                    // abort, then timeout. A pulse with none of these, such as an End packet whose
                    // total length does not match, falls through to Failed.
                    if (readSuccessful)
                    {
                        Log.Info(LogEnum.INFO_COMMUNICATION_DATA_READ_SUCCEEDED, args: receivedData.Count);
                        monitor.OnReadCompleted(receivedData.Count);
                        readResultCode = ReadResultCode.Successful;
                        return new ReadResult(receivedData.ToArray(), readResultCode);
                    }
                    else if (readResultCode != ReadResultCode.NotSet) // Some other error like CRC has been detected
                    {
                        Log.Error(LogEnum.ERROR_COMMUNICATION_DATA_READ_FAILED, args: readResultCode);
                    }
                    else if (AbortRequested)
                    {
                        Log.Error(LogEnum.ERROR_COMMUNICATION_DATA_READ_ABORTED);
                        readResultCode = ReadResultCode.Aborted;
                    }
                    else if (!timeout)
                    {
                        Log.Error(LogEnum.ERROR_COMMUNICATION_DATA_READ_TIMEOUT);
                        readResultCode = ReadResultCode.Timeout;
                    }
                    else
                    {
                        Log.Error(LogEnum.ERROR_COMMUNICATION_DATA_READ_FAILED_UNKNOWN);
                        readResultCode = ReadResultCode.Failed;
                    }
                }
            }
            else
            {
                Log.Error(LogEnum.ERROR_COMMUNICATION_DATA_READ_ABORTED);
                readResultCode = ReadResultCode.Aborted;
            }

            // Clear the performance data that could not be send correctly
            monitor.OnReadFailed(receivedData.Count);

            // A failed read still returns whatever bytes were collected.
            return new ReadResult(receivedData.ToArray(), readResultCode);
        }

        /// <summary>
        /// Abort the last command that is awaiting data from device.
        ///
        /// This method will send the abort command and wait for
        /// data from IMD which will be either the answer or abort
        /// acknowledgement.
        /// </summary>
        public ReadResult AbortLastCommand(DeviceEntry deviceEntry, byte[] abortCommand)
        {
            try
            {
                // isAborting makes DataReceived drop everything except a Complete packet that
                // starts with byte 99, until the finally block clears it. Write also discards any
                // partly received earlier response.
                isAborting = true;
                Write(deviceEntry, abortCommand);

                // The read will return quickly
                return Read(defaultReadTimeout);
            }
            catch (Exception e)
            {
                // Any exception from Write or Read, including BluetoothOffException, is turned
                // into a Failed result with null data.
                Log.Error(LogEnum.ERROR_COMMUNICATION_DATA_FAILED_TO_ABORT, e, args: abortCommand?.AsHexString());
                return new ReadResult(null, ReadResultCode.Failed);
            }
            finally
            {
                isAborting = false;
            }
        }

        /// <summary>
        /// To handle status from the Bluetooth stack that data has been received from device or to handle an error status.
        /// </summary>
        public void DataReceived(DataReceivedMsgArgs args)
        {
            Log.Debug(LogEnum.INFO_COMMUNICATION_ON_DATA_RECEIVED, args: new object[] { args.DataTransferStatus, args.Status, args.Data?.Length, args.Data?.AsHexString() });

            // CRC failures are checked before the abort routing, so they are reported even during
            // an abort.
            if (args.Status == CommProxyStatus.DataCRCCheckFailed)
            {
                CrcErrorDetected();
            }
            else if (isAborting)
            {
                HandleReceivedDataDuringAbort(args);
            }
            else
            {
                // Normal handling of messages
                HandleReceivedData(args);
            }
        }

        /// <summary>
        /// Will create a fake receive event so that any calls to <code>Read(int)</code> will return.
        /// </summary>
        public void AbortDataReceived() => HandleReceivedData(new DataReceivedMsgArgs(new byte[] { }, DataTransferStatus.Aborted, false));

        /// <summary>
        /// To clear the buffer from previous response
        /// </summary>
        public void ClearBuffers() => receivedData = new List<byte>();

        /// <summary>
        /// Only the acknowledgement is handled as a response; any other packet is dropped without
        /// changing state. Setting lastDataTransferStatus to null afterwards lets the next normal
        /// message start the sequence check afresh.
        /// </summary>
        private void HandleReceivedDataDuringAbort(DataReceivedMsgArgs args)
        {
            // Before responding to an abort command the IMD will send a 0x63 as response.
            // This is the acknowledgment of the 0x62 command.
            if (args.DataTransferStatus == DataTransferStatus.Complete
                && args.Data?[0] == 99)
            {
                lock (readLock)
                {
                    HandleComplete(args.Data);

                    lastDataTransferStatus = null;
                }
            }
        }

        private void HandleReceivedData(DataReceivedMsgArgs args)
        {
            DataTransferStatus status = args.DataTransferStatus;
            byte[] data = args.Data;

            lock (readLock)
            {
                if (AbortRequested)
                {
                    Log.Error(LogEnum.ERROR_COMMUNICATION_DATA_READ_ABORTED);
                    return;
                }

                try
                {
                    // An out-of-order status is logged and marks the read Failed, but the packet
                    // is still handled. For example, AbortDataReceived sends Aborted when the last
                    // status is null: the check sets Failed, then HandleAborted overwrites it with
                    // Aborted.
                    if (!ValidateDataTransferStatus(status))
                    {
                        InvalidDataTransferStatusSequenceDetected(lastDataTransferStatus, status);
                    }

                    switch (status)
                    {
                        case DataTransferStatus.Complete:
                            HandleComplete(data);
                            break;

                        case DataTransferStatus.Start:
                            HandleStart(data);
                            break;

                        case DataTransferStatus.Continue:
                            HandleContinue(data);
                            break;

                        case DataTransferStatus.End:
                            HandleEnd(data);
                            break;

                        case DataTransferStatus.Aborted:
                            HandleAborted();
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Any exception from the packet handlers fails the read and wakes the reader,
                    // instead of leaving it to time out.
                    Log.Error(LogEnum.ERROR_COMMUNICATION_DATA_READ_UNKNOWN_EXCEPTION, e);
                    readResultCode = ReadResultCode.Failed;
                    Monitor.Pulse(readLock);
                }
                finally
                {
                    // The status is recorded even when handling failed, so the next check always
                    // compares against the packet actually received.
                    lastDataTransferStatus = args.DataTransferStatus;
                }
            }
        }

        /// <summary>
        /// Acts as a state machine. After no packet, or after Complete, End or Aborted, a new
        /// message must begin with Complete or Start. Inside a multi-packet message, only Continue,
        /// End or Aborted may follow.
        /// </summary>
        private bool ValidateDataTransferStatus(DataTransferStatus dataTransferStatus)
        {
            if (lastDataTransferStatus == DataTransferStatus.Complete
                || lastDataTransferStatus == DataTransferStatus.End
                || lastDataTransferStatus == DataTransferStatus.Aborted)
            {
                return dataTransferStatus == DataTransferStatus.Complete || dataTransferStatus == DataTransferStatus.Start;
            }

            if (lastDataTransferStatus == DataTransferStatus.Start || lastDataTransferStatus == DataTransferStatus.Continue)
            {
                return (dataTransferStatus == DataTransferStatus.Aborted)
                    || (dataTransferStatus == DataTransferStatus.Continue)
                    || (dataTransferStatus == DataTransferStatus.End);
            }

            if (lastDataTransferStatus == null)
            {
                return dataTransferStatus == DataTransferStatus.Complete
                    || dataTransferStatus == DataTransferStatus.Start;
            }

            // Any other previous status is logged, and the new status is accepted.
            Log.Error(LogEnum.ERROR_COMMUNICATION_DATA_READ_UNKNOWN_TRANSFER_STATUS, args: new object[] { lastDataTransferStatus, dataTransferStatus });
            return true;
        }

        /// <summary>
        /// A single-packet message must hold exactly the decoded length, otherwise the read fails
        /// with InvalidMessageLength. ClearBuffers drops data left from an interrupted earlier
        /// message.
        /// </summary>
        private void HandleComplete(byte[] data)
        {
            ClearBuffers();
            receivedData.AddRange(data);
            messageLength = DecodeMessageLength(data);

            if (messageLength == data.Length)
            {
                readSuccessful = true;
                Monitor.Pulse(readLock);
            }
            else
            {
                InvalidMessageLengthDetected();
            }
        }

        /// <summary>
        /// A Start packet must be shorter than the decoded length, since more packets follow. It
        /// extends readTimeout and records the bytes received so far, but it does not pulse, so
        /// Read keeps waiting.
        /// </summary>
        private void HandleStart(byte[] data)
        {
            ClearBuffers();
            receivedData.AddRange(data);
            messageLength = DecodeMessageLength(data);

            if (messageLength > data.Length)
            {
                readTimeout = CalculateTimeout(readTimeout);
                Log.Info(LogEnum.INFO_COMMUNICATION_DATA_READ_START_PHYSICAL_TIMEOUT, args: readTimeout);

                readIndex = data.Length;
            }
            else
            {
                InvalidMessageLengthDetected();
            }
        }

        /// <summary>
        /// A Continue packet must leave the message incomplete. Reaching or passing messageLength
        /// here fails with InvalidMessageLength, because only End may finish a message.
        /// </summary>
        private void HandleContinue(byte[] data)
        {
            receivedData.AddRange(data);

            if ((readIndex + data.Length) < messageLength)
            {
                readIndex = readIndex + data.Length;
            }
            else
            {
                InvalidMessageLengthDetected();
            }
        }

        /// <summary>
        /// End always wakes the reader, and success needs readIndex plus this packet to equal
        /// messageLength exactly. Example: messageLength 50, Start 20 bytes, Continue 20 (readIndex
        /// 40), End 10 gives 50 and success. An End of 8 bytes leaves readSuccessful false, and
        /// Read reports Failed.
        /// </summary>
        private void HandleEnd(byte[] data)
        {
            readSuccessful = false;
            receivedData.AddRange(data);

            if ((readIndex + data.Length) == messageLength)
            {
                readSuccessful = true;
            }

            Monitor.Pulse(readLock);
        }

        private void HandleAborted()
        {
            readResultCode = ReadResultCode.Aborted;
            Monitor.Pulse(readLock);
        }

        private void InvalidDataTransferStatusSequenceDetected(DataTransferStatus? last, DataTransferStatus current)
        {
            Log.Error(LogEnum.ERROR_COMMUNICATION_DATA_READ_INVALID_TRANSFER_STATUS_SEQUENCE, args: new object[] { last, current });
            readResultCode = ReadResultCode.Failed;
            Monitor.Pulse(readLock);
        }

        private void InvalidMessageLengthDetected()
        {
            Log.Error(LogEnum.ERROR_COMMUNICATION_DATA_READ_INVALID_MESSAGE_LENGTH);
            readResultCode = ReadResultCode.InvalidMessageLength;
            Monitor.Pulse(readLock);
        }

        /// <summary>
        /// This method takes readLock itself because DataReceived calls it directly, while the
        /// other error helpers run inside HandleReceivedData's lock.
        /// </summary>
        private void CrcErrorDetected()
        {
            lock (readLock)
            {
                Log.Error(LogEnum.ERROR_COMMUNICATION_HAS_BAD_CRC);
                readResultCode = ReadResultCode.CrcCorruption;
                Monitor.Pulse(readLock);
            }
        }

        /// <summary>
        /// The length field is decoded from offset 1. The total counts the byte at offset 0, the
        /// bytes of the length field and the encoded length. Example: a one-byte field encoding 10
        /// gives 1 + 1 + 10 = 12.
        /// </summary>
        private int DecodeMessageLength(byte[] message)
        {
            DimLength dimLength = DecodingProtocol.DecodeLength(message, 1);
            long length = 1 + dimLength.NumberOfBytesInLength + dimLength.Length;
            Log.Debug(LogEnum.DEBUG_COMMUNICATION_DATA_READ_MESSAGE_LENGTH, args: new object[] { length, dimLength.NumberOfBytesInLength, message.Length });
            return (int)length;
        }

        /// <summary>
        /// Adds whole seconds for the message at minBytesPerSecond; integer division truncates
        /// before the value is scaled to milliseconds. Example: messageLength 2500 at 1000 bytes/s
        /// adds 2000 ms, and a message shorter than minBytesPerSecond adds nothing. The final
        /// comparison keeps the result from dropping below the input.
        /// </summary>
        private int CalculateTimeout(int initialTimeout)
        {
            int updatedTimeout = initialTimeout + (messageLength / minBytesPerSecond * 1000);
            return updatedTimeout > initialTimeout ? updatedTimeout : initialTimeout;
        }
    }
}

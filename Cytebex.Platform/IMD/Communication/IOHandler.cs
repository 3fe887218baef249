/*
 * Runs one request/response exchange with a device. Write sends bytes and blocks until DataWritten
 * or FailedToWrite reports the outcome. Read blocks until packets delivered through DataReceived
 * form a message whose length matches its decoded header. The calling thread and the callback
 * threads meet on two monitors, writeLock and readLock, through Wait and Pulse. Write resets the
 * read state before sending, so each exchange is a Write followed by a Read. Setting
 * AbortRequested wakes both waits, and AbortLastCommand sends an abort command while isAborting
 * routes incoming data to a filter that accepts only the matching reply.
 */
using DordaTec;
using Cytebex.Platform.Common.Extensions;
using Cytebex.Platform.Common.ServiceLocator;
using Cytebex.Platform.Logging;
using Cytebex.Platform.IMD.Data;
using Cytebex.Platform.IMD.Workflow.Exceptions;
using Cytebex.Platform.IMD.Workflow.Communication;
using System;
using System.Collections.Generic;
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;

namespace Cytebex.Platform.IMD.Communication
{
    /// <summary>
    /// The read fields below are shared between the thread blocked in Read and the thread
    /// delivering packets, and describe one exchange at a time.
    /// </summary>
    public class IOHandler
    {
        private readonly PerformanceMonitor monitor;
        /// <summary>
        /// These values are passed straight to Monitor.Wait, so they are in milliseconds.
        /// </summary>
        private readonly int defaultReadTimeout;
        private readonly int defaultWriteTimeout;
        /// <summary>
        /// Must be greater than zero: CalculateTimeout divides by it, and a DivideByZeroException
        /// there is caught in HandleReceivedData and ends the read as Failed.
        /// </summary>
        private readonly int minBytesPerSecond;

        // Write
        private readonly object writeLock = new object();
        /// <summary>
        /// Set only while AbortLastCommand runs; while it is true, DataReceived sends packets to
        /// HandleReceivedDataDuringAbort instead of the normal state machine.
        /// </summary>
        private volatile bool isAborting;
        /// <summary>
        /// Status of the previous packet, used by ValidateDataTransferStatus to check the sequence;
        /// null means no packet since the last Write or since an abort reply, and it is read and
        /// written under readLock.
        /// </summary>
        private DataTransferStatus? lastDataTransferStatus;

        // Read
        private readonly object readLock = new object();
        /// <summary>
        /// Collects the packets of the current message; Read returns a copy of it on failure too,
        /// so an error result can carry a partial message.
        /// </summary>
        private List<byte> receivedData = new List<byte>();
        /// <summary>
        /// Stays NotSet until a receive path records an error or abort; Read treats any other value
        /// as a failure that ends the wait.
        /// </summary>
        private ReadResultCode readResultCode;
        /// <summary>
        /// Pending from the start of Write until DataWritten or FailedToWrite replaces it.
        /// </summary>
        private CommProxyStatus writeStatus;
        /// <summary>
        /// Read checks this before waiting and again after waking, so a reply that completes before
        /// Read is called is still returned.
        /// </summary>
        private bool readSuccessful;
        /// <summary>
        /// Full length decoded from the first packet, counting the type byte, the length bytes and
        /// the payload.
        /// </summary>
        private int messageLength;
        /// <summary>
        /// Starts at defaultReadTimeout on each Write and can be raised by Read or by HandleStart
        /// for long multi-packet messages.
        /// </summary>
        private int readTimeout;
        /// <summary>
        /// Bytes of a multi-packet message already counted, not including the packet being handled.
        /// </summary>
        private int readIndex;
        private volatile bool _abortRequested;

        public IOHandler(PerformanceMonitor performanceMonitor, AppBluetoothConfig appBluetoothConfig)
        {
            monitor = performanceMonitor;
            defaultReadTimeout = appBluetoothConfig.DefaultReadTimeout;
            defaultWriteTimeout = appBluetoothConfig.DefaultWriteTimeout;
            minBytesPerSecond = appBluetoothConfig.MinBytePerSecond;
        }

        /// <summary>
        /// Each blocked caller checks the abort state once it wakes. In Write, the woken wait finds
        /// writeStatus still Pending and throws. In Read, it skips the follow-up wait and returns
        /// Aborted.
        /// </summary>
        public bool AbortRequested
        {
            get => _abortRequested;
            set
            {
                _abortRequested = value;

                // Pulse to force a check on the abort state
                lock (writeLock)
                {
                    System.Threading.Monitor.Pulse(writeLock);
                }

                // The two monitors are entered one after the other, so the setter never holds both
                // locks at once.
                lock (readLock)
                {
                    System.Threading.Monitor.Pulse(readLock);
                }
            }
        }

        /// <summary>
        /// Blocks up to defaultWriteTimeout for confirmation; the only normal return is a confirmed
        /// write, and every other path ends in an exception.
        /// </summary>
        public void Write(DeviceEntry deviceEntry, byte[] data)
        {
            monitor.OnWriteStarted();

            // When abort is already requested nothing is sent and the failure path throws.
            if (!AbortRequested)
            {
                lock (readLock)
                {
                    readSuccessful = false;
                    readResultCode = ReadResultCode.NotSet;
                    readTimeout = defaultReadTimeout;
                    readIndex = 0;
                    lastDataTransferStatus = null;

                    ClearBuffers();
                }

                lock (writeLock)
                {
                    // Set to Pending before WriteData, so a confirmation callback that fires
                    // during WriteData is not overwritten afterwards.
                    writeStatus = CommProxyStatus.Pending;
                }

                Log.Info(LogEnum.S0068, null, "Write", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 106, new object[] { data.AsHexString(" ") });

                CommProxyStatus writeResult = deviceEntry.WriteData(data);

                CommProxyStatusLogger.LogCommProxyStatus(writeResult);

                if (writeResult == CommProxyStatus.Success)
                {
                    lock (writeLock)
                    {
                        // The wait is skipped when a callback already replaced Pending; success is
                        // false only if the timeout runs out without a pulse. A pulse from
                        // FailedToWrite or AbortRequested wakes the wait without Success, so
                        // control reaches the exceptions without the timeout log.
                        bool success = writeStatus != CommProxyStatus.Pending || System.Threading.Monitor.Wait(writeLock, defaultWriteTimeout);
                        if (writeStatus == CommProxyStatus.Success)
                        {
                            Log.Info(LogEnum.S0069, null, "Write", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 120, Array.Empty<object>());
                            monitor.OnWriteCompleted(data.Length);
                            return;
                        }
                        else if (!success)
                        {
                            Log.Error(LogEnum.S0081, null, "Write", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 129, Array.Empty<object>());
                        }
                    }
                }
                else
                {
                    Log.Error(LogEnum.S0082, null, "Write", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 135, new object[] { writeResult });
                }
            }
            else
            {
                Log.Error(LogEnum.S0080, null, "Write", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 140, Array.Empty<object>());
            }

            // Write failed
            monitor.OnWriteFailed();

            // A BluetoothOff status from FailedToWrite, or the device reporting Bluetooth
            // disabled, gives BluetoothOffException; timeouts, aborts and other failures give
            // WriteFailureException.
            lock (writeLock)
            {
                if (writeStatus == CommProxyStatus.BluetoothOff || !ServiceUtil.Get<IDevice>().BluetoothEnabled)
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
        /// Callback for a confirmed write: marks success and wakes the thread waiting in Write.
        /// </summary>
        public void DataWritten()
        {
            lock (writeLock)
            {
                writeStatus = CommProxyStatus.Success;
                // Should be 1 Monitor but as it is the same one used in the read to perform the wait then we must call the pulse of this
                System.Threading.Monitor.Pulse(writeLock);
            }
        }

        /// <summary>
        /// Keeps the failing status so Write can choose the exception type; the status stays until
        /// the next Write sets Pending again.
        /// </summary>
        public void FailedToWrite(CommProxyStatus status)
        {
            lock (writeLock)
            {
                writeStatus = status;
                Log.Error(LogEnum.S0082, null, "FailedToWrite", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 174, new object[] { status });
                CommProxyStatusLogger.LogCommProxyStatus(status);
                System.Threading.Monitor.Pulse(writeLock);
            }
        }

        /// <summary>
        /// Waits under readLock until a receive path sets readSuccessful or readResultCode and
        /// pulses, or until the timeout runs out, and returns the bytes gathered so far in every
        /// case.
        /// </summary>
        public ReadResult Read(int initialTimeout)
        {
            monitor.OnReadStarted();

            if (!AbortRequested)
            {
                Log.Info(LogEnum.S0070, null, "Read", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 187, new object[] { initialTimeout });

                lock (readLock)
                {
                    bool readTimeoutHasChanged = false;
                    // If initialTimeout is below readTimeout, readTimeout was already at least
                    // Write's default or raised by HandleStart and is kept. For example, with
                    // readTimeout 5000 and initialTimeout 2000, the wait uses 5000 and the
                    // follow-up wait is skipped.
                    if (initialTimeout < readTimeout)
                    {
                        readTimeoutHasChanged = true;
                    }
                    else
                    {
                        readTimeout = initialTimeout;
                    }

                    bool success = true;
                    if (!readSuccessful)
                    {
                        // Wait releases readLock, so DataReceived can fill the buffer while this
                        // thread sleeps.
                        success = System.Threading.Monitor.Wait(readLock, readTimeout);

                        // HandleStart may raise readTimeout while this thread waits with the
                        // smaller value; after that first wait times out, the difference is waited
                        // as well. For example, initialTimeout 3000 raised to 8000 gives a second
                        // wait of 5000 ms.
                        if (!readTimeoutHasChanged && !AbortRequested && !success && readTimeout > initialTimeout)
                        {
                            Log.Info(LogEnum.S0172, null, "Read", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 211, new object[] { readTimeout - initialTimeout });
                            success = System.Threading.Monitor.Wait(readLock, readTimeout - initialTimeout);
                        }
                    }

                    // Branches are in priority order: a complete message beats a recorded error, a
                    // recorded error beats abort, and abort beats timeout; the last branch is a
                    // wake with nothing recorded.
                    if (readSuccessful)
                    {
                        Log.Info(LogEnum.S0071, null, "Read", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 220, new object[] { receivedData.Count });
                        monitor.OnReadCompleted(receivedData.Count);
                        readResultCode = ReadResultCode.Successful;
                        return new ReadResult(receivedData.ToArray(), readResultCode);
                    }
                    else if (readResultCode != ReadResultCode.NotSet)
                    {
                        Log.Error(LogEnum.S0192, null, "Read", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 230, new object[] { readResultCode });
                    }
                    else if (AbortRequested)
                    {
                        Log.Error(LogEnum.S0083, null, "Read", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 234, Array.Empty<object>());
                        readResultCode = ReadResultCode.Aborted;
                    }
                    else if (!success)
                    {
                        Log.Error(LogEnum.S0084, null, "Read", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 240, Array.Empty<object>());
                        readResultCode = ReadResultCode.Timeout;
                    }
                    else
                    {
                        Log.Error(LogEnum.S0085, null, "Read", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 246, Array.Empty<object>());
                        readResultCode = ReadResultCode.Failed;
                    }
                }
            }
            else
            {
                Log.Error(LogEnum.S0083, null, "Read", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 254, Array.Empty<object>());
                readResultCode = ReadResultCode.Aborted;
            }

            // A failed read still adds its partial bytes to the monitor's byte total.
            monitor.OnReadFailed(receivedData.Count);
            return new ReadResult(receivedData.ToArray(), readResultCode);
        }

        /// <summary>
        /// Exceptions from Write, including a refused write when abort is already requested, are
        /// logged and become a Failed result with null data; the finally block clears isAborting on
        /// every path.
        /// </summary>
        public ReadResult AbortLastCommand(DeviceEntry deviceEntry, byte[] abortCommand)
        {
            try
            {
                isAborting = true;
                Write(deviceEntry, abortCommand);
                return Read(defaultReadTimeout);
            }
            catch (Exception ex)
            {
                Log.Error(LogEnum.S0193, null, "AbortLastCommand", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 278, new object[] { abortCommand?.AsHexString(" "), ex.Message, ex.StackTrace });
                return new ReadResult(null, ReadResultCode.Failed);
            }
            finally
            {
                isAborting = false;
            }
        }

        /// <summary>
        /// A CRC status takes precedence even in abort mode; outside abort mode, a packet with null
        /// data is only logged and does not wake Read.
        /// </summary>
        public void DataReceived(DataReceivedMsgArgs args)
        {
            Log.Debug(LogEnum.S0031, null, "DataReceived", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 292, new object[]
            {
                args.DataTransferStatus,
                args.Status,
                args.Data?.Length,
                args.Data?.AsHexString(" ")
            });

            if (args.Status == CommProxyStatus.Crc)
            {
                CrcErrorDetected();
            }
            else if (isAborting)
            {
                HandleReceivedDataDuringAbort(args);
            }
            else if (args.Data != null)
            {
                HandleReceivedData(args);
            }
            else
            {
                Log.Error(LogEnum.S0204, null, "DataReceived", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 314, Array.Empty<object>());
            }
        }

        /// <summary>
        /// The empty DataAbortTx packet passes validation only after DataPartial_Start or
        /// DataPartial_InProgress; after nothing or a finished message it fails the read with a
        /// sequence error.
        /// </summary>
        public void AbortDataReceived()
        {
            HandleReceivedData(new DataReceivedMsgArgs(new byte[0], DataTransferStatus.DataAbortTx, false));
        }

        /// <summary>
        /// Takes no lock itself; within this class it is always called with readLock held.
        /// </summary>
        public void ClearBuffers()
        {
            receivedData = new List<byte>();
        }

        /// <summary>
        /// Any packet other than a complete DataTx starting with byte 0x63 is dropped without
        /// waking Read, which then waits for its timeout.
        /// </summary>
        private void HandleReceivedDataDuringAbort(DataReceivedMsgArgs args)
        {
            switch (args.DataTransferStatus)
            {
                // Handle only the response to our abort.
                // According to the expectation, a single complete response message should be received,
                // containing Response Type=abort and Response Code=aborted.
                case DataTransferStatus.DataTx when args.Data != null && args.Data[0] == 0x63:
                    lock (readLock)
                    {
                        HandleComplete(args.Data);
                        // Resets the sequence so the next normal packet must be DataTx or
                        // DataPartial_Start.
                        lastDataTransferStatus = null;
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs the packet state machine under readLock; a packet arriving after AbortRequested is
        /// dropped before the try, so lastDataTransferStatus is left unchanged.
        /// </summary>
        private void HandleReceivedData(DataReceivedMsgArgs args)
        {
            var status = args.DataTransferStatus;
            var data = args.Data;

            lock (readLock)
            {
                if (AbortRequested)
                {
                    Log.Error(LogEnum.S0083, null, "HandleReceivedData", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 350, Array.Empty<object>());
                    return;
                }

                try
                {
                    // An out-of-sequence packet fails the read, yet the finally block still
                    // records it, so the next packet is judged against it.
                    if (!ValidateDataTransferStatus(status))
                    {
                        InvalidDataTransferStatusSequenceDetected(lastDataTransferStatus, status);
                        return;
                    }

                    switch (status)
                    {
                        case DataTransferStatus.DataTx:
                            HandleComplete(data);
                            break;

                        case DataTransferStatus.DataPartial_Start:
                            HandleStart(data);
                            break;

                        case DataTransferStatus.DataPartial_InProgress:
                            HandleContinue(data);
                            break;

                        case DataTransferStatus.DataPartial_End:
                            HandleEnd(data);
                            break;

                        case DataTransferStatus.DataAbortTx:
                            HandleAborted();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in a handler ends the read as Failed instead of leaving Read
                    // waiting until its timeout.
                    Log.Error(LogEnum.S0196, null, "HandleReceivedData", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 386, new object[] { ex.Message, ex.StackTrace });
                    readResultCode = ReadResultCode.Failed;
                    System.Threading.Monitor.Pulse(readLock);
                }
                finally
                {
                    lastDataTransferStatus = args.DataTransferStatus;
                }
            }
        }

        /// <summary>
        /// After nothing, a complete message or an abort, only DataTx or DataPartial_Start may
        /// follow; during a multi-packet message, only InProgress, End or DataAbortTx may follow.
        /// Any other previous status is logged, and the new one is accepted.
        /// </summary>
        private bool ValidateDataTransferStatus(DataTransferStatus dataTransferStatus)
        {
            if (!lastDataTransferStatus.HasValue)
            {
                return dataTransferStatus == DataTransferStatus.DataTx || dataTransferStatus == DataTransferStatus.DataPartial_Start;
            }

            switch (lastDataTransferStatus)
            {
                case DataTransferStatus.DataTx:
                case DataTransferStatus.DataPartial_End:
                case DataTransferStatus.DataAbortTx:
                    return dataTransferStatus == DataTransferStatus.DataTx || dataTransferStatus == DataTransferStatus.DataPartial_Start;

                case DataTransferStatus.DataPartial_Start:
                case DataTransferStatus.DataPartial_InProgress:
                    return dataTransferStatus == DataTransferStatus.DataAbortTx ||
                        dataTransferStatus == DataTransferStatus.DataPartial_InProgress ||
                        dataTransferStatus == DataTransferStatus.DataPartial_End;
            }

            Log.Error(LogEnum.S0197, null, "ValidateDataTransferStatus", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 420, new object[] { lastDataTransferStatus, dataTransferStatus });
            return true;
        }

        // All data for message is available must now validate
        private void HandleComplete(byte[] data)
        {
            // Succeeds only when this one packet holds the whole message. For example, a header
            // with one length byte and length 10 needs exactly 1 + 1 + 10 = 12 bytes.
            ClearBuffers();
            receivedData.AddRange(data);
            messageLength = DecodeMessageLength(data);

            if (messageLength == data.Length)
            {
                readSuccessful = true;
                System.Threading.Monitor.Pulse(readLock);
            }
            else
            {
                InvalidMessageLengthDetected();
            }
        }

        // First packet of multi packet message received
        private void HandleStart(byte[] data)
        {
            ClearBuffers();
            receivedData.AddRange(data);
            messageLength = DecodeMessageLength(data);

            // A start packet must be shorter than the full message; an equal or longer one is a
            // length error.
            if (messageLength > data.Length)
            {
                // Extends the wait for long messages; Read uses it through its follow-up wait.
                readTimeout = CalculateTimeout(readTimeout);
                Log.Info(LogEnum.S0173, null, "HandleStart", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 466, new object[] { readTimeout });
                readIndex = data.Length;
            }
            else
            {
                InvalidMessageLengthDetected();
            }
        }

        // Part of multi packet message received
        private void HandleContinue(byte[] data)
        {
            receivedData.AddRange(data);
            // A middle packet must leave at least one byte for DataPartial_End. For example,
            // messageLength 100, readIndex 40 and a 60-byte packet reach 100, which is rejected.
            if (readIndex + data.Length < messageLength)
            {
                readIndex += data.Length;
            }
            else
            {
                InvalidMessageLengthDetected();
            }
        }

        // Last packet of multi packet message received
        private void HandleEnd(byte[] data)
        {
            receivedData.AddRange(data);
            // The end packet must land exactly on messageLength; too few or too many bytes are a
            // length error.
            if (readIndex + data.Length == messageLength)
            {
                readSuccessful = true;
                System.Threading.Monitor.Pulse(readLock);
            }
            else
            {
                InvalidMessageLengthDetected();
            }
        }

        private void HandleAborted()
        {
            readResultCode = ReadResultCode.Aborted;
            System.Threading.Monitor.Pulse(readLock);
        }

        private void InvalidDataTransferStatusSequenceDetected(DataTransferStatus? last, DataTransferStatus current)
        {
            Log.Error(LogEnum.S0198, null, "InvalidDataTransferStatusSequenceDetected", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 513, new object[] { last, current });
            readResultCode = ReadResultCode.Failed;
            System.Threading.Monitor.Pulse(readLock);
        }

        /// <summary>
        /// The bytes added so far stay in receivedData, and Read returns them with this error code.
        /// </summary>
        private void InvalidMessageLengthDetected()
        {
            Log.Error(LogEnum.S0190, null, "InvalidMessageLengthDetected", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 522, Array.Empty<object>());
            readResultCode = ReadResultCode.InvalidMessageLength;
            System.Threading.Monitor.Pulse(readLock);
        }

        /// <summary>
        /// Takes readLock itself because DataReceived calls it without the lock, while the other
        /// error handlers already run inside HandleReceivedData's lock.
        /// </summary>
        private void CrcErrorDetected()
        {
            lock (readLock)
            {
                Log.Error(LogEnum.S0191, null, "CrcErrorDetected", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 533, Array.Empty<object>());
                readResultCode = ReadResultCode.CrcCorruption;
                System.Threading.Monitor.Pulse(readLock);
            }
        }

        /// <summary>
        /// The length field is read from offset 1, just after the message type byte.
        /// </summary>
        private int DecodeMessageLength(byte[] message)
        {
            // msg type + num bytes for length + message
            DimLength dimLength = DecodingProtocol.DecodeLength(message, 1);
            long decodedMessageLength = 1 + dimLength.NumberOfBytesInLength + dimLength.Length;
            Log.Debug(LogEnum.S0015, null, "DecodeMessageLength", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\IMD\\Shared\\Communication\\IOHandler.cs", 549,
                new object[] { decodedMessageLength, dimLength.NumberOfBytesInLength, message.Length });
            return (int)decodedMessageLength;
        }

        /// <summary>
        /// Adds one second for each full minBytesPerSecond bytes, using integer division. For
        /// example, messageLength 2500 at 1000 bytes per second with 5000 ms gives 2500/1000 = 2,
        /// so 7000; messages shorter than minBytesPerSecond add nothing.
        /// </summary>
        private int CalculateTimeout(int initialTimeout)
        {
            int timeout = initialTimeout + (messageLength / minBytesPerSecond * 1000);
            // Falls back to initialTimeout whenever the sum is not larger.
            return (timeout <= initialTimeout) ? initialTimeout : timeout;
        }
    }
}

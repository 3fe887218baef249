/*
 * Runs a list of workflow commands over a Bluetooth socket channel and turns each one into a
 * framed request with a rolling sequence number. Execute hooks the socket's reconnect and
 * disconnect events, then PerformExecute sends each command through ExecuteCommand, which picks a
 * handler by command type. Standard commands are either added to an open batch or encoded and sent
 * with retries by ExecuteEncodedCommand, which parses replies through ProcessResponse. Decoded
 * attributes go into a shared repository, into the current snapshot repository and, when
 * requested, onto a SessionData property. A wait on telemetryLock lets a command sit out a
 * reconnect until a socket event or Abort pulses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cytebex.Services.IMD.Data;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Workflow.Commands;
using Cytebex.Services.Workflow.Communication;
using Cytebex.Services.Workflow.Data;
using Cytebex.Services.Workflow.Exceptions;
using Cytebex.Services.Workflow.Execution.Protocol;
using Cytebex.Services.Workflow.SessionRecord;
using System.Globalization;
using System.Threading;
using static Cytebex.Services.Workflow.Execution.Protocol.EncodingProtocol;

namespace Cytebex.Services.Workflow.Execution
{
    public class CommandExecutor
    {
        /// <summary>
        /// Extra milliseconds added to the configured reconnect timeout when waiting for a
        /// reconnect to finish.
        /// </summary>
        private const int ReconnectTimeoutBufferMs = 5000;
        /// <summary>
        /// Gathers every attribute decoded from successful get responses during this executor's
        /// life, and is the source that dynamic commands build from.
        /// </summary>
        private readonly AttributeRepository attributeRepository = new AttributeRepository();
        private readonly IChannel channel;
        private readonly ISocket socket;
        /// <summary>
        /// Owned by the caller and shared with it: CreateSnapshot adds one repository per snapshot
        /// identifier, and ProcessResponse fills the current one.
        /// </summary>
        private readonly Dictionary<string, AttributeRepository> snapshotRepositories;
        private readonly SessionData sessionData;
        /// <summary>
        /// Only set when a confirmation payload was given; when null, no session check is ever run.
        /// </summary>
        private readonly GetBleSessionConfirmationAttributeCmd getBleSessionConfirmationAttributeCmd;

        private readonly int maxCommandRetries;
        private readonly int commandRetryDelay;
        private readonly int initialReadTimeout;
        private readonly int reconnectTimeout;

        /// <summary>
        /// Null until the first snapshot command runs, and from then on names the repository that
        /// receives attributes.
        /// </summary>
        private string currentSnapshotIdentifier;

        /// <summary>
        /// Volatile because Abort sets it from another thread while the executing thread polls it
        /// between commands and attempts.
        /// </summary>
        private volatile bool abortRequested;
        /// <summary>
        /// Non-null only between a StartBatch and the matching CommitBatch; while set, standard
        /// commands are gathered instead of sent.
        /// </summary>
        private BatchedCmdData batchedCmdData;
        /// <summary>
        /// Value read by the first successful confirmation command; after a reconnect, a fresh read
        /// is compared against it.
        /// </summary>
        private byte[] bleSessionConfirmationValue;
        private Boolean proceedOnFailure;
        /// <summary>
        /// Starts at 0, goes into each request header, and moves forward after each write, after
        /// each abort frame and when a reply reports a different number.
        /// </summary>
        private byte sequenceNumber;
        /// <summary>
        /// Monitor object that the execution thread waits on during a reconnect, pulsed by the
        /// socket event handlers and by Abort.
        /// </summary>
        private readonly object telemetryLock = new object();

        public CommandExecutor(
            IChannel channel,
            Dictionary<string, AttributeRepository> snapshotRepositories,
            SessionData sessionData,
            BleConfigParams bleConfigParams,
            string bleSessionConfirmationPayload,
            bool proceedOnFailure)
        {
            this.channel = channel;
            this.snapshotRepositories = snapshotRepositories;
            this.sessionData = sessionData;

            // Retry settings are copied here once, so changes to bleConfigParams after
            // construction have no effect.
            maxCommandRetries = bleConfigParams.MaxCommandRetries;
            commandRetryDelay = bleConfigParams.CommandRetryDelay;
            initialReadTimeout = bleConfigParams.DefaultReadTimeout;
            reconnectTimeout = bleConfigParams.ReconnectTimeout;

            this.proceedOnFailure = proceedOnFailure;

            // With a null or empty payload no confirmation command is built, which turns off
            // session confirmation throughout.
            if (!string.IsNullOrEmpty(bleSessionConfirmationPayload))
            {
                var payloadDecoded = bleSessionConfirmationPayload.Base64Decode();
                getBleSessionConfirmationAttributeCmd = new GetBleSessionConfirmationAttributeCmd(96, payloadDecoded);
            }

            socket = channel.Socket;
        }

        /// <summary>
        /// May be called again after it returns, because the socket handlers are removed in the
        /// finally block whether the run succeeds or throws.
        /// </summary>
        public CommandResult Execute(List<ICommand> commands)
        {
            // Execute the commands and return the result.
            var finalResult = CommandResult.CommunicationFailure;

            try
            {
                // Subscribe before any command runs so that a reconnect during the first command
                // can still wake the waiting thread.
                socket.ReconnectingEvent += OnReconnecting;
                socket.ReconnectedEvent += OnReconnected;
                socket.DisconnectedEvent += OnDisconnected;

                finalResult = PerformExecute(commands);
            }
            catch (Exception e)
            {
                // Any exception escaping PerformExecute is wrapped, so callers see only
                // ScriptExecutionException; per-command exceptions are mostly caught earlier in
                // ExecuteCommand.
                throw new ScriptExecutionException("Failed to execute script", e);
            }
            finally
            {
                socket.ReconnectingEvent -= OnReconnecting;
                socket.ReconnectedEvent -= OnReconnected;
                socket.DisconnectedEvent -= OnDisconnected;
            }

            return finalResult;
        }

        /// <summary>
        /// Safe to call from another thread: the flag stops the loops at their next check, and the
        /// pulse wakes a thread blocked waiting for a reconnect so it can see the flag.
        /// </summary>
        public void Abort()
        {
            Log.Info(LogEnum.Command_Aborting, null);
            abortRequested = true;
            NotifyLock();
        }


        public bool IsDisconnected => socket.IsDisconnected;


        // --------------------------------------------------------------------------------------
        // Private Functions

        private CommandResult PerformExecute(List<ICommand> commands)
        {
            // An empty list returns Completed without sending anything, apart from a confirmation
            // read that may have been inserted.
            var finalResult = CommandResult.Completed;

            // Puts the session confirmation read in front of the caller's own list (the list is
            // changed in place) until a value has been captured, so later reconnects have
            // something to compare with.
            if (getBleSessionConfirmationAttributeCmd != null && bleSessionConfirmationValue == null)
                commands.Insert(0, getBleSessionConfirmationAttributeCmd);

            foreach (var command in commands)
            {
                // Abort and disconnect are checked before every command, so a stop takes effect
                // between commands and never cuts one short from here.
                if (abortRequested)
                {
                    Log.Info(LogEnum.Command_Abort, null);
                    return CommandResult.Aborted;
                }

                if (socket.IsDisconnected)
                {
                    Log.Error(LogEnum.Command_Execution_Failure, null);
                    return CommandResult.CommunicationFailure;
                }

                finalResult = ExecuteCommand(command);
                // A failure counts as Completed when proceedOnFailure is set or when the command
                // allows the undefined-failure result, so the loop carries on; otherwise the first
                // failure ends the run and is returned.
                if (finalResult != CommandResult.Completed)
                    if (proceedOnFailure || AllowUndefined(command, finalResult))
                        finalResult = CommandResult.Completed;
                    else
                        break;
            }

            return finalResult;
        }

        private CommandResult ExecuteCommand(ICommand command)
        {
            var commandResult = CommandResult.CommunicationFailure;
            try
            {
                // The more specific command types are matched before StandardCmd, since their
                // handlers do extra work after the standard send; any unmatched type falls to
                // default and returns CommunicationFailure.
                switch (command)
                {
                    case DynamicCmd dynamicCmd:
                        commandResult = ExecuteDynamicCommand(dynamicCmd);
                        break;
                    case GetClockAttributeCmd getClockCmd:
                        commandResult = ExecuteStandardCommand(getClockCmd);
                        if (commandResult == CommandResult.Completed)
                        {
                            // The clock reply was stored in attributeRepository by
                            // ProcessResponse, so it is read back from there by object 2,
                            // attribute 1; the local UTC time is recorded next to the device
                            // clock.
                            var clockAttribute = attributeRepository.Get(2, 1);
                            sessionData.DateTime = DateTimeOffset.UtcNow;
                            sessionData.RealtimeClock = DecodingProtocol.DecodeRealtimeClockAttribute(clockAttribute.Value).ToString(CultureInfo.InvariantCulture);
                        }

                        break;
                    case GetBleSessionConfirmationAttributeCmd bleSessionConfirmationCmd:
                        commandResult = ExecuteStandardCommand(bleSessionConfirmationCmd);
                        if (commandResult == CommandResult.Completed)
                        {
                            var attribute = attributeRepository.Get(bleSessionConfirmationCmd.ObjectId, bleSessionConfirmationCmd.AttributeId);
                            // Captured here and later used by ConfirmBleSessionUnchanged as the
                            // reference value after each reconnect.
                            bleSessionConfirmationValue = attribute.Value;
                            Log.Info(LogEnum.Command_Ble_Session_Confirmation_Value, null, args: new object[] { bleSessionConfirmationValue.AsHexString(" ") });
                        }

                        break;
                    case StandardCmd standardCommand:
                        commandResult = ExecuteStandardCommand(standardCommand);
                        break;
                    case StartBatchCmd _:
                        commandResult = StartBatch();
                        break;
                    case CommitBatchCmd _:
                        commandResult = CommitBatch();
                        break;
                    // Sets the snapshot that receives attributes from later get responses; a
                    // duplicate identifier makes Dictionary.Add throw, which lands in the catch
                    // below.
                    case SessionRecordDataSetNameCmd sessionRecordDataSetNameCmd:
                        commandResult = CreateSnapshot(sessionRecordDataSetNameCmd);
                        break;
                    case WorkflowSuccessCmd _:
                        Log.Info(LogEnum.Command_Workflow_Success_With_Proceed, null);
                        commandResult = CommandResult.Completed;
                        break;
                    default:
                        {
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.Command_Creation_Exception, e);
                commandResult = CommandResult.CommunicationFailure;
            }

            Log.Verify(LogEnum.Command_Result, null, args: new object[] { commandResult.ToString() });
            return commandResult;
        }

        private CommandResult ExecuteDynamicCommand(DynamicCmd dynamicCmd)
        {
            // The generated commands depend on the attributes gathered so far, so a dynamic
            // command must come after the reads it relies on.
            dynamicCmd.CreateCommands(attributeRepository);

            // When no commands are generated the result is Completed; otherwise it is replaced by
            // each generated command's result as it runs.
            var finalCommandResult = dynamicCmd.Commands.Count() > 0 ? CommandResult.Skipped : CommandResult.Completed;

            foreach (var command in dynamicCmd.Commands)
            {
                if (abortRequested)
                {
                    Log.Info(LogEnum.Command_Abort, null);
                    return CommandResult.Aborted;
                }

                if (socket.IsDisconnected)
                {
                    Log.Error(LogEnum.Command_Execution_Failure, null);
                    return CommandResult.CommunicationFailure;
                }

                finalCommandResult = ExecuteStandardCommand(command);
                // With proceedOnFailure set, the loop keeps going and the value returned is the
                // result of the last generated command, not the worst one.
                if (finalCommandResult != CommandResult.Completed && !proceedOnFailure) break;
            }

            return finalCommandResult;
        }

        private CommandResult ExecuteStandardCommand(StandardCmd command)
        {
            var finalCommandResult = CommandResult.Completed;
            // While a batch is open nothing is sent: the payload is added to the batch and
            // Completed is returned, leaving the real send to CommitBatch.
            if (batchedCmdData != null)
            {
                // The first command in a batch sets its request type, and every later one must
                // match it or a WorkflowExecutionException is thrown.
                if (batchedCmdData.RequestType == null)
                {
                    batchedCmdData.RequestType = command.RequestType;
                    Log.Info(LogEnum.Command_Batch_Request_Type, null, args: new object[] { batchedCmdData.RequestType?.AsHexString(false) });
                }
                else if (command.RequestType != batchedCmdData.RequestType)
                {
                    throw new WorkflowExecutionException($"Cannot mix batch request types. Batch Request Type={batchedCmdData.RequestType} Command Request Type={command.RequestType}");
                }

                Log.Debug(LogEnum.Command_Batch_Add_Payload, null, args: new object[] { command.Payload.AsHexString(" ") });
                batchedCmdData.AddToPayload(command.Payload);
                Log.Debug(LogEnum.Command_Batch_Payload, null, args: new object[] { batchedCmdData.Payload.AsHexString(" ") });
            }
            else
            {
                // The frame is the header from CreateProtocolHeader followed by the raw payload,
                // and it carries the sequence number current at this moment.
                var commandBytes = CreateProtocolHeader(command.RequestType, command.Payload);
                commandBytes.AddRange(command.Payload);

                var confirmBleSession = true;
                // retryCount counts extra attempts, so a setting of 2 allows up to three writes of
                // the same frame.
                var retryCount = maxCommandRetries;

                // The confirmation read skips confirmation itself; ConfirmBleSessionUnchanged
                // sends this command through here, and confirming it would start another
                // confirmation inside the first.
                if (command is GetBleSessionConfirmationAttributeCmd)
                    // ble session confirmation does not need to be confirmed
                    confirmBleSession = false;

                finalCommandResult = ExecuteEncodedCommand(commandBytes.ToArray(), confirmBleSession, retryCount, command.HeaderLabel);
            }

            return finalCommandResult;
        }

        private CommandResult ExecuteEncodedCommand(byte[] commandBytes, bool confirmBleSession, int retryCount, string headerLabel = null)
        {
            var commandResult = CommandResult.CommunicationFailure;

            // Each pass is one attempt; the result is reset at the start so a failed earlier pass
            // cannot leak into this one.
            for (var retry = 0; retry <= retryCount; retry++)
            {
                commandResult = CommandResult.CommunicationFailure;
                if (abortRequested)
                {
                    Log.Info(LogEnum.Command_Abort, null);
                    return CommandResult.Aborted;
                }

                // While the socket reconnects, wait on telemetryLock up to reconnectTimeout plus
                // 5000 ms; any pulse from a socket event or Abort ends the wait, and a timeout
                // fails the command.
                if (socket.IsReconnecting)
                {
                    lock (telemetryLock)
                    {
                        Log.Info(LogEnum.Command_Waiting_For_Reconnection, null);
                        if (!Monitor.Wait(telemetryLock, reconnectTimeout + ReconnectTimeoutBufferMs))
                        {
                            Log.Error(LogEnum.Command_Wait_Reconnect_Timeout, null);
                            return CommandResult.FailedConnectionInterrupted;
                        }

                        if (abortRequested)
                        {
                            Log.Info(LogEnum.Command_Abort, null);
                            return CommandResult.Aborted;
                        }

                        // Only after a reconnect, and when a reference value exists, is the
                        // session confirmed, so a command is not replayed into a different BLE
                        // session; each non-success maps to its own failure result.
                        if (!socket.IsDisconnected)
                        {
                            Log.Info(LogEnum.Command_Reconnected, null);

                            // Confirm command is part of the same session, if requested.
                            if (confirmBleSession && bleSessionConfirmationValue != null)
                                switch (ConfirmBleSessionUnchanged())
                                {
                                    case BleSessionConfirmationResult.Success:
                                        break;
                                    case BleSessionConfirmationResult.Failed:
                                        return CommandResult.FailedBleSessionChanged;
                                    case BleSessionConfirmationResult.Error:
                                        return CommandResult.FailedBleSessionConfirmationError;
                                    case BleSessionConfirmationResult.ConnectionInterupted:
                                        return CommandResult.FailedConnectionInterrupted;
                                }
                        }
                    }
                }
                else if (retry > 0)
                {
                    // The retry delay applies only to repeat attempts that did not just wait for a
                    // reconnect.
                    Thread.Sleep(TimeSpan.FromMilliseconds(commandRetryDelay));
                }

                if (socket.IsDisconnected)
                {
                    Log.Error(LogEnum.Command_Execution_Failure, null);
                    return CommandResult.CommunicationFailure;
                }

                if (retry > 0)
                {
                    Log.Info(LogEnum.Command_Retry_Attempt, null, args: new object[] { retry });
                    // A repeated frame gets the current sequence number written into its header in
                    // place, because the number moved forward after the previous write.
                    UpdateSequenceNumber(commandBytes);
                }

                var readResult = (ReadResult)null;
                // Keep the number used for this write, since it is needed to abort this request if
                // no valid reply comes.
                var sequenceNumberForAbort = sequenceNumber;
                try
                {
                    Log.Debug(LogEnum.Command_Execution, null, args: new object[] { commandBytes.AsHexString(" ") });
                    socket.Write(commandBytes, false);
                    IncrementSequenceNumber();

                    readResult = socket.Read(initialReadTimeout);

                    Log.Debug(LogEnum.Command_Execution_Response, null, args: new object[] { readResult.Data?.AsHexString(" ") });

                    // Only a successful read with data is parsed; a timeout or empty reply leaves
                    // the result as CommunicationFailure and may trigger a retry.
                    if (readResult != null && readResult.ReadResultCode == ReadResultCode.Successful && readResult.Data.Length > 0)
                    {
                        commandResult = ProcessResponse(readResult.Data, headerLabel);
                    }
                }
                catch (BluetoothOffException)
                {
                    commandResult = CommandResult.FailedBluetoothOff;
                }
                catch (Exception e)
                {
                    Log.Error(LogEnum.Command_Execution_Exception, e);
                }

                Log.Info(LogEnum.Command_Execution_Result, null, args: new object[] { commandResult });
                if (commandResult == CommandResult.Completed)
                    break;

                // A defined undefined-failure and Bluetooth being off stop the retries at once,
                // because resending cannot change them.
                if (commandResult == CommandResult.FailedUndefined || commandResult == CommandResult.FailedBluetoothOff)
                    break;

                if (commandResult == CommandResult.OutOfSequence)
                {
                    // The sequence number in the reply follows the type byte and its length bytes;
                    // with a one-byte length it is at index 2, and the sender adopts that number
                    // for the next attempt.
                    var sequenceNumberLength = DecodingProtocol.DecodeLength(readResult.Data, 1);
                    var modifiedSequenceNumber = readResult.Data[1 + sequenceNumberLength.NumberOfBytesInLength];
                    sequenceNumber = modifiedSequenceNumber;
                    Log.Info(LogEnum.Command_Execution_Sequence_Out_Of_Sync, null, args: new object[] { sequenceNumber.AsHexString(false) });
                }
                else if (readResult == null || readResult.ReadResultCode != ReadResultCode.Successful)
                {
                    // After a failed read on a connection that is still up, an abort frame tells
                    // the peer to drop the request with the saved number before the next attempt.
                    if (!socket.IsReconnecting && !socket.IsDisconnected) AbortLastCommand(sequenceNumberForAbort);
                }
            }

            return commandResult;
        }

        /// <summary>
        /// Changes the frame in the array passed in, so the caller's array already holds the new
        /// number; the offset matches the layout built by CreateProtocolHeader.
        /// </summary>
        private byte[] UpdateSequenceNumber(byte[] commandBytes)
        {
            var requestTypeLength = DecodingProtocol.DecodeLength(commandBytes, 1);

            commandBytes[1 + requestTypeLength.NumberOfBytesInLength] = sequenceNumber;

            return commandBytes;
        }

        private CommandResult ProcessResponse(byte[] response, string headerLabel = null)
        {
            // Reply layout: type byte, encoded length, sequence byte, status byte, then body; with
            // a one-byte length, status is at index 3.
            var responseRequestLength = DecodingProtocol.DecodeLength(response, 1);
            var offset = 1 + responseRequestLength.NumberOfBytesInLength + 1; // skip past request-type, request-length, sequence-number
            var status = DecodingProtocol.DecodeResponseStatus(response[1 + responseRequestLength.NumberOfBytesInLength + 1]);
            var finalCommandResult = status.AsCommandResult();

            // Only replies whose type byte is 96 and whose status is Completed have their
            // attributes decoded; any other completed reply just maps its status.
            if (status == ResponseStatus.Completed && response[0] == 96)
            {
                // The declared length plus the length bytes plus the type byte must equal the
                // whole reply; with one length byte and a length of 10, exactly 12 bytes are
                // required.
                var expectedResponseLength = responseRequestLength.NumberOfBytesInLength + responseRequestLength.Length + 1L;
                if (expectedResponseLength != response.Length)
                {
                    Log.Error(LogEnum.Command_Response_Length_Invalid, null, args: new object[] { expectedResponseLength, response.Length });
                    return CommandResult.CommunicationFailure;
                }

                offset++; // Skip past command status

                var attributes = DecodingProtocol.DecodeGetResponse(response, offset);
                if (attributes.Count > 0)
                {
                    attributeRepository.AddOrUpdate(attributes);
                    // Attributes go to the active snapshot as well, if the identifier has a
                    // repository; a missing entry is silently skipped.
                    if (currentSnapshotIdentifier != null)
                    {
                        snapshotRepositories.TryGetValue(currentSnapshotIdentifier, out var snapshotRepository);
                        snapshotRepository?.AddOrUpdate(attributes);
                    }

                    // headerLabel names a SessionData property, matched ignoring case, which
                    // receives the first decoded attribute's value as unseparated hex; an unknown
                    // name sets nothing.
                    if (!string.IsNullOrEmpty(headerLabel))
                    {
                        var property = sessionData.GetType().GetRuntimeProperties()
                            .FirstOrDefault(p => string.Equals(p.Name, headerLabel, StringComparison.OrdinalIgnoreCase));
                        if (property != null) property.SetValue(sessionData, attributes.First().Value.AsHexString(string.Empty));
                    }
                }
                else
                {
                    Log.Info(LogEnum.Command_Zero_Attributes_Response, null);
                }
            }
            else if (status == ResponseStatus.Failed)
            {
                offset++; // Skip past failure

                var isNackDt = response[0] == 97;
                var isAckDt = response[0] == 98;

                // Only reply types 97 and 98 are checked for a reason code: code 1 on 97 or code 2
                // on 98 becomes FailedUndefined, and every other failure keeps the mapped status.
                if (isNackDt || isAckDt)
                {
                    var reasonCode = DecodingProtocol.DecodeFailureReason(response, offset);
                    if (reasonCode != null)
                    {
                        if (isNackDt && (int?)reasonCode == 1)
                            finalCommandResult = CommandResult.FailedUndefined;
                        else if (isAckDt && (int?)reasonCode == 2)
                            finalCommandResult = CommandResult.FailedUndefined;
                    }
                }
            }

            return finalCommandResult;
        }

        /// <summary>
        /// True only for a StandardCmd that opts in through AllowUndefined and whose result is
        /// exactly FailedUndefined; PerformExecute then treats it as Completed.
        /// </summary>
        private bool AllowUndefined(ICommand command, CommandResult commandResult)
        {
            return command is StandardCmd cmd
                   && cmd.AllowUndefined
                   && commandResult == CommandResult.FailedUndefined;
        }

        private List<byte> CreateProtocolHeader(byte requestType, byte[] payload)
        {
            // The request length covers the sequence byte, the payload-length field and the
            // payload; for a 3-byte payload with one-byte length encodings, it is 1 + 1 + 3 = 5.
            var payloadLength = EncodeLength(payload.Length);
            var requestLength = EncodeLength(1 + payloadLength.Length + payload.Length);

            var protocolHeader = new List<byte> { requestType };
            protocolHeader.AddRange(requestLength);
            protocolHeader.Add(sequenceNumber);
            protocolHeader.AddRange(payloadLength);

            Log.Debug(LogEnum.Command_ID_And_Length_Header, null, args: new object[] { protocolHeader.ToArray().AsHexString(" ") });

            return protocolHeader;
        }

        private void IncrementSequenceNumber()
        {
            // Wraps after 0x7f back to 0x00, so counting up from 0 the number stays in 0 to 0x7f.
            if (sequenceNumber == 0x7f)
                sequenceNumber = 0x00;
            else
                sequenceNumber++;
        }

        private CommandResult StartBatch()
        {
            Log.Info(LogEnum.Command_Batch_Start, null);

            // Starts a new empty batch and discards any batch that is still open.
            batchedCmdData = new BatchedCmdData();

            return CommandResult.Completed;
        }

        private CommandResult CommitBatch()
        {
            Log.Info(LogEnum.Command_Batch_Commit, null);

            // A batch with no commands has no request type and is refused with an exception, which
            // ExecuteCommand turns into CommunicationFailure.
            if (batchedCmdData.RequestType == null) throw new WorkflowExecutionException("Cannot commit empty batch");

            var cmd = new StandardCmd(batchedCmdData.RequestType.Value, batchedCmdData.Payload);
            // The batch is cleared before sending so ExecuteStandardCommand sends the combined
            // command instead of adding it back into the batch.
            batchedCmdData = null;
            return ExecuteStandardCommand(cmd);
        }

        private CommandResult CreateSnapshot(SessionRecordDataSetNameCmd sessionRecordDataSetNameCmd)
        {
            Log.Info(LogEnum.Command_Create_Snapshot, null, args: new object[] { sessionRecordDataSetNameCmd.SnapshotIdentifier });

            // The identifier is set before Add, so if Add throws on a duplicate the identifier
            // still points to the repository already stored under it.
            currentSnapshotIdentifier = sessionRecordDataSetNameCmd.SnapshotIdentifier;
            snapshotRepositories.Add(sessionRecordDataSetNameCmd.SnapshotIdentifier, new AttributeRepository());

            return CommandResult.Completed;
        }

        /// <summary>
        /// All three socket handlers only pulse the lock, which wakes a command waiting in
        /// ExecuteEncodedCommand so it can check the socket state again.
        /// </summary>
        private void OnReconnecting(object sender, EventArgs eventArgs)
        {
            Log.Info(LogEnum.Command_Reconnect_Reconnecting, null);
            NotifyLock();
        }

        private void OnReconnected(object sender, EventArgs eventArgs)
        {
            Log.Info(LogEnum.Command_Reconnect_Reconnected, null);
            NotifyLock();
        }

        private void OnDisconnected(object sender, EventArgs eventArgs)
        {
            Log.Info(LogEnum.Command_Reconnect_Disconnected, null);
            NotifyLock();
        }

        /// <summary>
        /// Pulse must be called while holding the monitor, and it wakes one waiting thread; a pulse
        /// with no waiter has no effect.
        /// </summary>
        private void NotifyLock()
        {
            lock (telemetryLock)
            {
                Monitor.Pulse(telemetryLock);
            }
        }

        private void AbortLastCommand(byte sequenceNumberToAbort)
        {
            Log.Info(LogEnum.Command_Abort_Last_Command, null);
            // The abort frame carries the current sequence number followed by the number of the
            // request to cancel.
            var commandBytes = new byte[] { 0x65, 0x02, sequenceNumber, sequenceNumberToAbort };
            try
            {
                var readResult = socket.AbortLastCommand(commandBytes);
                Log.Info(LogEnum.Command_Abort_Last_Sequence_Number, null, args: new object[] { readResult });
                // The sequence number moves forward only when the abort frame was handled without
                // an AbortLastCommandException; on that exception it is only logged.
                IncrementSequenceNumber();
            }
            catch (AbortLastCommandException)
            {
                Log.Error(LogEnum.Command_Abort_Last_Exception, null);
            }
        }

        /// <summary>
        /// Runs inside the reconnect wait, so telemetryLock is still held and NotifyLock calls from
        /// other threads block until it returns.
        /// </summary>
        private BleSessionConfirmationResult ConfirmBleSessionUnchanged()
        {
            Log.Info(LogEnum.Command_Ble_Session_Confirmation_Attempt, null, args: new object[] { getBleSessionConfirmationAttributeCmd });
            // Goes through ExecuteStandardCommand, so the fresh value lands in attributeRepository
            // and is read back from there for comparison.
            var confirmResult = ExecuteStandardCommand(getBleSessionConfirmationAttributeCmd);
            var finalResult = BleSessionConfirmationResult.Error;

            if (confirmResult == CommandResult.Completed)
            {
                var confirmValue = attributeRepository.Get(getBleSessionConfirmationAttributeCmd.ObjectId, getBleSessionConfirmationAttributeCmd.AttributeId);

                Log.Debug(LogEnum.Command_Ble_Session_Confirmation_Values, null, args: new object[] { bleSessionConfirmationValue.AsHexString(" "), confirmValue.Value.AsHexString(" ") });
                // Compared byte by byte with the value captured at the start; equal bytes mean the
                // same BLE session.
                if (confirmValue.Value.SequenceEqual(bleSessionConfirmationValue))
                {
                    Log.Verify(LogEnum.Command_Ble_Session_Confirmation_Value_Matched, null, args: new object[] { confirmValue.Value.Base64UrlSafeEncode(), bleSessionConfirmationValue.Base64UrlSafeEncode() });
                    finalResult = BleSessionConfirmationResult.Success;
                }
                else
                {
                    Log.Verify(LogEnum.Command_Ble_Session_Confirmation_Value_Mismatched, null, args: new object[] { confirmValue.Value.Base64UrlSafeEncode(), bleSessionConfirmationValue.Base64UrlSafeEncode() });
                    finalResult = BleSessionConfirmationResult.Failed;
                }
            }
            else
            {
                Log.Verify(LogEnum.Command_Ble_Session_Confirmation_Mismatched, null);
            }

            // A broken connection overrides every other result, so a socket that drops during
            // confirmation is reported as interrupted and not as a session change.
            if (confirmResult == CommandResult.FailedConnectionInterrupted || socket.IsDisconnected) finalResult = BleSessionConfirmationResult.ConnectionInterupted;

            return finalResult;
        }
    }
}

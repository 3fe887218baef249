/*
 * Runs the device manager's state machine and the lifecycle of one implant connection at a time,
 * with all state held in statics behind a lazily created instance. Each operation checks State,
 * moves it through processStateEvent, then queues a command from the current factory through
 * executeCommand, which starts CmdProcessor on first use. Platform callbacks (onDeviceFound,
 * onDeviceConnected, onDeviceDisconnected) move the state on and notify the manager and device
 * delegates. Three one-shot timers bound scanning, connecting and reconnecting, and their handlers
 * feed back into the same stop and disconnect paths. startSession must move State out of Init
 * before findDevices or connect, which both require Idle.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace DordaTec
{
    /// <summary>
    /// The engine under DeviceManager and DeviceEntry. It keeps the session state, the current
    /// device and the session settings, runs every platform command on CmdProcessor's thread, and
    /// takes the callbacks of the platform layer and the connection state machines.
    /// </summary>
    internal class DeviceManagerInternal
    {
        #region singleton

        /// <summary>
        /// Guards the lazy creation below, so that concurrent first calls to Instance build exactly
        /// one engine.
        /// </summary>
        private static readonly object padlock = new object();
        private static DeviceManagerInternal instance = null;

        internal static DeviceManagerInternal Instance
        {
            get
            {
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new DeviceManagerInternal();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// The timer handlers are wired here once; System.Timers.Timer raises Elapsed on a
        /// thread-pool thread, so each handler runs beside the caller's thread.
        /// </summary>
        private DeviceManagerInternal()
        {
            // Ends a scan on timeout with SystemTimeout as the reason; a tick that arrives after
            // the scan has ended gets InvalidState from stopFindDevices and does nothing.
            findDevicesTimer.Elapsed += (sender, e) => stopFindDevices(CommProxyStatus.SystemTimeout);
            reconnectTimer.Elapsed += (sender, e) =>
            {
                // Acts only while the link is still Reconnecting. disconnectDevice queues the drop
                // without waiting, then the disconnect is reported at once; ReConnectTimeout is
                // not SupervisionTimeout, so onDeviceDisconnected takes its final path, and a
                // later platform report for the same link is ignored because the device is already
                // Disconnected.
                if (currentDevice != null && currentDevice.m_connectionState == DeviceConnectionState.Reconnecting)
                {
                    disconnectDevice(CommProxyStatus.ReConnectTimeout);
                    onDeviceDisconnected(CommProxyStatus.ReConnectTimeout);
                }
            };
            connectTimer.Elapsed += (sender, e) =>
            {
                // A link that has not become SecureConnected by the deadline is dropped, including
                // one sitting NonSecureConnected; the Disconnected report then comes from the
                // platform's callback.
                if (currentDevice != null && currentDevice.m_connectionState != DeviceConnectionState.SecureConnected)
                {
                    disconnectDevice(CommProxyStatus.SystemTimeout);
                }
            };
        }

        #endregion singleton

        #region state

        /// <summary>
        /// Set by connect and read by every callback and timer handler; most readers copy it to a
        /// local first, so that one call works on a single device.
        /// </summary>
        internal static DeviceEntryInternal currentDevice = null;
        internal static DeviceManagerState State = DeviceManagerState.Init;
        internal static int writeDataTimeoutPeriod = Constants.WriteDataTimeoutPeriodMin;
        internal static byte bondInitiator = BondInitiator.Agent;
        internal static SessionType curSessionType = SessionType.Unknown;
        internal static bool counterResyncNeeded = false;
        internal static bool disconnectResyncInProgress = false;

        /// <summary>
        /// Why the library itself dropped the link; Unknown when it did not.
        /// </summary>
        internal static CommProxyStatus disconnectedReason = CommProxyStatus.Unknown;
        /// <summary>
        /// With null serial, model and identifier, matches accepts any serial and model, so until
        /// findDevices stores a setup every found device passes the filter.
        /// </summary>
        internal static FindDevicesSetup findDeviceSetup = new FindDevicesSetup(FindDevicesSetup.NO_TIMEOUT, null, null, null, ScanOptions.NORMAL_SCAN);

        /// <summary>
        /// Read from the creator on every access and may be null, which is why the entry points
        /// check it before building a command.
        /// </summary>
        internal static ICmdFactory curCmdFactory
        {
            get { return CmdFactoryCreator.CmdFactory; }
        }

        internal DeviceManagerDelegate m_delegate;

        /// <summary>
        /// Guards State transitions, the one-time start of CmdProcessor and the check-and-set of a
        /// link's Disconnected state.
        /// </summary>
        private static readonly object stateLock = new object();
        private static bool cmdProcessorStarted = false;
        /// <summary>
        /// AutoReset false makes each timer fire at most once per Start, so every deadline has to
        /// be armed again through startTimer.
        /// </summary>
        private readonly Timer findDevicesTimer = new Timer { AutoReset = false };
        private readonly Timer connectTimer = new Timer { AutoReset = false };
        private readonly Timer reconnectTimer = new Timer { AutoReset = false };

        /// <summary>
        /// Settings with the values used until the app sets its own.
        /// </summary>
        private static readonly Dictionary<SessionAttribute, object> sessionAttributes = new Dictionary<SessionAttribute, object>
        {
            { SessionAttribute.ATT_MTU, Constants.ATT_MTU_DEFAULT },
            { SessionAttribute.SupervisionTimeoutDelay, 100 },
            { SessionAttribute.OSBondConfirmTimeout, 10000 },
            { SessionAttribute.LinkEncryptionYieldTimeout, 500 },
        };

        #endregion state

        #region session attributes

        /// <summary>
        /// Stores the value as given, with no type or range check, and replaces any earlier value;
        /// callers such as isConnParamsAcceptable convert it with Convert.ToInt32 when they read
        /// it.
        /// </summary>
        internal static CommProxyStatus setSessionAttribute(SessionAttribute attribute, object value)
        {
            lock (sessionAttributes)
            {
                sessionAttributes[attribute] = value;
            }
            return CommProxyStatus.Success;
        }

        /// <summary>
        /// The value set for the attribute, or null.
        /// </summary>
        internal static object getSessionAttribute(SessionAttribute attribute)
        {
            lock (sessionAttributes)
            {
                object value;
                // The ConnParamsNormal attributes have no default, so they read as null until the
                // app sets them.
                return sessionAttributes.TryGetValue(attribute, out value) ? value : null;
            }
        }

        #endregion session attributes

        #region state machine

        /// <summary>
        /// Moves State on an event and tells the delegate. Out of service only InService is taken.
        /// </summary>
        internal static void processStateEvent(DeviceManagerStateEvent stateEvent)
        {
            DeviceManagerState previous;
            DeviceManagerState next;
            // The next state is computed and stored under the lock; the delegate is called only
            // after the lock is released, so a delegate that calls back into the manager does not
            // hold stateLock.
            lock (stateLock)
            {
                previous = State;
                next = previous;
                switch (stateEvent)
                {
                    case DeviceManagerStateEvent.OutOfService:
                        next = DeviceManagerState.Init;
                        break;
                    case DeviceManagerStateEvent.InService:
                        next = DeviceManagerState.Idle;
                        break;
                    case DeviceManagerStateEvent.FindDevices:
                        next = DeviceManagerState.DeviceSearch;
                        break;
                    case DeviceManagerStateEvent.StopFindDevices:
                        // Only a search is ended by this event: once connect has moved State to
                        // Connecting, a late StopFindDevices leaves it unchanged.
                        if (previous == DeviceManagerState.DeviceSearch)
                        {
                            next = DeviceManagerState.Idle;
                        }
                        break;
                    case DeviceManagerStateEvent.Connect:
                        next = DeviceManagerState.Connecting;
                        break;
                    case DeviceManagerStateEvent.SecureConnected:
                        next = DeviceManagerState.SecureConnected;
                        break;
                    case DeviceManagerStateEvent.NonSecureConnected:
                        next = DeviceManagerState.NonSecureConnected;
                        break;
                    case DeviceManagerStateEvent.Disconnect:
                        next = DeviceManagerState.Disconnecting;
                        break;
                    case DeviceManagerStateEvent.Disconnected:
                        next = DeviceManagerState.Idle;
                        break;
                    case DeviceManagerStateEvent.DisconnectedCTO:
                        next = DeviceManagerState.Reconnecting;
                        break;
                }
                // Example: in Init a Connect event computes Connecting, but this forces the state
                // back to Init, so no StateChanged is raised.
                if (previous == DeviceManagerState.Init && stateEvent != DeviceManagerStateEvent.InService)
                {
                    next = DeviceManagerState.Init;
                }
                State = next;
            }

            // An event that leaves the state unchanged, such as StopFindDevices while Idle, is
            // neither traced nor reported.
            if (next != previous)
            {
                BLECommProxyTrace.TraceInfo("(DM).State " + previous.ToString() + " -> " + next.ToString() + " on " + stateEvent.ToString());
                Instance.m_delegate?.StateChanged(DeviceManager.Instance, new DeviceManagerStateChangeMsgArgs(next, previous));
            }
        }

        #endregion state machine

        #region commands

        /// <summary>
        /// Queues a platform command; with waitForResponse the call returns its result, otherwise
        /// Success once queued. checkState refuses it outside a connection.
        /// </summary>
        internal static CommProxyStatus executeCommand(Command cmd, bool waitForResponse, bool checkState)
        {
            if (cmd == null)
            {
                return CommProxyStatus.InvalidObject;
            }
            // State is read here without stateLock, so the check reflects the state at the moment
            // of the call.
            if (checkState && State != DeviceManagerState.SecureConnected && State != DeviceManagerState.NonSecureConnected)
            {
                return CommProxyStatus.InvalidState;
            }
            lock (stateLock)
            {
                // The processor is started by whichever command comes first, of any kind, and is
                // never started twice.
                if (!cmdProcessorStarted)
                {
                    cmdProcessorStarted = true;
                    CmdProcessor.Start();
                }
            }
            CmdProcessor.QueueCmdForExecution(cmd);
            // With waitForResponse the calling thread blocks until the command reports its result.
            return waitForResponse ? cmd.waitOnResponse() : CommProxyStatus.Success;
        }

        /// <summary>
        /// Sends len bytes of frame to the current device with the given protocol, channel and
        /// encryption.
        /// </summary>
        internal static CommProxyStatus bleCommProtocol(BleCommProtocol protocol, byte[] frame, int len, bool waitForResponse,
                                                        Channel channel, bool checkState, bool encrypted, KeyType keyType)
        {
            // Copied once, so that the check and the command below use the same device even if
            // currentDevice changes meanwhile.
            DeviceEntryInternal device = currentDevice;
            if (device == null || curCmdFactory == null)
            {
                return CommProxyStatus.InvalidState;
            }
            // Only the first len bytes go into a fresh buffer, so later changes to the caller's
            // frame do not touch the queued command; frame must hold at least len bytes.
            byte[] data = new byte[len];
            Array.Copy(frame, data, len);
            return executeCommand(curCmdFactory.CreateWriteDataCmd(device, channel, protocol, len, data, encrypted, keyType), waitForResponse, checkState);
        }

        internal CommProxyStatus startSession()
        {
            // State is checked before the factory, so a second start during a session reports
            // InvalidState even without a factory.
            if (State != DeviceManagerState.Init)
            {
                return CommProxyStatus.InvalidState;
            }
            if (curCmdFactory == null)
            {
                return CommProxyStatus.InvalidObject;
            }
            return executeCommand(curCmdFactory.CreateStartSessionCmd(), Constants.WaitForResponse, false);
        }

        /// <summary>
        /// Ends the session; a device still connected is reported disconnected.
        /// </summary>
        internal CommProxyStatus endSession()
        {
            if (State == DeviceManagerState.Init || curCmdFactory == null)
            {
                return CommProxyStatus.InvalidState;
            }
            findDevicesTimer.Stop();
            connectTimer.Stop();
            // The end command is waited on first; any link still open is then reported with
            // UserAbort, which is not a supervision timeout and so never triggers a reconnect, and
            // only then does OutOfService return State to Init.
            CommProxyStatus status = executeCommand(curCmdFactory.CreateEndSessionCmd(), Constants.WaitForResponse, false);
            onDeviceDisconnected(CommProxyStatus.UserAbort);
            processStateEvent(DeviceManagerStateEvent.OutOfService);
            return status;
        }

        internal CommProxyStatus findDevices(FindDevicesSetup setup)
        {
            if (setup == null)
            {
                return CommProxyStatus.InvalidObject;
            }
            if (State != DeviceManagerState.Idle)
            {
                return CommProxyStatus.InvalidState;
            }
            // Stored before the scan starts, so onDeviceFound filters by the new setup from the
            // very first result.
            findDeviceSetup = setup;
            // State moves to DeviceSearch before the command, so results that arrive during it are
            // accepted; if the command fails, the StopFindDevices event puts State back to Idle.
            processStateEvent(DeviceManagerStateEvent.FindDevices);
            CommProxyStatus status = executeCommand(curCmdFactory.CreateFindDevicesCmd(), Constants.WaitForResponse, false);
            if (status == CommProxyStatus.Success)
            {
                startTimer(findDevicesTimer, setup.Timeout);
            }
            else
            {
                processStateEvent(DeviceManagerStateEvent.StopFindDevices);
            }
            return status;
        }

        /// <summary>
        /// Stops the scan; the platform then reports the end through onDeviceFound with no device
        /// and this reason.
        /// </summary>
        internal CommProxyStatus stopFindDevices(CommProxyStatus reason)
        {
            if (State != DeviceManagerState.DeviceSearch)
            {
                return CommProxyStatus.InvalidState;
            }
            // The timer is stopped first, so a timeout cannot send a second stop for the same
            // scan.
            findDevicesTimer.Stop();
            return executeCommand(curCmdFactory.CreateStopFindDevicesCmd(reason), Constants.WaitForResponse, false);
        }

        internal CommProxyStatus connect(DeviceEntryInternal device, ConnectionSetup setup)
        {
            // A running scan is stopped first; the connect goes on only if State has become Idle
            // by the check below.
            if (State == DeviceManagerState.DeviceSearch)
            {
                stopFindDevices(CommProxyStatus.SpecifiedDeviceFound);
            }
            if (State != DeviceManagerState.Idle)
            {
                return CommProxyStatus.InvalidState;
            }
            // A rejected setup returns before any device or manager state is touched.
            CommProxyStatus status = device.setConnectionSetup(setup);
            if (status != CommProxyStatus.Success)
            {
                return status;
            }

            // The link is reset, the device made current and its states set before the command is
            // queued, so a fast connect callback finds the device Connecting and
            // disconnectedReason cleared.
            device.resetLink();
            currentDevice = device;
            disconnectedReason = CommProxyStatus.Unknown;
            device.m_connectionState = DeviceConnectionState.Connecting;
            processStateEvent(DeviceManagerStateEvent.Connect);
            status = executeCommand(curCmdFactory.CreateConnectCmd(device), Constants.WaitForResponse, false);
            if (status == CommProxyStatus.Success)
            {
                startTimer(connectTimer, setup.Timeout);
            }
            else
            {
                // On failure the device and the manager return to Disconnected and Idle without
                // calling the device delegate.
                device.m_connectionState = DeviceConnectionState.Disconnected;
                device.bondingInProgress = false;
                processStateEvent(DeviceManagerStateEvent.Disconnected);
            }
            return status;
        }

        /// <summary>
        /// Connects the current device again, as after a telemetry break.
        /// </summary>
        internal static void connectDevice()
        {
            if (currentDevice != null && curCmdFactory != null)
            {
                // The result is not waited on or checked, and State is not checked, so this can be
                // queued from callbacks and timer threads.
                executeCommand(curCmdFactory.CreateConnectCmd(currentDevice), Constants.DontWaitForResponse, false);
            }
        }

        internal CommProxyStatus disconnect(DeviceEntryInternal device)
        {
            // Only the current device may be disconnected, and not once it is already
            // Disconnected; the Disconnected report itself comes through onDeviceDisconnected.
            if (device != currentDevice || device.m_connectionState == DeviceConnectionState.Disconnected)
            {
                return CommProxyStatus.InvalidState;
            }
            device.m_connectionState = DeviceConnectionState.Disconnecting;
            processStateEvent(DeviceManagerStateEvent.Disconnect);
            return executeCommand(curCmdFactory.CreateDisconnectCmd(device), Constants.WaitForResponse, false);
        }

        /// <summary>
        /// The library drops the link itself; the disconnect is then reported with this reason.
        /// </summary>
        internal static void disconnectDevice(CommProxyStatus status)
        {
            DeviceEntryInternal device = currentDevice;
            if (device == null || curCmdFactory == null)
            {
                return;
            }
            BLECommProxyTrace.TraceInfo("(DM).disconnectDevice " + status.ToString());
            // onDeviceDisconnected reads this reason: BlePowerOff rules out a reconnect, and the
            // final path resets it to Unknown.
            disconnectedReason = status;
            device.didDeviceDisconnect = true;
            // Queued without waiting, so timer handlers and callbacks do not block on the
            // platform.
            executeCommand(curCmdFactory.CreateDisconnectCmd(device), Constants.DontWaitForResponse, false);
        }

        internal CommProxyStatus writeData(DeviceEntryInternal device, byte[] data)
        {
            // Requires a secure link to the current device; bleCommProtocol then checks the
            // connected state once more through CheckState.
            if (device != currentDevice || State != DeviceManagerState.SecureConnected || data == null)
            {
                return CommProxyStatus.InvalidState;
            }
            // DIM data is sent encrypted with the session key, and the call returns Success as
            // soon as the command is queued.
            return bleCommProtocol(BleCommProtocol.DIM, data, data.Length, Constants.DontWaitForResponse, Channel.NonSecure,
                                   Constants.CheckState, true, KeyType.SESSION_KEY);
        }

        internal static CommProxyStatus createBond(DeviceEntryInternal device, byte[] bondCredential, byte[] privateKey)
        {
            CommProxyStatus status = device.createBond(bondCredential, privateKey);
            BLECommProxyTrace.TraceInfo("(DM).createBond " + status.ToString());
            return status;
        }

        #endregion commands

        #region connection parameters

        /// <summary>
        /// Acceptable when no normal-mode interval is configured, or the link's interval lies
        /// within the configured minimum and maximum.
        /// </summary>
        internal static bool isConnParamsAcceptable()
        {
            // Example: with min 6 and max 12, an interval of 9 is acceptable and 24 is not; once
            // both are set, a missing device or missing link parameters make the result false.
            object min = getSessionAttribute(SessionAttribute.ConnParamsNormalMinInterval);
            object max = getSessionAttribute(SessionAttribute.ConnParamsNormalMaxInterval);
            if (min == null || max == null)
            {
                return true;
            }
            ConnectionParams current = currentDevice?.m_connParams;
            return current != null && current.ConnectionInterval >= Convert.ToInt32(min) && current.ConnectionInterval <= Convert.ToInt32(max);
        }

        /// <summary>
        /// Asks the agent for the configured normal-mode parameters: ConnectionParam followed by
        /// minimum and maximum interval, latency and supervision timeout, little-endian.
        /// </summary>
        internal static void setConfiguredConnParams()
        {
            SessionAttribute[] attributes =
            {
                SessionAttribute.ConnParamsNormalMinInterval, SessionAttribute.ConnParamsNormalMaxInterval,
                SessionAttribute.ConnParamsNormalLatency, SessionAttribute.ConnParamsNormalSupervisionTimeout
            };
            // Four attributes give a 9-byte command. Example: a minimum interval of 24 (0x0018) is
            // written as 0x18 then 0x00; a missing attribute is sent as 0, and values above 65535
            // keep only their low 16 bits.
            byte[] cmd = new byte[1 + 2 * attributes.Length];
            cmd[0] = (byte)BleCommandId.Comm_ConnectionParam;
            for (int i = 0; i < attributes.Length; i++)
            {
                int value = Convert.ToInt32(getSessionAttribute(attributes[i]) ?? 0);
                cmd[1 + 2 * i] = (byte)value;
                cmd[2 + 2 * i] = (byte)(value >> 8);
            }
            // The command is encrypted only once the device has a session key; DontCheckState lets
            // it go out before the link counts as connected.
            bool encrypted = currentDevice?.m_sessionKey != null;
            bleCommProtocol(BleCommProtocol.InternalComm, cmd, cmd.Length, Constants.DontWaitForResponse, Channel.NonSecure,
                            Constants.DontCheckState, encrypted, encrypted ? KeyType.SESSION_KEY : KeyType.NO_KEY);
        }

        #endregion connection parameters

        #region platform callbacks

        internal void onDeviceFound(CommProxyStatus status, DeviceEntryInternal device, int rssi, byte alertStatus, byte agentMode)
        {
            // A null device, which marks the end of a scan, is not filtered and reaches the
            // delegate with its status.
            if (device != null && !matchesFindDevicesSetup(device))
            {
                return;
            }
            m_delegate?.DeviceFound(DeviceManager.Instance, new DeviceEntryMsgArgs(device, rssi, alertStatus, agentMode, status));
        }

        /// <summary>
        /// A device matches on serial and model (when given and not SearchAll), or on its address.
        /// </summary>
        private static bool matchesFindDevicesSetup(DeviceEntryInternal device)
        {
            // Read once, so both tests use the same setup even if findDevices replaces it
            // meanwhile.
            FindDevicesSetup setup = findDeviceSetup;
            // Example: with a serial number set and model null, any model is accepted and the
            // serial is compared without regard to case; a device whose address equals
            // DeviceIdentifier is found even if its serial differs.
            return (matches(setup.SerialNum, device.SerialNumber) && matches(setup.ModelNum, device.ModelNumber)) ||
                   string.Equals(setup.DeviceIdentifier, device.UUID, StringComparison.OrdinalIgnoreCase);
        }

        private static bool matches(string wanted, string found)
        {
            // A null or SearchAll value accepts every found value, including null.
            return wanted == null || wanted == Constants.SearchAll || string.Equals(wanted, found, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A secure connection that ends a first pairing carries the new relationship key and the
        /// implant's identity record; other connections carry none.
        /// </summary>
        internal void onDeviceConnected(bool secure)
        {
            DeviceEntryInternal device = currentDevice;
            if (device == null)
            {
                return;
            }
            // On a non-secure connection the timers keep running, so the connect timer still drops
            // the link if it does not become secure in time.
            if (!secure)
            {
                device.m_connectionState = DeviceConnectionState.NonSecureConnected;
                processStateEvent(DeviceManagerStateEvent.NonSecureConnected);
                return;
            }

            // A secure link ends both a first connect and a reconnect, so both deadlines are
            // cancelled.
            connectTimer.Stop();
            reconnectTimer.Stop();
            BondedMsgArgs bondedMsgArgs = null;
            if (device.bondingInProgress)
            {
                // The key is cloned, so the delegate receives its own copy of the relationship
                // key.
                bondedMsgArgs = new BondedMsgArgs((byte[])device.m_relationshipKey.Clone(), CredentialParser.imdRecord);
                device.bondingInProgress = false;
            }
            // Both states are set before the delegate is called, so Connected sees the device and
            // the manager as SecureConnected.
            device.m_connectionState = DeviceConnectionState.SecureConnected;
            processStateEvent(DeviceManagerStateEvent.SecureConnected);
            device.m_delegate?.Connected(device, bondedMsgArgs);
        }

        /// <summary>
        /// Reported once per link: later calls for the same link are ignored. A secure link lost to
        /// a supervision timeout is connected again while the setup's reconnect timeout allows.
        /// </summary>
        internal void onDeviceDisconnected(CommProxyStatus status)
        {
            DeviceEntryInternal device = currentDevice;
            DeviceConnectionState previous;
            // The check-and-set under stateLock lets only one of two concurrent reports, such as
            // the platform callback and the reconnect timer, through for the same link.
            lock (stateLock)
            {
                if (device == null || device.m_connectionState == DeviceConnectionState.Disconnected)
                {
                    return;
                }
                previous = device.m_connectionState;
                device.m_connectionState = DeviceConnectionState.Disconnected;
            }
            // Example: a secure link with ReconnectTimeout 30000 lost to a supervision timeout
            // becomes Reconnecting, raises Reconnecting once, arms a 30 s deadline and queues a
            // connect; a further supervision timeout while Reconnecting only queues another
            // connect, without restarting the timer or notifying the delegate.
            if (status == CommProxyStatus.SupervisionTimeout && State != DeviceManagerState.Init && disconnectedReason != CommProxyStatus.BlePowerOff &&
                device.connectionSetup != null && device.connectionSetup.ReconnectTimeout > 0 &&
                (previous == DeviceConnectionState.SecureConnected || previous == DeviceConnectionState.Reconnecting))
            {
                device.m_connectionState = DeviceConnectionState.Reconnecting;
                if (previous == DeviceConnectionState.SecureConnected)
                {
                    processStateEvent(DeviceManagerStateEvent.DisconnectedCTO);
                    device.m_delegate?.Reconnecting(device);
                    startTimer(reconnectTimer, device.connectionSetup.ReconnectTimeout);
                }
                connectDevice();
                return;
            }
            // Every other case ends the link: timers and flags are cleared, State returns to Idle
            // and the delegate receives the status.
            connectTimer.Stop();
            reconnectTimer.Stop();
            device.bondingInProgress = false;
            device.didDeviceDisconnect = false;
            disconnectedReason = CommProxyStatus.Unknown;
            processStateEvent(DeviceManagerStateEvent.Disconnected);
            device.m_delegate?.Disconnected(device, new CommProxyMsgArgs(status));
        }

        internal static void onOSBonded()
        {
            // Only an NGQ device passes the OS bond to its state machine; for other device types
            // the event is ignored.
            if (currentDevice is DeviceEntryNGQ)
            {
                NGQConnectionStateMachine.onOSBonded();
            }
        }

        internal void onFailedToUpdateFwApp(CommProxyStatus status)
        {
            // Does nothing when there is no current device or it has no delegate.
            currentDevice?.m_delegate?.FailedToUpdateFirmwareApp(currentDevice, new CommProxyMsgArgs(status));
        }

        internal void onFwAppUpdateComplete()
        {
            currentDevice?.m_delegate?.UpdateFwAppComplete(currentDevice);
        }

        #endregion platform callbacks

        /// <summary>
        /// Timer.Interval is in milliseconds. Example: 5000 fires once after 5 s, while 0, negative
        /// values and NO_TIMEOUT or above leave the timer stopped, so the operation has no
        /// deadline.
        /// </summary>
        private static void startTimer(Timer timer, int timeout)
        {
            if (timeout > 0 && timeout < ConnectionSetup.NO_TIMEOUT)
            {
                timer.Interval = timeout;
                timer.Start();
            }
        }
    }
}

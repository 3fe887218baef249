/*
 * Drives a Bluetooth connection to one chosen device through a state machine: starting the
 * Bluetooth session, scanning, connecting securely, serving reads and writes, riding out
 * reconnects, and disconnecting with optional automatic retries. Calls from the DeviceManager
 * singleton and from the current DeviceEntry arrive through the two delegate interfaces and become
 * state-machine events through OnEvent. Data, write and abort callbacks are passed to a
 * per-connection IOHandler through one shared queue. Callers must call StartSession first and
 * ConnectToDevice after the device has been discovered. Read, Write and AbortLastCommand work only
 * in S_ReadyForCommands and throw in every other state.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Cytebex.Platform.Background;
using Cytebex.Platform.Logging;
using Cytebex.Platform.Common;
using Cytebex.Platform.Common.Extensions;
using Cytebex.Platform.Common.ServiceLocator;
using Cytebex.Platform.Common.StateMachine;
using Cytebex.Platform.Configuration;
using Cytebex.Platform.Event;
using Cytebex.Platform.IMD.Data;
using Cytebex.Platform.IMD.Workflow.Communication;
using Cytebex.Platform.IMD.Workflow.Exceptions;
using Cytebex.Platform.Permissions;
using DordaTec;
using Prism.Events;

using Channel = Cytebex.Platform.IMD.Workflow.Communication.Channel;

namespace Cytebex.Platform.IMD.Communication
{
    /// <summary>
    /// Implements both delegate interfaces so the DeviceManager and each discovered DeviceEntry
    /// report back to this instance, and implements ISocket so upper layers can exchange raw bytes
    /// over the same connection.
    /// </summary>
    public class CommunicationStateMachine : BaseStateMachine, DeviceEntryDelegate, DeviceManagerDelegate, ISocket, ICommunicationStateMachine
    {
        /// <summary>
        /// ReconnectingEvent is raised in StateAction_Reconnect, ReconnectedEvent in
        /// StateAction_ReadyForCommands only after a reconnect, and DisconnectedEvent in
        /// StateAction_Disconnect. Each is also mirrored by a published event of the same name,
        /// except DisconnectedEvent, whose published counterpart carries a DisconnectReason from
        /// StateAction_Disconnected.
        /// </summary>
        public event EventHandler ReconnectingEvent;
        public event EventHandler ReconnectedEvent;
        public event EventHandler DisconnectedEvent;

        private bool _isReconnecting;
        /// <summary>
        /// Read and written under stateLock because callback threads and state actions touch it.
        /// Reconnecting sets it to true, and it is cleared again by StateAction_ReadyForCommands or
        /// StateAction_Disconnect.
        /// </summary>
        public bool IsReconnecting
        {
            get
            {
                lock (stateLock)
                {
                    return _isReconnecting;
                }
            }
            private set
            {
                lock (stateLock)
                {
                    _isReconnecting = value;
                }
            }
        }

        /// <summary>
        /// Set to true only by StateAction_Disconnect. Reconnecting and
        /// StateAction_ReadyForCommands set it back to false. Like IsReconnecting, it is guarded by
        /// stateLock.
        /// </summary>
        public bool IsDisconnected
        {
            get
            {
                lock (stateLock)
                {
                    return _isDisconnected;
                }
            }
            private set
            {
                lock (stateLock)
                {
                    _isDisconnected = value;
                }
            }
        }
        private bool _isDisconnected;

        /// <summary>
        /// Caps both retry counters checked in StateAction_Disconnected. Because each counter is
        /// compared before it is incremented, values 0 through 4 still retry, giving five retries
        /// in a row. On the sixth failure the session ends and the machine goes idle.
        /// </summary>
        private const int MaxRetryCount = 5;

        /// <summary>
        /// Replaced with a new IOHandler at the start of every Connect, built from the current
        /// monitor and appBluetoothConfig. Every data, write, abort and abort-flag operation in
        /// this class goes through whichever instance is current.
        /// </summary>
        private volatile IOHandler ioHandler;
        /// <summary>
        /// StartSession overwrites both values. sessionAttributes is pushed to the DeviceManager
        /// only when a fresh Bluetooth session starts, and appBluetoothConfig is read only when
        /// Connect creates the IOHandler.
        /// </summary>
        private volatile SessionAttributes sessionAttributes;
        private volatile AppBluetoothConfig appBluetoothConfig;

        /// <summary>
        /// Set by DeviceFound when the desired device is seen. Connect, Write, AbortLastCommand,
        /// Disconnect and Dispose all act on it. It is set to null when a connect reports that the
        /// device dropped during setup, so the next DeviceFound supplies a new entry.
        /// </summary>
        private volatile DeviceEntry deviceEntry;
        /// <summary>
        /// Holds the last alert status decoded in AlertStatusUpdate. It is published with
        /// ReadyForCommandsEvent and set to null in StateAction_Disconnected, so a ready event
        /// without a new alert update carries null.
        /// </summary>
        private volatile AdvertisedDeviceData secureAdvertisedDeviceData;
        /// <summary>
        /// Used only on iOS. Disconnected installs it to keep a background-safe task running, and
        /// StateAction_Disconnected completes and clears it once the disconnect has been fully
        /// handled.
        /// </summary>
        private volatile TaskCompletionSource<bool> disconnectBackgroundSafeTaskCompletionSource;
        /// <summary>
        /// Counts consecutive FindDeviceFailed retries. It is reset when scanning starts
        /// successfully.
        /// </summary>
        private volatile int findDeviceRetryCount;
        /// <summary>
        /// Counts consecutive CouldNotStartSession retries. It is reset when the Bluetooth session
        /// starts with GattErrorNone.
        /// </summary>
        private volatile int startSessionRetryCount;
        /// <summary>
        /// Set by RequestBluetoothSessionRestart and used once on the next retry path in
        /// StateAction_Disconnected, where the finally block clears it even if ending or restarting
        /// the session throws.
        /// </summary>
        private volatile bool restartBluetoothSessionRequested;

        /// <summary>
        /// Abort, data-received, data-written and failed-to-write callbacks are all passed through
        /// this one queue instead of calling IOHandler directly on the delegate thread.
        /// </summary>
        private readonly ISerializedTaskQueue ioQueue = new SerializedTaskQueue("IoQueue");
        /// <summary>
        /// DeviceFound ignores repeat sightings of the desired device within this window. Example:
        /// with the last sighting at t=0s, a sighting at t=3s returns early and keeps the old
        /// timestamp. A sighting at t=6s is processed and reports "6".
        /// </summary>
        private readonly TimeSpan blankingPeriod = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Monitor object that links StopFindDevices, which waits on it, with StateChanged, which
        /// pulses it when scanning ends.
        /// </summary>
        private readonly object stopFindDevicesLock = new();
        private readonly object stateLock = new();
        /// <summary>
        /// Resolved once at construction and used throughout. HasRequiredPermissionsForDeviceScan
        /// resolves its own copy.
        /// </summary>
        private readonly IDevice deviceServices = ServiceUtil.Get<IDevice>();
        private readonly IEvent eventServices = ServiceUtil.Get<IEvent>();

        /// <summary>
        /// Each state is bound to its StateAction_ method in the constructor. The moves between
        /// states are defined only in AddTransitions.
        /// </summary>
        private readonly State S_Idle;
        private readonly State S_StartSession;
        private readonly State S_DiscoverDevice;
        private readonly State S_Connect;
        private readonly State S_SecureConnected;
        private readonly State S_ReadyForCommands;
        private readonly State S_Reconnect;
        private readonly State S_Disconnect;
        private readonly State S_Disconnected;

        /// <summary>
        /// Event names passed to OnEvent. They must match the names registered in AddTransitions
        /// for a transition to occur.
        /// </summary>
        private const string E_Idle = "E_Idle";
        private const string E_StartSession = "E_StartSession";
        private const string E_DiscoverDevice = "E_DiscoverDevice";
        private const string E_Connect = "E_Connect";
        private const string E_SecureConnected = "E_SecureConnected";
        private const string E_ReadyForCommands = "E_ReadyForCommands";
        private const string E_Reconnect = "E_Reconnect";
        private const string E_Disconnect = "E_Disconnect";
        private const string E_Disconnected = "E_Disconnected";

        /// <summary>
        /// StartWorkflowSession replaces the monitor. Connect passes whichever monitor is current
        /// into the new IOHandler, and the state actions report connect, reconnect and disconnect
        /// milestones to it.
        /// </summary>
        private volatile PerformanceMonitor monitor = new PerformanceMonitor();
        /// <summary>
        /// Set to false on entering S_Idle and to true once a device scan has started successfully.
        /// </summary>
        private volatile bool _inService = false;

        public CommunicationStateMachine(byte[] caPublicKey, SessionAttributes sessionAttributes, AppBluetoothConfig appBluetoothConfig)
        {
            // Builds the states and the Channel, stores the configuration, pushes the CA key to
            // the DeviceManager singleton and subscribes to Bluetooth-state and bond-lost events.
            // No Bluetooth session is started here; StartSession does that.
            Log.Info(LogEnum.S0046);

            S_Idle = new State(nameof(S_Idle), StateAction_Idle);
            S_StartSession = new State(nameof(S_StartSession), StateAction_StartSession);
            S_DiscoverDevice = new State(nameof(S_DiscoverDevice), StateAction_DiscoverDevice);
            S_Connect = new State(nameof(S_Connect), StateAction_Connect);
            S_SecureConnected = new State(nameof(S_SecureConnected), StateAction_SecureConnected);
            S_ReadyForCommands = new State(nameof(S_ReadyForCommands), StateAction_ReadyForCommands);
            S_Reconnect = new State(nameof(S_Reconnect), StateAction_Reconnect);
            S_Disconnect = new State(nameof(S_Disconnect), StateAction_Disconnect);
            S_Disconnected = new State(nameof(S_Disconnected), StateAction_Disconnected);

            Channel = new Channel(this);

            this.sessionAttributes = sessionAttributes;
            this.appBluetoothConfig = appBluetoothConfig;
            // A null key here is only logged by UpdateCaPublicKey, and construction continues.
            UpdateCaPublicKey(caPublicKey);

            // Subscribe to events received from proxy integration framework.
            eventServices.Subscribe<BluetoothStateChangedEvent, bool>(OnBluetoothStatusChangedEvent, ThreadOption.PublisherThread, false);
            // With ThreadOption.PublisherThread, both handlers run on the thread that publishes
            // the event, so their OnEvent calls come from that thread.
            eventServices.Subscribe<BondLostDisconnectEvent>(OnBondLostDisconnectEvent, ThreadOption.PublisherThread, false);
        }

        // IDeviceEntryDelegate

        public void AbortDataReceived(DeviceEntry deviceEntry, CommProxyMsgArgs args)
        {
            Log.Info(LogEnum.S0025, args);
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);

            // The method-group form binds the IOHandler instance that is current when this line
            // runs. The lambdas in DataReceived and FailedToWrite instead read ioHandler when the
            // queue runs them.
            ioQueue.Run(ioHandler.AbortDataReceived);
        }

        public void AgentModeUpdate(DeviceEntry deviceEntry, AgentModeUpdateMsgArgs msgArgs)
        {
            Log.Info(LogEnum.S0026, msgArgs.AgentMode);
            CommProxyStatusLogger.LogCommProxyStatus(msgArgs.Status);
        }

        /// <summary>
        /// Handle RSSI update of bonded associated device
        /// </summary>
        public void AgentRSSIUpdate(DeviceEntry deviceEntry, RssiUpdateMsgArgs rssiUpdateMsgArgs)
        {
            // Only logged. The RSSI value does not affect state.
            Log.Debug(LogEnum.S0003, rssiUpdateMsgArgs.Rssi);
        }

        public void AlertStatusUpdate(DeviceEntry deviceEntry, AlertStatusMsgArgs args)
        {
            // Decodes the alert byte and keeps the result so the next ReadyForCommandsEvent can
            // carry it.
            secureAdvertisedDeviceData = ConvertToAdvertisedDeviceData(args.AlertStatus);
            Log.Info(LogEnum.S0147, secureAdvertisedDeviceData);
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);
        }

        public void Connected(DeviceEntry deviceEntry, BondedMsgArgs bondedMsgArgs)
        {
            Log.Info(LogEnum.S0036, deviceEntry);
            CommProxyStatusLogger.LogCommProxyStatus(bondedMsgArgs.Status);

            // The relationship key is Base64-encoded before it is published. The device's UUID is
            // stored as BleIdentifier so that IsDesiredDevice can later match this device by UUID
            // as well as by serial number.
            var identityRecord = bondedMsgArgs.ImdIdentityRecord;
            var relationshipKey = bondedMsgArgs.RelationshipKey.Base64Encode();
            deviceServices.BleIdentifier = deviceEntry.UUID;
            if (deviceEntry.DimVersion != null)
            {
                deviceServices.DimVersion = deviceEntry.DimVersion;
            }

            var eventArgs = new SecureConnectedArgs(relationshipKey, identityRecord);
            // SecureConnectedEvent is published before E_SecureConnected is raised, so subscribers
            // receive it while the machine is still in S_Connect or S_Reconnect. These are the
            // only states with a registered E_SecureConnected transition.
            eventServices.Publish<SecureConnectedEvent, SecureConnectedArgs>(eventArgs);
            OnEvent(E_SecureConnected);
        }

        public void ConnParamsUpdate(DeviceEntry deviceEntry, ConnectionParamsUpdateMsgArgs args)
        {
            Log.Info(LogEnum.S0038, args.ConnParams);
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);
        }

        public void DataReceived(DeviceEntry deviceEntry, DataReceivedMsgArgs args)
        {
            // A null argument is logged and dropped without reaching the IOHandler.
            if (args == null)
            {
                Log.Debug(LogEnum.S0203);
                return;
            }

            Log.Debug(LogEnum.S0004, args.Data?.Length, args.Status, args.DataTransferStatus);
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);

            // The lambda captures args, so the queued call receives this exact message even if
            // more data arrives before it runs.
            ioQueue.Run(() => ioHandler.DataReceived(args));
        }

        public void DataWritten(DeviceEntry deviceEntry)
        {
            Log.Debug(LogEnum.S0005);
            ioQueue.Run(ioHandler.DataWritten);
        }

        public void Disconnected(DeviceEntry deviceEntry, CommProxyMsgArgs args)
        {
            // On iOS, the background-safe task keeps running until StateAction_Disconnected
            // completes the shared TaskCompletionSource.
            if (ServiceUtil.Get<IConfiguration>().IsiOS)
            {
                // A source is created only when none is pending; a second disconnect before the
                // first finishes shares the pending source, and each task waits on its own copy.
                var source = new TaskCompletionSource<bool>();
                // CompareExchange returns the field's previous value. Null means the new source
                // was installed, and ?? keeps it. A non-null value is the pending source, which
                // replaces the local one, so both background tasks wait on the same task.
                source = Interlocked.CompareExchange(ref disconnectBackgroundSafeTaskCompletionSource, source, null) ?? source;

                ServiceUtil.Get<IBackground>().PerformBackgroundSafeTask((Action)(() =>
                {
                    {
                        Task.WaitAll(source.Task);
                        // Clears the field only if it still holds the source this task waited on,
                        // so a source installed later by another disconnect is not erased.
                        // StateAction_Disconnected normally nulls it first through Exchange.
                        Interlocked.CompareExchange(ref disconnectBackgroundSafeTaskCompletionSource, null, source);
                    }
                }));
            }

            Log.Info(LogEnum.S0039, args.Status);
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);

            // The abort flag is set directly on this thread, before the state machine is told, and
            // is not queued.
            ioHandler.AbortRequested = true;

            // The mapped reason travels as event data through S_Disconnect into S_Disconnected,
            // where it decides between retrying and going idle.
            var disconnectReason = GetDisconnectReasonForStatus(args.Status);

            OnEvent(E_Disconnect, disconnectReason);
        }

        public void FailedToWrite(DeviceEntry deviceEntry, CommProxyMsgArgs args)
        {
            Log.Error(LogEnum.S0075, args.Status);
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);

            ioQueue.Run(() => ioHandler.FailedToWrite(args.Status));
        }

        public void FirmwareAppTypeUpdate(DeviceEntry deviceEntry, FirmwareAppTypeUpdateMsgArgs args)
        {
            Log.Info(LogEnum.S0040, args.FwAppType, args.FwVersion);
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);
        }

        public void PassKeyUpdate(DeviceEntry deviceEntry, PasskeyMsgArgs args)
        {
            Log.Info(LogEnum.S0042, args.Passkey);
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);

            // The passkey string is published for display without being kept here.
            eventServices.Publish<PasskeyEvent, string>(args.Passkey);
        }

        /// <summary>
        /// Handle RSSI update of the device that is currently proxied.
        /// </summary>
        public void ProxyRSSIUpdate(DeviceEntry deviceEntry, RssiUpdateMsgArgs rssiUpdateMsgArgs)
        {
            Log.Debug(LogEnum.S0006, rssiUpdateMsgArgs.Rssi);
        }

        public void Reconnecting(DeviceEntry deviceEntry)
        {
            Log.Verify(LogEnum.S0155);

            // Both flags are set before E_Reconnect so that StateAction_ReadyForCommands, reached
            // after the next secure connect, takes its reconnect path. E_Reconnect is registered
            // only from S_ReadyForCommands.
            IsDisconnected = false;
            IsReconnecting = true;
            OnEvent(E_Reconnect);
        }

        public void RtDataReceived(DeviceEntry deviceEntry, DataReceivedMsgArgs args)
        {
            // Only logged. This data is not passed to the IOHandler.
            Log.Debug(LogEnum.S0007, args);
        }

        // Implementation not yet supported.
        public void FailedToUpdateFirmwareApp(DeviceEntry device, CommProxyMsgArgs msgArgs)
        {
        }

        // Implementation not yet supported.
        public void FwDownloadProgressUpdate(DeviceEntry device, ProgressChangedMsgArgs progressMsgArgs)
        {
        }

        // Implementation not yet supported.
        public void TestDataReceived(DeviceEntry device, DataReceivedMsgArgs dataReceivedMsgArgs)
        {
        }

        public void UpdateFwAppComplete(DeviceEntry deviceEntry)
        {
        }

        // IDeviceManagerDelegate

        public void DeviceFound(DeviceManager deviceManager, DeviceEntryMsgArgs args)
        {
            // A matching device is recorded, given this instance as delegate and announced. A
            // callback with no device and a failing status triggers a disconnect. Any other
            // callback, such as one for a different device, is ignored.
            Log.Debug(LogEnum.S0008, args.DeviceEntry?.SerialNumber, args.DeviceEntry?.UUID, args);
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);

            var discoveredDeviceEntry = args.DeviceEntry;

            if (IsDesiredDevice(discoveredDeviceEntry))
            {
                var now = DateTimeOffset.UtcNow;
                string lastDiscovered = "n/a";
                // A null timestamp, or one not earlier than now, counts as no prior sighting, so
                // the blanking check is skipped and "n/a" is reported.
                if (deviceServices.LastDiscovered is not null && deviceServices.LastDiscovered < now)
                {
                    var timeSinceLastDiscovered = now.Subtract(deviceServices.LastDiscovered.Value);
                    if (timeSinceLastDiscovered < blankingPeriod)
                    {
                        return;
                    }

                    // Truncated to whole seconds: 7.9 s since the last sighting becomes "7".
                    lastDiscovered = ((int)timeSinceLastDiscovered.TotalSeconds).ToString(CultureInfo.InvariantCulture);
                }

                // The timestamp is updated only for sightings that pass the blanking check, so the
                // 5-second window is measured from the last announced sighting.
                deviceServices.LastDiscovered = now;
                AdvertisedDeviceData advertisedDeviceData = ConvertToAdvertisedDeviceData(args.JunoAlertStatus);

                deviceEntry = discoveredDeviceEntry;
                // Setting the delegate routes all later DeviceEntryDelegate callbacks for this
                // entry, such as Connected, DataReceived and Disconnected, to this instance.
                deviceEntry.Delegate = this;

                // Model number and DIM version are copied only while not bonded. Once bonded, the
                // stored values are kept and the bonded scan filters on the stored model number.
                if (!deviceServices.Bonded)
                {
                    if (deviceEntry.ModelNumber != null)
                    {
                        deviceServices.ModelNumber = deviceEntry.ModelNumber;
                    }

                    if (deviceEntry.DimVersion != null)
                    {
                        deviceServices.DimVersion = deviceEntry.DimVersion;
                    }
                }

                Log.Debug(LogEnum.S0146, deviceEntry.SerialNumber, advertisedDeviceData, lastDiscovered);
                // Published on a fire-and-forget task so the DeviceManager callback is not held up
                // by subscribers.
                TaskUtil.FireAndForget(() =>
                {
                    eventServices.Publish<DeviceDiscoveredEvent, DevicedDiscoveredArgs>(new DevicedDiscoveredArgs(advertisedDeviceData, lastDiscovered));
                });
            }
            else if (args.DeviceEntry == null && !args.Status.Equals(CommProxyStatus.GattErrorSuccess))
            {
                // Reached only when there is no device entry and the status is anything but
                // GattErrorSuccess. GattErrorUnknown also logs an error, and Disconnect runs off
                // this thread with the mapped reason.
                if (args.Status == CommProxyStatus.GattErrorUnknown)
                {
                    Log.Error(LogEnum.S0076);
                }
                TaskUtil.FireAndForget(() =>
                {
                    Disconnect(GetDisconnectReasonForStatus(args.Status));
                });

                Log.Verify(LogEnum.S0157);
            }
        }

        public void StateChanged(DeviceManager deviceManager, DeviceManagerStateChangeMsgArgs args)
        {
            Log.Debug(LogEnum.S0009, args, args.Status);
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);

            // Only the move from Scanning to Started wakes StopFindDevices. If the pulse happens
            // when no thread is waiting, it is lost and the waiter returns after its 2-second
            // timeout instead.
            if (DeviceManagerState.Scanning == args.PreviousState && DeviceManagerState.Started == args.CurrentState)
            {
                TaskUtil.FireAndForget(() =>
                {
                    // Wake any thread waiting in StopFindDevices()
                    lock (stopFindDevicesLock)
                    {
                        Monitor.Pulse(stopFindDevicesLock);
                    }
                });
            }
        }

        private bool IsDesiredDevice(DeviceEntry discoveredDeviceEntry)
        {
            // A null entry never matches.
            if (discoveredDeviceEntry == null)
            {
                return false;
            }

            // Matches on serial number or on UUID, each compared case-insensitively with the
            // invariant culture. A stored value that is null skips its test, so with both null
            // nothing matches.
            return 
                (deviceServices.SerialNumber != null && deviceServices.SerialNumber.Equals(discoveredDeviceEntry.SerialNumber, StringComparison.InvariantCultureIgnoreCase))
                || 
                (deviceServices.BleIdentifier != null && deviceServices.BleIdentifier.Equals(discoveredDeviceEntry.UUID, StringComparison.InvariantCultureIgnoreCase));
        }

        // ISocket

        public string Name
        {
            get
            {
                // Fixed name reported through ISocket.
                return "DimSocket";
            }
        }

        public void Write(byte[] data, bool forced)
        {
            // The state is read once, so the check and the exception message use the same value
            // even if the state changes at the same moment.
            var state = CurrentState;
            if (state == S_ReadyForCommands)
            {
                ioHandler.Write(deviceEntry, data);
            }
            else
            {
                throw new WriteFailureException($"Cannot write in current state: {state}");
            }
        }

        public ReadResult Read(int timeout)
        {
            var state = CurrentState;
            if (state == S_ReadyForCommands)
            {
                // The timeout is passed through unchanged to the IOHandler.
                return ioHandler.Read(timeout);
            }
            throw new ReadFailureException($"Cannot read in current state: {state}");
        }

        public ReadResult AbortLastCommand(byte[] abortCommand)
        {
            var state = CurrentState;
            if (state == S_ReadyForCommands)
            {
                // Sends the abort through the current device entry. As with Read and Write, this
                // is refused outside S_ReadyForCommands.
                return ioHandler.AbortLastCommand(deviceEntry, abortCommand);
            }
            throw new AbortLastCommandException($"Cannot abort last command in current state: {state}");
        }

        /// <summary>
        /// The initial state.
        /// 
        /// The event is invoked by the construction of this object. After
        /// this method is complete the state machine begins processing
        /// incoming events.
        /// </summary>
        /// <returns>the initial state</returns>
        protected override State InitialState
        {
            get
            {
                return S_Idle;
            }
        }

        /// <summary>
        /// Register the applicable events for the state machine to listen for.
        /// </summary>
        protected override void AddTransitions()
        {
            // Only these pairs move the machine. For example, S_Idle accepts only E_StartSession,
            // S_Reconnect can leave only through E_SecureConnected or E_Disconnect, and
            // S_Disconnected can go to a new session, back to discovery, or to idle.
            AddTransition(S_Idle, E_StartSession, S_StartSession);
            AddTransition(S_Disconnected, E_StartSession, S_StartSession);
            AddTransition(S_StartSession, E_DiscoverDevice, S_DiscoverDevice);
            AddTransition(S_StartSession, E_Disconnect, S_Disconnect);

            AddTransition(S_DiscoverDevice, E_Disconnect, S_Disconnect);
            AddTransition(S_DiscoverDevice, E_Connect, S_Connect);

            AddTransition(S_Connect, E_SecureConnected, S_SecureConnected);
            AddTransition(S_Connect, E_Disconnect, S_Disconnect);

            AddTransition(S_Reconnect, E_SecureConnected, S_SecureConnected);

            AddTransition(S_SecureConnected, E_ReadyForCommands, S_ReadyForCommands);
            AddTransition(S_SecureConnected, E_Disconnect, S_Disconnect);

            AddTransition(S_ReadyForCommands, E_Reconnect, S_Reconnect);
            AddTransition(S_ReadyForCommands, E_Disconnect, S_Disconnect);

            AddTransition(S_Reconnect, E_Disconnect, S_Disconnect);

            AddTransition(S_Disconnect, E_Disconnected, S_Disconnected);

            AddTransition(S_Disconnected, E_DiscoverDevice, S_DiscoverDevice);
            AddTransition(S_Disconnected, E_Idle, S_Idle);
        }

        public override void Dispose()
        {
            // The base class is disposed first. After that, an active link is still dropped if the
            // DeviceManager reports Connected or SecureToNGQ.
            base.Dispose();

            // Check if any BLE activity.
            if (DeviceManagerState.Connected == DeviceManager.Instance.State ||
                DeviceManagerState.SecureToNGQ == DeviceManager.Instance.State)
            {
                Log.Error(LogEnum.P0463);
                deviceEntry?.Disconnect();
            }
        }

        public IChannel Channel { get; }

        /// <summary>
        /// Returns the current monitor's data. StartWorkflowSession replaces the monitor, so values
        /// collected before that call are no longer reachable here.
        /// </summary>
        public PerformanceData PerformanceData { get { return monitor?.PerformanceData; } }

        public bool InService
        {
            get { return _inService; }
            set { _inService = value; }
        }

        public void StartSession(byte[] caPublicKey, SessionAttributes sessionAttributes, AppBluetoothConfig appBluetoothConfig)
        {
            // If any argument is null, the call is logged and ignored: the stored values stay as
            // they were and no event is raised.
            if (caPublicKey == null || sessionAttributes == null || appBluetoothConfig == null)
            {
                Log.Error(LogEnum.P0361);
                return;
            }

            Log.Info(LogEnum.S0010, sessionAttributes);

            this.sessionAttributes = sessionAttributes;
            this.appBluetoothConfig = appBluetoothConfig;
            UpdateCaPublicKey(caPublicKey);

            // E_StartSession is accepted only from S_Idle or S_Disconnected.
            OnEvent(E_StartSession);
        }

        public void StartWorkflowSession()
        {
            Log.Debug(LogEnum.S0189);
            // A new monitor starts new performance data. Only an IOHandler created by a later
            // Connect receives it.
            monitor = new PerformanceMonitor();
        }

        /// <summary>
        /// Adds event to central controller queue to prep for communications
        /// by opening a modem connection and waiting for a response.
        /// </summary>
        public void ConnectToDevice(ConnectionConfiguration connectionConfiguration)
        {
            // Any scan in progress is stopped first, which can block for up to 2 seconds waiting
            // for the Scanning-to-Started change. E_Connect then carries the configuration as
            // event data and is accepted only from S_DiscoverDevice.
            Log.Debug(LogEnum.S0011);

            if (DeviceManagerState.Scanning == DeviceManager.Instance.State)
            {
                Log.Debug(LogEnum.S0150);
                StopFindDevices();
                Log.Debug(LogEnum.S0151);
            }

            OnEvent(E_Connect, connectionConfiguration);
        }

        /// <summary>
        /// Disconnects from the device.
        /// </summary>
        /// <param name="disconnectReason">the reason why the device was disconnected.</param>
        public void Disconnect(DisconnectReason disconnectReason)
        {
            // The DeviceManager state decides how to disconnect. With a live link and an entry
            // that is connecting, connected, securing or transferring, only the entry is told to
            // disconnect, and the later Disconnected callback drives the state machine. In every
            // other case E_Disconnect is raised here with the caller's reason.
            var state = DeviceManager.Instance.State;
            Log.Info(LogEnum.S0032, disconnectReason, state);

            switch (state)
            {
                case DeviceManagerState.Preconfigured:
                case DeviceManagerState.HardwareUnavailable:
                case DeviceManagerState.Unavailable:
                    break;
                case DeviceManagerState.Scanning:
                    StopFindDevices();
                    break;
                case DeviceManagerState.Connecting:
                case DeviceManagerState.Connected:
                case DeviceManagerState.SecureToNGQ:
                case DeviceManagerState.DataTransferInProgress:
                    if (deviceEntry != null)
                    {
                        Log.Debug(LogEnum.S0110, deviceEntry.ConnectionState);
                        // Example: DeviceManager Connected, entry Connected →
                        // deviceEntry.Disconnect() and return. DeviceManager Connected with
                        // deviceEntry null → break, then E_Disconnect is raised directly.
                        if (DeviceConnectionState.DataTransferInProgress == deviceEntry.ConnectionState ||
                            DeviceConnectionState.Connected == deviceEntry.ConnectionState ||
                            DeviceConnectionState.Connecting == deviceEntry.ConnectionState ||
                            DeviceConnectionState.SecureToNGQ == deviceEntry.ConnectionState
                            )
                        {
                            var commProxyStatus = deviceEntry.Disconnect();
                            Log.Info(LogEnum.S0033, commProxyStatus);
                            CommProxyStatusLogger.LogCommProxyStatus(commProxyStatus);
                            return;
                        }
                    }
                    break;
                case DeviceManagerState.Started:
                    break;
            }

            OnEvent(E_Disconnect, disconnectReason);
        }

        /// <summary>
        /// Requests the bluetooth session to restart.
        /// </summary>
        public void RequestBluetoothSessionRestart()
        {
            // Only sets a flag. The restart happens on the next retry path in
            // StateAction_Disconnected, not immediately.
            Log.Info(LogEnum.P0468);
            restartBluetoothSessionRequested = true;
        }

        /***************************
         * State action handling
         ***************************/

        private void StateAction_Idle(Context context)
        {

            // Mark this instance that is is not inservice
            InService = false;

            // A DisconnectReason in the context means the machine came here through E_Idle from
            // S_Disconnected, and it stays idle. Any other data, including none, starts a new
            // session at once.
            Log.Info(LogEnum.S0050);

            // The Idle state is set when a previous session ends.

            if (context.Data is DisconnectReason disconnectReason)
            {
                Log.Info(LogEnum.S0051, disconnectReason, deviceServices.Bonded);
                return;
            }

            OnEvent(E_StartSession);
        }

        private void StateAction_StartSession(Context context)
        {
            Log.Info(LogEnum.S0052);

            // The delegate is set before the session starts so that DeviceManager callbacks from
            // the start onward reach this instance.
            InitializeDeviceManager();
            CommProxyStatus status = StartBluetoothSession();
            CommProxyStatusLogger.LogCommProxyStatus(status);

            // Only GattErrorNone moves on to discovery. Power-off and the Android location and
            // nearby-permission statuses map to their own disconnect reasons. Every other status
            // becomes CouldNotStartSession, the one reason StateAction_Disconnected retries by
            // starting a new session.
            switch (status)
            {
                case CommProxyStatus.GattErrorNone:
                    startSessionRetryCount = 0;
                    OnEvent(E_DiscoverDevice);
                    return;
                case CommProxyStatus.NotifyBlePowerOff:
                    OnEvent(E_Disconnect, DisconnectReason.BlePoweredOff);
                    return;
                case CommProxyStatus.BleErrorAndroidLocationPermissionNotGranted:
                    OnEvent(E_Disconnect, DisconnectReason.LocationPermissionRequired);
                    return;
                case CommProxyStatus.BleErrorAndroidLocationProviderNotEnabled:
                    OnEvent(E_Disconnect, DisconnectReason.LocationServicesDisabled);
                    return;
                case CommProxyStatus.BleErrorAndroidMissingBluetoothScanPermission:
                    OnEvent(E_Disconnect, DisconnectReason.NearbyPermissionRequired);
                    break;
                case CommProxyStatus.BleErrorAndroidMissingBluetoothConnectPermission:
                    OnEvent(E_Disconnect, DisconnectReason.NearbyPermissionRequired);
                    return;
                default:
                    Log.Error(LogEnum.S0077, status);
                    OnEvent(E_Disconnect, DisconnectReason.CouldNotStartSession);
                    return;
            }
        }

        private void StateAction_DiscoverDevice(Context context)
        {
            Log.Info(LogEnum.S0053);

            // Check if bluetooth discovery already started

            if (DeviceManager.Instance.State != DeviceManagerState.Scanning)
            {
                // If a scan is already running, nothing new is started. The machine then waits in
                // this state for ConnectToDevice or a disconnect.
                Log.Verify(LogEnum.S0158, deviceServices.SerialNumber, deviceServices.ModelNumber, deviceServices.BleIdentifier);

                // The scan has no timeout and filters on the stored serial number and BLE
                // identifier. The model number is added only when bonded.
                var findDevicesSetup = new FindDevicesSetup(
                    DordaTec.ConnectionSetup.NO_TIMEOUT,
                    deviceServices.SerialNumber,
                    deviceServices.Bonded ? deviceServices.ModelNumber : null,
                    deviceServices.BleIdentifier,
                    ScanOptions.None
                    );

                CommProxyStatus status = DeviceManager.Instance.FindDevices(findDevicesSetup);

                Log.Info(LogEnum.S0055, status, DeviceManager.Instance.State);
                CommProxyStatusLogger.LogCommProxyStatus(status);

                if (status == CommProxyStatus.GattErrorNone)
                {
                    // A successful scan start resets the find-device retry count and marks the
                    // instance in service. Any other status disconnects with FindDeviceFailed,
                    // which StateAction_Disconnected may retry.
                    findDeviceRetryCount = 0;
                    InService = true;
                }
                else
                {
                    Log.Error(LogEnum.S0078, status);
                    OnEvent(E_Disconnect, DisconnectReason.FindDeviceFailed);
                }
            }
            else
            {
                Log.Debug(LogEnum.S0180);
            }
        }

        private void StateAction_Connect(Context context)
        {
            // The configuration comes from ConnectToDevice through the E_Connect event data.
            var connectionConfiguration = context.Data as ConnectionConfiguration;
            Log.Info(LogEnum.S0056, connectionConfiguration);

            if (connectionConfiguration.IsValidConfiguration())
            {
                var status = Connect(connectionConfiguration);

                // On success nothing is raised here. The state stays S_Connect until the Connected
                // callback raises E_SecureConnected or Disconnected raises E_Disconnect.
                if (status == CommProxyStatus.GattErrorNone)
                {
                    monitor.OnConnect();
                }
                else if (status == CommProxyStatus.GattErrorDeviceDisconnectedDuringSetup)
                {
                    // When the device dropped during setup, deviceEntry is set to null so the next
                    // DeviceFound must supply a new entry.
                    Log.Info(LogEnum.S0202);

                    // Update device entry because previous one got deallocated by the ble framework.
                    deviceEntry = null;

                    OnEvent(E_DiscoverDevice);
                }
                else
                {
                    OnEvent(E_Disconnect, DisconnectReason.ConnectFailed);
                }
            }
            else
            {
                OnEvent(E_Disconnect, DisconnectReason.ConnectFailed);
            }
        }

        private void StateAction_SecureConnected(Context context)
        {
            Log.Verify(LogEnum.S0160);

            // Only a first connection is reported to the monitor as connected. A reconnect was
            // already recorded by StateAction_Reconnect.
            if (PreviousState != S_Reconnect)
            {
                monitor.OnConnected();
            }

            // Start bulk transactions

            SetAbortRequested(false);
            // The abort flag is cleared first so bulk I/O can run, and then the machine moves
            // straight on to S_ReadyForCommands.
            OnEvent(E_ReadyForCommands);
        }

        private void StateAction_ReadyForCommands(Context context)
        {
            // Check if the previous operation was a reconnect

            if (IsReconnecting)
            {
                // Perform operations needed after reconnection has occurred
                Log.Verify(LogEnum.S0161);

                // Bulk transactions may resume
                SetAbortRequested(false);
                IsReconnecting = false;
                IsDisconnected = false;

                ReconnectedEvent?.SafeInvoke(this);
                eventServices.Publish<ReconnectedEvent>();
            }
            else
            {
                IsReconnecting = false;
                IsDisconnected = false;
            }

            Log.Info(LogEnum.S0058);
            // The published data is whatever AlertStatusUpdate last stored, or null if none
            // arrived since the last disconnect.
            eventServices.Publish<ReadyForCommandsEvent, AdvertisedDeviceData>(secureAdvertisedDeviceData);
        }

        private void StateAction_Reconnect(Context context)
        {
            Log.Verify(LogEnum.S0059);

            // The monitor is told about the reconnect, and the abort flag is set so bulk
            // transactions on the IOHandler stop until the link is secure again.
            monitor.OnReconnecting();

            // Bulk transactions must stop
            SetAbortRequested(true);

            ReconnectingEvent?.SafeInvoke(this);
            eventServices.Publish<ReconnectingEvent>();
        }

        private void StateAction_Disconnect(Context context)
        {
            // The reason defaults to Unknown when the event carries no DisconnectReason. The
            // original context data is passed on to S_Disconnected, which applies the same
            // default.
            var disconnectReason = DisconnectReason.Unknown;
            if (context.Data is DisconnectReason)
            {
                disconnectReason = (DisconnectReason)context.Data;
            }

            Log.Info(LogEnum.S0060, disconnectReason);
            IsReconnecting = false;
            // The flags are updated before DisconnectedEvent is raised, so handlers reading
            // IsDisconnected see true.
            IsDisconnected = true;

            DisconnectedEvent?.SafeInvoke(this);

            OnEvent(E_Disconnected, context.Data);
        }

        private void StateAction_Disconnected(Context context)
        {
            // Decides between an automatic retry and going idle. A retry needs all of these:
            // bonded, Bluetooth on, a reason other than power-off or disabled location services,
            // scan permissions granted, and both retry counters below MaxRetryCount.
            Log.Info(LogEnum.S0061);

            monitor?.OnDisconnected();
            secureAdvertisedDeviceData = null;
            var disconnectReason = DisconnectReason.Unknown;

            if (context.Data is DisconnectReason)
            {
                disconnectReason = (DisconnectReason)context.Data;
            }

            eventServices.Publish<DisconnectedEvent, DisconnectReason>(disconnectReason);

            Log.Verify(LogEnum.S0171, disconnectReason);

            // Example: bonded, Bluetooth on, permissions granted, reason FindDeviceFailed,
            // findDeviceRetryCount 4 → sleep 5 s, count becomes 5, E_DiscoverDevice. If the scan
            // fails again, 5 < 5 is false, so the session ends and E_Idle follows.
            if (deviceServices.Bonded &&
                deviceServices.BluetoothEnabled &&
                !disconnectReason.Equals(DisconnectReason.BlePoweredOff) &&
                !disconnectReason.Equals(DisconnectReason.LocationServicesDisabled) &&
                HasRequiredPermissionsForDeviceScan() &&
                startSessionRetryCount < MaxRetryCount &&
                findDeviceRetryCount < MaxRetryCount
                )
            {
                if (disconnectReason == DisconnectReason.CouldNotStartSession)
                {
                    // Blocks the thread running this state action for 5 seconds before the next
                    // session-start attempt.
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                    startSessionRetryCount++;
                    OnEvent(E_StartSession);
                }
                else
                {
                    // Restart bluetooth session if requested

                    if (restartBluetoothSessionRequested)
                    {
                        // A requested restart takes priority over the FindDeviceFailed back-off
                        // and does not count as a retry. The status returned by
                        // StartBluetoothSession is not checked here.
                        try
                        {
                            Log.Info(LogEnum.P0469);
                            EndBluetoothSession();
                            StartBluetoothSession();
                        }
                        finally
                        {
                            restartBluetoothSessionRequested = false;
                        }
                    }
                    else if (disconnectReason.Equals(DisconnectReason.FindDeviceFailed))
                    {
                        // Waits 5 seconds before scanning again, and first disconnects the old
                        // entry unless the DeviceManager is back in Started.
                        Thread.Sleep(TimeSpan.FromSeconds(5));

                        if (DeviceManager.Instance.State != DeviceManagerState.Started)
                        {
                            deviceEntry?.Disconnect();
                        }

                        findDeviceRetryCount++;
                    }

                    OnEvent(E_DiscoverDevice);
                }
            }
            else
            {
                // Ending the session and passing the reason with E_Idle keeps StateAction_Idle
                // from starting a new session automatically.
                EndBluetoothSession();

                OnEvent(E_Idle, disconnectReason);
            }

            if (ServiceUtil.Get<IConfiguration>().IsiOS)
            {
                // Completes any pending iOS source, which releases the background-safe tasks
                // started in Disconnected. Exchange also clears the field so the next disconnect
                // creates a new source.
                Interlocked.Exchange(ref disconnectBackgroundSafeTaskCompletionSource, null)?.TrySetResult(true);
            }
        }

        /***************************
         * Event handling
         ***************************/

        private void OnBondLostDisconnectEvent()
        {
            // Raised whatever the current state is. It takes effect only in states that register
            // E_Disconnect.
            OnEvent(E_Disconnect, DisconnectReason.BondLost);
        }

        private void OnBluetoothStatusChangedEvent(bool bluetoothEnabled)
        {
            if (bluetoothEnabled)
            {
                Log.Info(LogEnum.S0153);
            }
            else
            {
                Log.Info(LogEnum.S0154);
            }

            // Losing Bluetooth is handled here only while scanning. In any other state this
            // handler only logs.
            if (!bluetoothEnabled && CurrentState == S_DiscoverDevice)
            {
                OnEvent(E_Disconnect, DisconnectReason.BlePoweredOff);
            }
        }

        /***************************
         * Bluetooth handling
         ***************************/

        /// <summary>
        /// Initializes device manager before starting session.
        /// </summary>
        private void InitializeDeviceManager()
        {
            Log.Info(LogEnum.S0062);
            // Registers this instance to receive DeviceFound and StateChanged.
            DeviceManager.Instance.Delegate = this;
        }

        /// <summary>
        /// Start bluetooth session
        /// </summary>
        private CommProxyStatus StartBluetoothSession()
        {
            // Check if bluetooth session already started

            if (DeviceManager.Instance.State != DeviceManagerState.Preconfigured)
            {
                // Any state other than Preconfigured counts as an already running session and
                // returns success without applying the session attributes again.
                Log.Info(LogEnum.S0063);
                return CommProxyStatus.GattErrorNone;
            }

            // Attributes are applied before StartSession, so values passed to StartSession take
            // effect only when a new Bluetooth session is started from Preconfigured.
            UpdateConnectionParameters();
            Log.Verify(LogEnum.S0162);

            CommProxyStatus status = DeviceManager.Instance.StartSession();

            Log.Debug(LogEnum.S0012, status);
            CommProxyStatusLogger.LogCommProxyStatus(status);

            if (status == CommProxyStatus.GattErrorNone)
            {
                Log.Verify(LogEnum.S0163);
            }
            else
            {
                Log.Verify(LogEnum.S0164);
            }

            return status;
        }

        /// <summary>
        /// Update CA public key on the bluetooth session.
        /// </summary>
        private void UpdateCaPublicKey(byte[] caPublicKey)
        {
            // A null key is logged and the key already set on the DeviceManager is left unchanged.
            if (caPublicKey != null)
            {
                DeviceManager.Instance.SetSessionAttribute(SessionAttribute.CaPublicKey, caPublicKey);
            }
            else
            {
                Log.Error(LogEnum.C1153);
            }
        }

        private void UpdateConnectionParameters()
        {
            // With no sessionAttributes, none of the values are pushed and the DeviceManager keeps
            // its current values.
            if (sessionAttributes != null)
            {
                SetSessionAttribute(SessionAttribute.ConnectRetryDelayTime, sessionAttributes.ConnectRetryTimeout);
                SetSessionAttribute(SessionAttribute.DeviceSupervisionTimeoutDelay, sessionAttributes.SupervisionTimeoutDelay);
                SetSessionAttribute(SessionAttribute.InterConnRetryTime, sessionAttributes.InterConnectRetryTimeout);
                SetSessionAttribute(SessionAttribute.LowBatterySupervisionTimeout, sessionAttributes.LowBattSupervisionTimeout);
                SetSessionAttribute(SessionAttribute.LowBatteryLatency, sessionAttributes.LowBattLatency);
                SetSessionAttribute(SessionAttribute.LowBatteryMaxConnInterval, sessionAttributes.LowBattMaxInterval);
                SetSessionAttribute(SessionAttribute.LowBatteryMinConnInterval, sessionAttributes.LowBattMinInterval);
                SetSessionAttribute(SessionAttribute.SupervisionTimeout, sessionAttributes.NormalSupervisionTimeout);
                SetSessionAttribute(SessionAttribute.SlaveLatency, sessionAttributes.NormalLatency);
                SetSessionAttribute(SessionAttribute.MaxConnInterval, sessionAttributes.NormalMaxInterval);
                SetSessionAttribute(SessionAttribute.MinConnInterval, sessionAttributes.NormalMinInterval);
                SetSessionAttribute(SessionAttribute.AttMtu, sessionAttributes.AttMtu);
                SetSessionAttribute(SessionAttribute.FindDevicesRetryTimeout, sessionAttributes.FindDevicesRetryTimeout);
                SetSessionAttribute(SessionAttribute.LinkEncryptionYieldTimeout, sessionAttributes.LinkEncryptionYieldTimeout);
            }
        }

        private void SetSessionAttribute(SessionAttribute sessionAttribute, int value)
        {
            // -1 means "leave unchanged". Example: an AttMtu of -1 is only logged at debug level,
            // while 185 is set and logged.
            if (value != -1)
            {
                DeviceManager.Instance.SetSessionAttribute(sessionAttribute, value);
                LogSessionAttribute(sessionAttribute, value);
            }
            else
            {
                Log.Debug(LogEnum.S0182, sessionAttribute.ToString());
            }
        }

        private void LogSessionAttribute(SessionAttribute sessionAttribute, object value)
        {
            Log.Debug(LogEnum.S0181, sessionAttribute.ToString(), value);
        }

        /// <summary>
        /// End bluetooth session
        /// </summary>
        private void EndBluetoothSession()
        {
            // Scanning is stopped first, which can block for up to 2 seconds. The session is ended
            // only if the DeviceManager has left Preconfigured.
            StopFindDevices();

            // Check if bluetooth session already ended.
            if (DeviceManager.Instance.State != DeviceManagerState.Preconfigured)
            {
                CommProxyStatus status = DeviceManager.Instance.EndSession();
                Log.Info(LogEnum.S0064, status);
                CommProxyStatusLogger.LogCommProxyStatus(status);
                Log.Verify(LogEnum.S0165);
            }
        }

        private CommProxyStatus Connect(ConnectionConfiguration connectionConfiguration)
        {
            // A new IOHandler is created before connecting, so data callbacks for this link never
            // reach a handler from an earlier connection.
            ioHandler = new IOHandler(monitor, appBluetoothConfig);
            Log.Info(LogEnum.S0065, connectionConfiguration.ConnectionDuration == ConnectionConfiguration.NoTimeout ? "No Timeout" : connectionConfiguration.ConnectionDuration.ToString(CultureInfo.InvariantCulture));

            CommProxyStatus status = CommProxyStatus.GattErrorUnknown;
            CommProxyStatusLogger.LogCommProxyStatus(status);

            NGQConnectionSetup connectionSetup;
            // Both branches use the Bonded role. A bonding configuration supplies bond credentials
            // and a private key, and any other configuration supplies the relationship key.
            if (connectionConfiguration.IsBondingConfiguration())
            {
                Log.Verify(LogEnum.S0159);

                connectionSetup = new NGQConnectionSetup(
                    ExternalApplicationRoleType.Bonded,
                    connectionConfiguration.ConnectionDuration,
                    connectionConfiguration.ReconnectTimeout,
                    connectionConfiguration.PublicIdentityRecord,
                    connectionConfiguration.BondCredentials,
                    connectionConfiguration.PrivateKey
                    );
            }
            else
            {
                connectionSetup = new NGQConnectionSetup(
                    ExternalApplicationRoleType.Bonded,
                    connectionConfiguration.ConnectionDuration,
                    connectionConfiguration.ReconnectTimeout,
                    connectionConfiguration.PublicIdentityRecord,
                    connectionConfiguration.RelationshipKey
                    );
            }


            Log.Info(LogEnum.S0066, connectionSetup);

            // Returns the DeviceEntry's status unchanged. StateAction_Connect decides what each
            // status means.
            status = deviceEntry.Connect(connectionSetup);

            Log.Info(LogEnum.S0067, status);
            CommProxyStatusLogger.LogCommProxyStatus(status);
            return status;
        }

        /***************************
         * Utilities
         ***************************/

        /// <summary>
        /// Sets the value of the flag indicating an abort of the
        /// session as to whether an abort has been requested.
        /// </summary>
        /// <param name="abortRequested">
        ///            set <code>true</code> if an abort is requested; set
        ///            <code>false</code> otherwise
        /// </param>
        private void SetAbortRequested(bool abortRequested)
        {
            // Changes the flag on the IOHandler that is current at the time of the call.
            Log.Debug(LogEnum.S0013, abortRequested);
            ioHandler.AbortRequested = abortRequested;
        }

        /// <summary>
        /// Converts alert byte received either in secure advertisement or
        /// SecState characteristic to AdvertisedDeviceData that upper layers
        /// expect in ReadyForCommands event and DeviceDiscovered event.
        /// </summary>
        private AdvertisedDeviceData ConvertToAdvertisedDeviceData(byte alertByte)
        {
            // Passes the raw byte plus five bit tests, in argument order bits 6, 7, 4, 5 and 0.
            // Example: 0x51 (bits 6, 4 and 0 set) gives 81, true, false, true, false, true.
            return new AdvertisedDeviceData(
                alertByte,
                (alertByte & (1 << 6)) != 0,
                (alertByte & (1 << 7)) != 0,
                (alertByte & (1 << 4)) != 0,
                (alertByte & (1 << 5)) != 0,
                (alertByte & 1) != 0
            );
        }

        /// <summary>
        /// Any status not listed maps to Unknown and is logged. GattErrorUnknown depends on bond
        /// status and the current state: unbonded → PasskeyEntryTimeout, in S_Reconnect →
        /// Interrupted, in S_Connect → ConnectFailed, otherwise Unknown. The state is read when
        /// this runs, before the E_Disconnect it feeds is raised.
        /// </summary>
        private DisconnectReason GetDisconnectReasonForStatus(CommProxyStatus status)
        {
            DisconnectReason disconnectReason = DisconnectReason.Unknown;

            CommProxyStatusLogger.LogCommProxyStatus(status);

            switch (status)
            {
                case CommProxyStatus.GattErrorBondingNotSupported:
                    Log.Info(LogEnum.C0729);
                    disconnectReason = DisconnectReason.BleStackIssue;
                    break;
                case CommProxyStatus.GattErrorConnectionCongested:
                    Log.Info(LogEnum.C0736);
                    disconnectReason = DisconnectReason.BleStackIssue;
                    break;
                case CommProxyStatus.GattErrorSuccess: // gatt error 0x00 means remote initiated disconnect
                    disconnectReason = DisconnectReason.Normal;
                    break;
                case CommProxyStatus.GattErrorUnknown:
                    if (!deviceServices.Bonded)
                    {
                        // MM-27873 A non-bonded device may disconnect without receiving the passkey for the following reasons:
                        //   1. We don't get the passkey notification from the host app
                        //   2. We cannot write the passkey result to the device (WaitForWriteToComplete() failed/throws TimeoutException)
                        //   3. The device doesn't receive the passkey result response
                        //   4. The first LCP_SECURITY_REQUEST has expired
                        disconnectReason = DisconnectReason.PasskeyEntryTimeout;
                    }
                    else if (CurrentState.Equals(S_Reconnect))
                    {
                        disconnectReason = DisconnectReason.Interrupted;
                    }
                    else if (CurrentState.Equals(S_Connect))
                    {
                        disconnectReason = DisconnectReason.ConnectFailed;
                    }
                    else
                    {
                        Log.Info(LogEnum.C0737, status);
                    }
                    break;
                case CommProxyStatus.GattErrorConnectionRestoreRequired: // On cancel/stop creating Circle of Trust (Reloop)
                case CommProxyStatus.BondErrorInterrupted:
                    disconnectReason = DisconnectReason.Interrupted;
                    break;
                case CommProxyStatus.GattErrorNotificationFailed: // bonded device supervision timeout expires (6 sec) ios sends disconnect event (not reconnecting event)
                case CommProxyStatus.IgnoredErrorAndroidSupervisionTimeout:
                    Log.Verify(LogEnum.S0166);
                    disconnectReason = DisconnectReason.IdleTimeout;
                    break;
                case CommProxyStatus.GattErrorInsufficientAuthentication:
                case CommProxyStatus.GattErrorInsufficientAuthorization:
                case CommProxyStatus.BondErrorAndroidAuthorizationFailed:
                    disconnectReason = DisconnectReason.AuthorizationError;
                    break;
                case CommProxyStatus.NotifyBlePowerOff:
                    disconnectReason = DisconnectReason.BlePoweredOff;
                    break;
                case CommProxyStatus.BondErrorMissingBondCredential:
                    disconnectReason = DisconnectReason.MissingBondCredential;
                    break;
                case CommProxyStatus.BondErrorStaleBondReceived:
                    disconnectReason = DisconnectReason.StaleBond;
                    break;
                case CommProxyStatus.BondErrorCancelled:
                    disconnectReason = DisconnectReason.PairingCancelled;
                    break;
                case CommProxyStatus.BondErrorExpiredCredentialError:
                case CommProxyStatus.IgnoredErrorAndroidExpiredBondCredentials:
                    Log.Verify(LogEnum.S0167);
                    disconnectReason = DisconnectReason.ExpiredBondCredentials;
                    break;
                case CommProxyStatus.BondErrorCredentialError:
                case CommProxyStatus.BondErrorSignatureError:
                case CommProxyStatus.BondErrorIdentityKeyError:
                case CommProxyStatus.IgnoredErrorAndroidBondCredentialsError:
                    Log.Verify(LogEnum.S0167);
                    disconnectReason = DisconnectReason.InvalidBondCredentials;
                    break;
                case CommProxyStatus.BondErrorAndroidPairedInvalidKey:
                    disconnectReason = DisconnectReason.RelationshipExpired;
                    break;
                case CommProxyStatus.BleErrorPoweredOff:
                    // BleErrorPoweredOff becomes BlePoweredOff only when the device service
                    // reports Bluetooth disabled. That reason stops StateAction_Disconnected from
                    // retrying.
                    if (!deviceServices.BluetoothEnabled)
                    {
                        disconnectReason = DisconnectReason.BlePoweredOff;
                    }
                    else
                    {
                        // The power wasn't turned off; treated like any unhandled status.
                        Log.Info(LogEnum.C0737, status);
                    }
                    break;
                default:
                    Log.Info(LogEnum.C0737, status);
                    break;
            }

            return disconnectReason;
        }

        /// <summary>
        /// Stops scanning for devices.
        /// </summary>
        private void StopFindDevices()
        {
            // Does nothing unless scanning. Otherwise it asks the DeviceManager to stop and waits
            // up to 2 seconds for StateChanged to report the move from Scanning to Started.
            if (DeviceManager.Instance.State == DeviceManagerState.Scanning)
            {
                Log.Debug(LogEnum.S0186);

                // This seems to be necessary - at least on Android - to ensure the state is transitioned to started so that
                // a new device discovery can be successfully initiated.

                CommProxyStatusLogger.LogCommProxyStatus(DeviceManager.Instance.StopFindDevices());

                Log.Debug(LogEnum.S0187);

                lock (stopFindDevicesLock)
                {
                    // Monitor.Wait releases the lock while waiting and returns true when pulsed or
                    // false after 2 seconds, so the logged value is true only when the wait timed
                    // out.
                    var timeout = Monitor.Wait(stopFindDevicesLock, TimeSpan.FromSeconds(2));
                    Log.Debug(LogEnum.S0188, !timeout);
                }
            }
        }

        /// <summary>
        /// Returns whether required location services and permissions for bluetooth scanning are enabled.
        /// </summary>
        private bool HasRequiredPermissionsForDeviceScan()
        {
            // On Android 12 or later the Bluetooth permission decides the result, and on anything
            // else location services must be enabled. Only one of the two checks applies.
            var configuration = ServiceUtil.Get<IConfiguration>();
            var deviceServices = ServiceUtil.Get<IDevice>();
            var permissions = ServiceUtil.Get<IPermissions>();

            return (permissions.IsAndroid12OrGreater && deviceServices.HasBluetoothPermission)
                   ||
                   (!permissions.IsAndroid12OrGreater && configuration.IsLocationServicesEnabled);
        }
    }
}

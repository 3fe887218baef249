/*
 * Drives a BLE connection to one device through nine states whose actions call the library's
 * DeviceManager and DeviceEntry, while the library's callbacks, handled in the partials, feed
 * events back through OnEvent. The normal path runs Idle, StartSession, DiscoverDevice, Connect,
 * SecureConnected, ReadyForCommands; most states leave through E_Disconnect to Disconnect and
 * Disconnected, which either scans again or ends the session and goes Idle. Write, Read and
 * AbortLastCommand pass through to the IOHandler that Connect creates, and only in
 * S_ReadyForCommands. The CA public key and connection parameters are set on the DeviceManager
 * before its session starts, and deviceEntry must be set by DeviceFound before Connect runs.
 */
namespace Cytebex.Services.IMD.Communication
{
    using Cytebex.Services.IMD.Data;
    using Cytebex.Services.Platform.Background;
    using Cytebex.Services.Platform.Common.Extensions;
    using Cytebex.Services.Platform.Event;
    using Cytebex.Services.Platform.Logging;
    using DordaTec;
    using System;
    using System.Globalization;
    using System.Text;
    using Org.BouncyCastle.X509;
    using Org.BouncyCastle.Crypto.Parameters;
    using System.Threading;
    using System.Threading.Tasks;
    using Cytebex.Services.Workflow.Exceptions;
    using Platform.Common.ServiceLocator;
    using Platform.Common.StateMachine;
    using Platform.Configuration;
    using Platform.Permissions;
    using Workflow.Communication;

    public partial class CommunicationStateMachine : BaseStateMachine, ISocket, ICommunicationStateMachine
    {
        private readonly ISerializedTaskQueue ioQueue = new SerializedTaskQueue("IoQueue"); // IO-related events from SDK need to be extracted from threads in SDK to avoid any cases of SDK hanging
        /// <summary>
        /// ReconnectingEvent, ReconnectedEvent and DisconnectedEvent are raised from
        /// StateAction_Reconnect, StateAction_ReadyForCommands (only after a reconnect) and
        /// StateAction_Disconnect, next to matching eventServices publications.
        /// </summary>
        public event EventHandler ReconnectingEvent;
        public event EventHandler ReconnectedEvent;
        public event EventHandler DisconnectedEvent;

        /// <summary>
        /// Replaced by each Connect; volatile so callbacks and queued work that read it get the
        /// latest handler without a lock.
        /// </summary>
        private volatile IOHandler ioHandler;
        private volatile BleConfigParams bleConfigParams;
        /// <summary>
        /// Set by DeviceFound to the latest matching entry; Connect, Write, AbortLastCommand and
        /// Disconnect act on whatever entry is here at call time.
        /// </summary>
        private volatile DeviceEntry deviceEntry;
        /// <summary>
        /// Non-null only between an iOS Disconnected callback and StateAction_Disconnected
        /// completing the source.
        /// </summary>
        private volatile TaskCompletionSource<bool> disconnectBackgroundSafeTaskCompletionSource = null;
        /// <summary>
        /// Monitor object pairing StopFindDevices, which waits on it, with StateChanged, which
        /// pulses it.
        /// </summary>
        private readonly object stopFindDevicesLock = new object();
        /// <summary>
        /// Guards only _isReconnecting and _isDisconnected, through their properties.
        /// </summary>
        private readonly object stateLock = new object();
        private readonly IDevice deviceServices = ServiceUtil.Get<IDevice>();
        private readonly IEvent eventServices = ServiceUtil.Get<IEvent>();
        private bool _isReconnecting = false;
        private bool _isDisconnected = false;
        /// <summary>
        /// StartWorkflowSession replaces this; an IOHandler keeps the monitor that was current when
        /// Connect created it.
        /// </summary>
        private volatile PerformanceMonitor monitor = new PerformanceMonitor();
        private volatile AdvertisedDeviceData secureAdvertisedDeviceData;
        /// <summary>
        /// Set true once a scan starts successfully and false again on entering S_Idle; it is also
        /// publicly settable.
        /// </summary>
        private volatile bool _inService = false;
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
        /// Event names are strings equal to their constant names, e.g. E_Connect is "E_Connect".
        /// </summary>
        private const string E_Idle = nameof(E_Idle);
        private const string E_StartSession = nameof(E_StartSession);
        private const string E_DiscoverDevice = nameof(E_DiscoverDevice);
        private const string E_Connect = nameof(E_Connect);
        private const string E_SecureConnected = nameof(E_SecureConnected);
        private const string E_ReadyForCommands = nameof(E_ReadyForCommands);
        private const string E_Reconnect = nameof(E_Reconnect);
        private const string E_Disconnect = nameof(E_Disconnect);
        private const string E_Disconnected = nameof(E_Disconnected);

        public CommunicationStateMachine(string caPublicKeyPem, BleConfigParams bleConfigParams)
        {
            Log.Info(LogEnum.BLE_Comm, null, nameof(CommunicationStateMachine));

            S_Idle = new State(nameof(S_Idle), StateAction_Idle);
            S_StartSession = new State(nameof(S_StartSession), StateAction_StartSession);
            S_DiscoverDevice = new State(nameof(S_DiscoverDevice), StateAction_DiscoverDevice);
            S_Connect = new State(nameof(S_Connect), StateAction_Connect);
            S_SecureConnected = new State(nameof(S_SecureConnected), StateAction_SecureConnected);
            S_ReadyForCommands = new State(nameof(S_ReadyForCommands), StateAction_ReadyForCommands);
            S_Reconnect = new State(nameof(S_Reconnect), StateAction_Reconnect);
            S_Disconnect = new State(nameof(S_Disconnect), StateAction_Disconnect);
            S_Disconnected = new State(nameof(S_Disconnected), StateAction_Disconnected);

            // The channel is created once with this instance and exposed through the read-only
            // Channel property.
            Channel = new Cytebex.Services.Workflow.Communication.Channel(this);
            this.bleConfigParams = bleConfigParams;
            // The CA key is pushed to the DeviceManager singleton here and again in StartSession;
            // a null or empty PEM leaves the previous key.
            UpdateCaPublicKey(caPublicKeyPem);

            // Bluetooth on/off changes arrive through eventServices; only a switch-off during
            // S_DiscoverDevice has an effect.
            eventServices.Subscribe<BluetoothStateChangedEvent, bool>(OnBluetoothStatusChangedEvent);
        }

        /// <summary>
        /// The action of this state starts a session when entered without a DisconnectReason.
        /// </summary>
        protected override State InitialState => S_Idle;
        #region Transitions

        /// <summary>
        /// Normal path: Idle, StartSession, DiscoverDevice, Connect, SecureConnected,
        /// ReadyForCommands; a reconnect goes from ReadyForCommands to Reconnect and back through
        /// SecureConnected. Every state from StartSession to Reconnect has an E_Disconnect edge to
        /// S_Disconnect, whose action always moves on to S_Disconnected; from there
        /// E_DiscoverDevice rescans, E_Idle rests and E_StartSession restarts.
        /// </summary>
        protected override void AddTransitions()
        {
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

        #endregion

        /// <summary>
        /// Explicit interface member that forwards to BaseStateMachine.Execute with the same data.
        /// </summary>
        void ICommunicationStateMachine.Execute(object data = null) => base.Execute(data);

        #region IChannel

        public IChannel Channel { get; }

        #endregion

        #region IDevice

        public void Write(byte[] data, bool forced)
        {
            // CurrentState is read once into a local so the check and the exception message use
            // the same state; any state but S_ReadyForCommands, e.g. S_Reconnect, throws
            // WriteFailureException.
            var currentState = CurrentState;
            if (currentState == S_ReadyForCommands)
            {
                ioHandler.Write(deviceEntry, data);
            }
            else
            {
                throw new WriteFailureException($"Cannot write in current state: {currentState}");
            }
        }

        public ReadResult Read(int timeout)
        {
            // Same guard as Write; the timeout goes unchanged to IOHandler.Read, which produces
            // the result.
            var currentState = CurrentState;
            if (currentState == S_ReadyForCommands)
            {
                return ioHandler.Read(timeout);
            }
            else
                throw new ReadFailureException($"Cannot read in current state: {currentState}");
        }

        public ReadResult AbortLastCommand(byte[] abortCommand)
        {
            // Same guard; the abort command bytes go to the current ioHandler together with
            // deviceEntry.
            var currentState = CurrentState;
            if (currentState == S_ReadyForCommands)
            {
                return ioHandler.AbortLastCommand(deviceEntry, abortCommand);
            }
            else
                throw new AbortLastCommandException($"Cannot abort last command in current state: {currentState}");
        }

        public PerformanceData PerformanceData => monitor?.PerformanceData;
        public string Name => "DimSocket";

        #endregion

        #region IConnection

        public bool InService
        {
            get => _inService;
            set => _inService = value;
        }

        /// <summary>
        /// Parameters and key are stored before E_StartSession so StateAction_StartSession sends
        /// them in UpdateConnectionParameters; E_StartSession is registered only from S_Idle and
        /// S_Disconnected.
        /// </summary>
        public void StartSession(string caPublicKeyPem, BleConfigParams bleConfigParams)
        {
            Log.Info(LogEnum.BLE_Comm, null, nameof(StartSession), args: bleConfigParams);
            this.bleConfigParams = bleConfigParams;
            UpdateCaPublicKey(caPublicKeyPem);
            OnEvent(E_StartSession);
        }

        public void StartWorkflowSession()
        {
            Log.Debug(LogEnum.BLE_Comm, null, nameof(StartWorkflowSession));
            // A fresh monitor is used only by an IOHandler created by a later Connect.
            monitor = new PerformanceMonitor();
        }

        public void ConnectToDevice(ConnectionConfiguration connectionConfiguration)
        {
            Log.Debug(LogEnum.BLE_Comm, null, nameof(ConnectToDevice));
            // Stop finding device if we are currently in-process of discovery
            if (DeviceManager.Instance.State == DeviceManagerState.DeviceSearch)
            {
                Log.Debug(LogEnum.BLE_Comm, null, nameof(ConnectToDevice));
                // StopFindDevices can block up to 2 seconds waiting for the manager to report
                // Idle.
                StopFindDevices();
                Log.Debug(LogEnum.BLE_Comm, null, nameof(ConnectToDevice));
            }
            // The configuration travels as context data to StateAction_Connect; E_Connect is
            // registered only from S_DiscoverDevice.
            OnEvent(E_Connect, connectionConfiguration);
        }
        public void Disconnect(DisconnectReason disconnectReason)
        {
            // When the manager reports an active connection and the entry is in one of the listed
            // connection states, the entry's Disconnect is called and the method returns without
            // raising E_Disconnect; the machine then moves when the Disconnected callback arrives,
            // with a reason mapped from that callback's status rather than disconnectReason. Every
            // other path raises E_Disconnect here with disconnectReason, e.g. Idle or Init goes
            // straight to OnEvent.
            var deviceManagerState = DeviceManager.Instance.State;

            Log.Info(LogEnum.BLE_Comm, null, nameof(Disconnect), args: new object[] { disconnectReason, deviceManagerState });

            switch (deviceManagerState)
            {
                // We are not sure what state CytebexBleSdk is actually in
                case DeviceManagerState.Invalid:
                    break;
                // No point is calling into the deviceEntry
                case DeviceManagerState.Idle:
                case DeviceManagerState.Init:
                    break;
                case DeviceManagerState.DeviceSearch:
                    // Scanning is stopped, waiting up to 2 seconds, before falling through to
                    // E_Disconnect.
                    StopFindDevices();
                    break;

                case DeviceManagerState.Connecting:
                case DeviceManagerState.SecureConnected:
                case DeviceManagerState.NonSecureConnected:
                case DeviceManagerState.Reconnecting:
                    // A null entry, or one in any other connection state, falls through to
                    // E_Disconnect.
                    if (deviceEntry != null)
                    {
                        Log.Debug(LogEnum.BLE_Comm, null, nameof(Disconnect), args: deviceEntry.ConnectionState);
                        if (deviceEntry.ConnectionState is DeviceConnectionState.SecureConnected or DeviceConnectionState.NonSecureConnected or DeviceConnectionState.Connecting or DeviceConnectionState.Disconnecting or DeviceConnectionState.Reconnecting)
                        {
                            var disconnectionStatus = deviceEntry.Disconnect();
                            Log.Info(LogEnum.BLE_Comm, null, nameof(Disconnect), args: disconnectionStatus);
                            CommProxyStatusLogger.LogCommProxyStatus(disconnectionStatus);
                            return;
                        }
                        else
                        {
                            break;
                        }
                    }
                    break;
                case DeviceManagerState.Disconnecting:
                    break;
            }

            // Also reached for any DeviceManagerState value the switch does not list.
            OnEvent(E_Disconnect, disconnectReason);
        }

        #endregion

        #region StateAction

        private void StateAction_Idle(Context context)
        {
            // Cleared on every entry to S_Idle.
            InService = false;
            Log.Info(LogEnum.BLE_Comm, null, nameof(StateAction_Idle));
            // Coming from S_Disconnected the data is always a DisconnectReason, so the machine
            // stays idle until StartSession is called; entered without one, it raises
            // E_StartSession at once.
            if (context.Data is DisconnectReason disconnectReason)
            {
                Log.Info(LogEnum.BLE_Comm, null, nameof(StateAction_Idle), args: new object[] { disconnectReason, deviceServices.Bonded });
            }
            else
            {
                OnEvent(E_StartSession);
            }
        }

        private void StateAction_StartSession(Context context)
        {
            Log.Info(LogEnum.BLE_Comm, null, nameof(StateAction_StartSession));

            // The delegate is reassigned on every session start so DeviceManager callbacks reach
            // this instance.
            InitializeDeviceManager();

            // Returns Success without calling StartSession when the manager is past Init, so a
            // restarted session goes straight to discovery.
            var status = StartBluetoothSession();
            CommProxyStatusLogger.LogCommProxyStatus(status);
            switch (status)
            {
                case CommProxyStatus.Success:
                    OnEvent(E_DiscoverDevice);
                    break;

                // Each known failure maps to its own reason; both Bluetooth connect and scan
                // permission failures map to NearbyPermissionRequired, and any other status to
                // CouldNotStartSession.
                case CommProxyStatus.BlePowerOff:
                    OnEvent(E_Disconnect, DisconnectReason.BlePoweredOff);
                    break;
                case CommProxyStatus.LocationPermissionRequired:
                    OnEvent(E_Disconnect, DisconnectReason.LocationPermissionRequired);
                    break;
                case CommProxyStatus.LocationServicesDisabled:
                    OnEvent(E_Disconnect, DisconnectReason.LocationServicesDisabled);
                    break;
                case CommProxyStatus.BluetoothConnectPermissionRequired:
                    OnEvent(E_Disconnect, DisconnectReason.NearbyPermissionRequired);
                    break;
                case CommProxyStatus.BluetoothScanPermissionRequired:
                    OnEvent(E_Disconnect, DisconnectReason.NearbyPermissionRequired);
                    break;
                default:
                    Log.Error(LogEnum.BLE_Comm, null, nameof(StateAction_StartSession), args: status);
                    OnEvent(E_Disconnect, DisconnectReason.CouldNotStartSession);
                    break;
            }
        }

        private void StateAction_DiscoverDevice(Context context)
        {
            Log.Info(LogEnum.BLE_Comm, null, nameof(StateAction_DiscoverDevice));
            // Re-entering S_DiscoverDevice, e.g. from S_Disconnected, while the manager is still
            // searching leaves the running scan alone.
            if (DeviceManager.Instance.State != DeviceManagerState.DeviceSearch)
            {
                Log.Verify(LogEnum.BLE_Comm, null, nameof(StateAction_DiscoverDevice), args: new object[] { deviceServices.SerialNumber, deviceServices.ModelNumber, deviceServices.BleIdentifier });
                // No timeout and continuous scanning, filtered by the stored serial number and BLE
                // identifier; the model number is passed only for a bonded device and null
                // otherwise.
                var findDevicesSetup = new FindDevicesSetup(ConnectionSetup.NO_TIMEOUT, deviceServices.SerialNumber, deviceServices.Bonded ? deviceServices.ModelNumber : null, deviceServices.BleIdentifier, ScanOptions.CONTINOUS_SCAN);
                var status = DeviceManager.Instance.FindDevices(findDevicesSetup);
                Log.Info(LogEnum.BLE_Comm, null, nameof(StateAction_DiscoverDevice), args: new object[] { status, DeviceManager.Instance.State });
                CommProxyStatusLogger.LogCommProxyStatus(status);

                if (status == CommProxyStatus.Success)
                {
                    InService = true;
                }
                else
                {
                    Log.Error(LogEnum.BLE_Comm, null, nameof(StateAction_DiscoverDevice), args: status);
                    // A failed scan start ends in S_Disconnected with FindDeviceFailed, where a
                    // bonded device waits 5 seconds before scanning again.
                    OnEvent(E_Disconnect, DisconnectReason.FindDeviceFailed);
                }
            }
            else
            {
                Log.Debug(LogEnum.BLE_Comm, null, nameof(StateAction_DiscoverDevice));
            }
        }

        private void StateAction_Connect(Context context)
        {
            var connectionConfiguration = context.Data as ConnectionConfiguration;
            Log.Info(LogEnum.BLE_Comm, null, nameof(StateAction_Connect), args: connectionConfiguration);
            // Connect runs only for a valid configuration; an invalid one or a failed connect
            // request raises E_Disconnect with ConnectFailed.
            if (connectionConfiguration.IsValidConfiguration() && Connect(connectionConfiguration))
            {
                // Success only means the request was accepted; the machine stays in S_Connect
                // until the Connected callback raises E_SecureConnected or a disconnect arrives.
                monitor.OnConnect();
            }
            else
            {
                OnEvent(E_Disconnect, DisconnectReason.ConnectFailed);
            }
        }

        private void StateAction_SecureConnected(Context context)
        {
            Log.Verify(LogEnum.BLE_Comm, null, nameof(StateAction_SecureConnected));
            var isReconnecting = PreviousState == S_Reconnect;
            if (!isReconnecting) // A Connected event is not triggered after reconnection, otherwise we get two Connected events
            {
                monitor.OnConnected();
            }
            // Clears the abort flag that StateAction_Reconnect and the Disconnected callback set,
            // before any command can run in S_ReadyForCommands.
            SetAbortRequested(false);
            eventServices.Publish<SecureConnectedEvent>();
            // S_SecureConnected is transient: its action always moves on to S_ReadyForCommands.
            OnEvent(E_ReadyForCommands);
        }

        private void StateAction_ReadyForCommands(Context context)
        {
            // IsReconnecting is true only when the Reconnecting callback led here, so the
            // reconnected events fire once per reconnect and not on a first connection.
            if (IsReconnecting)
            {
                Log.Verify(LogEnum.BLE_Comm, null, nameof(StateAction_ReadyForCommands));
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

            Log.Info(LogEnum.BLE_Comm, null, nameof(StateAction_ReadyForCommands));
            // Published on every entry, after a first connect or a reconnect; the payload is null
            // unless AlertStatusUpdate ran since the last disconnect.
            eventServices.Publish<ReadyForCommandsEvent, AdvertisedDeviceData>(secureAdvertisedDeviceData);
        }

        private void StateAction_Reconnect(Context context)
        {

            Log.Verify(LogEnum.BLE_Comm, null, nameof(StateAction_Reconnect));
            monitor.OnReconnecting();
            // Abort is requested on the current IOHandler while the link is down;
            // StateAction_SecureConnected clears it when the reconnect completes.
            SetAbortRequested(true);
            ReconnectingEvent?.SafeInvoke(this);
            eventServices.Publish<ReconnectingEvent>();
        }

        private void StateAction_Disconnect(Context context)
        {
            var reason = DisconnectReason.Unknown;
            // Missing data, or data that is not a DisconnectReason, falls back to Unknown for
            // logging.
            if (context.Data is DisconnectReason reason2)
                reason = reason2;
            Log.Info(LogEnum.BLE_Comm, null, nameof(StateAction_Disconnect), args: reason);
            IsReconnecting = false;
            // Flags are updated before DisconnectedEvent, so its handlers see IsDisconnected true
            // and IsReconnecting false.
            IsDisconnected = true;
            DisconnectedEvent.SafeInvoke(this);
            // The original context data is passed on, so StateAction_Disconnected applies the same
            // Unknown fallback itself.
            OnEvent(E_Disconnected, context.Data);
        }

        private void StateAction_Disconnected(Context context)
        {
            Log.Info(LogEnum.BLE_Comm, null, nameof(StateAction_Disconnected));

            monitor?.OnDisconnected();

            // Cleared so the next ReadyForCommandsEvent does not carry alert data from this
            // connection.
            secureAdvertisedDeviceData = null;

            var reason = DisconnectReason.Unknown;
            if (context.Data is DisconnectReason reason2)
            {
                reason = reason2;
            }

            eventServices.Publish<DisconnectedEvent, DisconnectReason>(reason);
            Log.Verify(LogEnum.BLE_Comm, null, nameof(StateAction_Disconnected), args: reason);

            // Rescan only for a bonded device with Bluetooth on, a reason other than
            // BlePoweredOff, and the platform condition met: Bluetooth permission when
            // IsAndroid12OrGreater, location services enabled otherwise. Example: bonded,
            // Bluetooth on, reason IdleTimeout, IsAndroid12OrGreater false and location services
            // off, so the session ends and the machine goes idle.
            if (deviceServices.Bonded && deviceServices.BluetoothEnabled && reason != DisconnectReason.BlePoweredOff
                && (
                    ServiceUtil.Get<IPermissions>().IsAndroid12OrGreater && ServiceUtil.Get<IConfiguration>().IsBluetoothPermissionGranted
                    || !ServiceUtil.Get<IPermissions>().IsAndroid12OrGreater && ServiceUtil.Get<IConfiguration>().IsLocationServicesEnabled))
            {
                if (reason == DisconnectReason.FindDeviceFailed)
                {
                    // Blocks this action's thread for 5 seconds, then asks the entry to disconnect
                    // if the manager has not returned to Idle, before rescanning.
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                    if (!(DeviceManager.Instance.State == DeviceManagerState.Idle))
                    {
                        deviceEntry?.Disconnect();
                    }
                }

                // StateAction_DiscoverDevice does not start a second scan if the manager is still
                // searching.
                OnEvent(E_DiscoverDevice);
            }
            else
            {
                // Stops any scan and ends the library session; the reason passed with E_Idle keeps
                // StateAction_Idle from starting a new session.
                EndBluetoothSession();
                OnEvent(E_Idle, reason);
            }

            if (ServiceUtil.Get<IConfiguration>().IsiOS)
            {
                // Exchange takes and clears any pending source and completes it, releasing the iOS
                // background-safe tasks started in the Disconnected callback; this runs after the
                // rescan or idle event above.
                Interlocked.Exchange(ref disconnectBackgroundSafeTaskCompletionSource, null)?.TrySetResult(true);
            }
        }

        #endregion

        #region Event

        private void OnBluetoothStatusChangedEvent(bool bluetoothEnabled)
        {
            if (bluetoothEnabled)
            {
                Log.Info(LogEnum.BLE_Comm, null, nameof(OnBluetoothStatusChangedEvent));
            }
            else
            {
                Log.Info(LogEnum.BLE_Comm, null, nameof(OnBluetoothStatusChangedEvent));
            }

            // We should only handle status changes when we are waiting for a device to be discovered
            if (!bluetoothEnabled && CurrentState == S_DiscoverDevice)
            {
                // BlePoweredOff then blocks the rescan in StateAction_Disconnected, so the session
                // ends and the machine goes idle.
                OnEvent(E_Disconnect, DisconnectReason.BlePoweredOff);
            }
        }

        #endregion

        #region Util

        private void InitializeDeviceManager()
        {
            Log.Info(LogEnum.BLE_Comm, null, nameof(InitializeDeviceManager));

            var deviceManager = DordaTec.DeviceManager.Instance;
            deviceManager.Delegate = this;
        }

        private CommProxyStatus StartBluetoothSession()
        {
            // Only a manager in Init is started; any other state is treated as a session already
            // running.
            if (DeviceManager.Instance.State != DeviceManagerState.Init)
            {
                Log.Info(LogEnum.BLE_Comm, null, nameof(StartBluetoothSession));
                return CommProxyStatus.Success;
            }

            // Connection attributes are sent here, just before StartSession, and nowhere else in
            // this class.
            UpdateConnectionParameters();

            Log.Verify(LogEnum.BLE_Comm, null, nameof(StartBluetoothSession));
            var status = DeviceManager.Instance.StartSession();
            Log.Debug(LogEnum.BLE_Comm, null, nameof(StartBluetoothSession), args: status);
            CommProxyStatusLogger.LogCommProxyStatus(status);

            if (status == CommProxyStatus.Success)
            {
                Log.Verify(LogEnum.BLE_Comm, null, nameof(StartBluetoothSession));
            }
            else
            {
                Log.Verify(LogEnum.BLE_Comm, null, nameof(StartBluetoothSession));
            }

            return status;
        }

        private void UpdateCaPublicKey(string publicKeyPem)
        {
            // A null or empty PEM leaves the key already set on the manager.
            if (!string.IsNullOrEmpty(publicKeyPem))
            {
                // The PEM certificate text is parsed from its ASCII bytes by the BouncyCastle
                // X509CertificateParser.
                var asciiBytes = Encoding.ASCII.GetBytes(publicKeyPem);
                var parser = new X509CertificateParser();
                X509Certificate x509Certificate = parser.ReadCertificate(asciiBytes);
                ECPublicKeyParameters ecPublicKeyParameters = x509Certificate.GetPublicKey() as ECPublicKeyParameters;
                // The encoded point starts with a one-byte format prefix that the copy below
                // drops, so a 65-byte encoding yields 64 bytes.
                var encoded = ecPublicKeyParameters.Q.GetEncoded();
                byte[] publicKeyWithoutLeadingTypeByte = new byte[encoded.Length - 1];
                Array.Copy(encoded, 1, publicKeyWithoutLeadingTypeByte, 0, encoded.Length - 1);

                // Only the prefix-free point bytes reach the manager as the CA public key session
                // attribute.
                DordaTec.DeviceManager.Instance.SetSessionAttribute(DordaTec.SessionAttribute.CAPublicKey, publicKeyWithoutLeadingTypeByte);
            }
        }

        private void UpdateConnectionParameters()
        {
            // With null bleConfigParams nothing is sent; otherwise each of the twelve values is
            // sent only when it is not -1, and a -1 is logged as an error and not sent.
            if (bleConfigParams != null)
            {
                // Connect maps to ConnectedInterval, ConnectSupTimeout to
                // ConnectedSupervisionTimeout and Idle to IdleInterval.
                if (bleConfigParams.Connect != -1)
                {
                    Log.Debug(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: new object[] { SessionAttribute.ConnectedInterval.ToString(), bleConfigParams.Connect });
                    DordaTec.DeviceManager.Instance.SetSessionAttribute(DordaTec.SessionAttribute.ConnectedInterval, bleConfigParams.Connect);
                }
                else
                {
                    Log.Error(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: SessionAttribute.ConnectedInterval.ToString());
                }

                if (bleConfigParams.ConnectSupTimeout != -1)
                {
                    Log.Debug(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: new object[] { SessionAttribute.ConnectedSupervisionTimeout.ToString(), bleConfigParams.ConnectSupTimeout });
                    DordaTec.DeviceManager.Instance.SetSessionAttribute(DordaTec.SessionAttribute.ConnectedSupervisionTimeout, bleConfigParams.ConnectSupTimeout);
                }
                else
                {
                    Log.Error(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: SessionAttribute.ConnectedSupervisionTimeout.ToString());
                }

                if (bleConfigParams.Idle != -1)
                {
                    Log.Debug(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: new object[] { SessionAttribute.IdleInterval.ToString(), bleConfigParams.Idle });
                    DordaTec.DeviceManager.Instance.SetSessionAttribute(DordaTec.SessionAttribute.IdleInterval, bleConfigParams.Idle);
                }
                else
                {
                    Log.Error(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: SessionAttribute.IdleInterval.ToString());
                }

                // The LowBat values map to the ConnParamsLowBatt attributes: supervision timeout,
                // latency, max interval and min interval.
                if (bleConfigParams.LowBatDataExchngeSupTimeout != -1)
                {
                    Log.Debug(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: new object[] { SessionAttribute.ConnParamsLowBattSupervisionTimeout.ToString(), bleConfigParams.LowBatDataExchngeSupTimeout });
                    DordaTec.DeviceManager.Instance.SetSessionAttribute(DordaTec.SessionAttribute.ConnParamsLowBattSupervisionTimeout, bleConfigParams.LowBatDataExchngeSupTimeout);
                }
                else
                {
                    Log.Error(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: SessionAttribute.ConnParamsLowBattSupervisionTimeout.ToString());
                }

                if (bleConfigParams.LowBatLatency != -1)
                {
                    Log.Debug(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: new object[] { SessionAttribute.ConnParamsLowBattLatency.ToString(), bleConfigParams.LowBatLatency });
                    DordaTec.DeviceManager.Instance.SetSessionAttribute(DordaTec.SessionAttribute.ConnParamsLowBattLatency, bleConfigParams.LowBatLatency);
                }
                else
                {
                    Log.Error(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: SessionAttribute.ConnParamsLowBattLatency.ToString());
                }

                if (bleConfigParams.LowBatMaxInterval != -1)
                {
                    Log.Debug(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: new object[] { SessionAttribute.ConnParamsLowBattMaxInterval.ToString(), bleConfigParams.LowBatMaxInterval });
                    DordaTec.DeviceManager.Instance.SetSessionAttribute(DordaTec.SessionAttribute.ConnParamsLowBattMaxInterval, bleConfigParams.LowBatMaxInterval);
                }
                else
                {
                    Log.Error(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: SessionAttribute.ConnParamsLowBattMaxInterval.ToString());
                }

                if (bleConfigParams.LowBatMinInterval != -1)
                {
                    Log.Debug(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: new object[] { SessionAttribute.ConnParamsLowBattMinInterval.ToString(), bleConfigParams.LowBatMinInterval });
                    DordaTec.DeviceManager.Instance.SetSessionAttribute(DordaTec.SessionAttribute.ConnParamsLowBattMinInterval, bleConfigParams.LowBatMinInterval);
                }
                else
                {
                    Log.Error(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: SessionAttribute.ConnParamsLowBattMinInterval.ToString());
                }

                // The Nominal values map to the ConnParamsNormal attributes in the same order.
                if (bleConfigParams.NominalDataExchngeSupTimeout != -1)
                {
                    Log.Debug(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: new object[] { SessionAttribute.ConnParamsNormalSupervisionTimeout.ToString(), bleConfigParams.NominalDataExchngeSupTimeout });
                    DordaTec.DeviceManager.Instance.SetSessionAttribute(DordaTec.SessionAttribute.ConnParamsNormalSupervisionTimeout, bleConfigParams.NominalDataExchngeSupTimeout);
                }
                else
                {
                    Log.Error(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: SessionAttribute.ConnParamsNormalSupervisionTimeout.ToString());
                }

                if (bleConfigParams.NominalLatency != -1)
                {
                    Log.Debug(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: new object[] { SessionAttribute.ConnParamsNormalLatency.ToString(), bleConfigParams.NominalLatency });
                    DordaTec.DeviceManager.Instance.SetSessionAttribute(DordaTec.SessionAttribute.ConnParamsNormalLatency, bleConfigParams.NominalLatency);
                }
                else
                {
                    Log.Error(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: SessionAttribute.ConnParamsNormalLatency.ToString());
                }

                if (bleConfigParams.NominalMaxInterval != -1)
                {
                    Log.Debug(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: new object[] { SessionAttribute.ConnParamsNormalMaxInterval.ToString(), bleConfigParams.NominalMaxInterval });
                    DordaTec.DeviceManager.Instance.SetSessionAttribute(DordaTec.SessionAttribute.ConnParamsNormalMaxInterval, bleConfigParams.NominalMaxInterval);
                }
                else
                {
                    Log.Error(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: SessionAttribute.ConnParamsNormalMaxInterval.ToString());
                }

                if (bleConfigParams.NominalMinInterval != -1)
                {
                    Log.Debug(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: new object[] { SessionAttribute.ConnParamsNormalMinInterval.ToString(), bleConfigParams.NominalMinInterval });
                    DordaTec.DeviceManager.Instance.SetSessionAttribute(DordaTec.SessionAttribute.ConnParamsNormalMinInterval, bleConfigParams.NominalMinInterval);
                }
                else
                {
                    Log.Error(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: SessionAttribute.ConnParamsNormalMinInterval.ToString());
                }

                // Mtu maps to the ATT_MTU attribute.
                if (bleConfigParams.Mtu != -1)
                {
                    Log.Debug(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: new object[] { SessionAttribute.ATT_MTU.ToString(), bleConfigParams.Mtu });
                    DordaTec.DeviceManager.Instance.SetSessionAttribute(DordaTec.SessionAttribute.ATT_MTU, bleConfigParams.Mtu);
                }
                else
                {
                    Log.Error(LogEnum.BLE_Comm, null, nameof(UpdateConnectionParameters), args: SessionAttribute.ATT_MTU.ToString());
                }
            }
        }

        private void EndBluetoothSession()
        {
            // Stops any running scan first, which can wait up to 2 seconds, before ending the
            // library session.
            StopFindDevices();
            var status = DordaTec.DeviceManager.Instance.EndSession();
            Log.Info(LogEnum.BLE_Comm, null, nameof(EndBluetoothSession), args: status);
            CommProxyStatusLogger.LogCommProxyStatus(status);
            Log.Verify(LogEnum.BLE_Comm, null, nameof(EndBluetoothSession));
        }

        private bool Connect(ConnectionConfiguration connectionConfiguration)
        {
            // Each connect attempt gets a new IOHandler built from the current monitor and
            // parameters, replacing the previous one.
            ioHandler = new IOHandler(monitor, bleConfigParams);

            Log.Info(LogEnum.BLE_Comm, null, nameof(Connect), args: connectionConfiguration.ConnectionDuration == ConnectionConfiguration.NoTimeout ? "No Timeout" : connectionConfiguration.ConnectionDuration.ToString(CultureInfo.InvariantCulture));

            // SystemTimeout is only a starting value that gets logged; the result of
            // deviceEntry.Connect replaces it.
            var status = CommProxyStatus.SystemTimeout;
            CommProxyStatusLogger.LogCommProxyStatus(status);

            NGQConnectionSetup ngqConnectionSetup;
            // A bonding configuration supplies bond credentials and a private key; otherwise the
            // configuration's relationship key is used.
            if (connectionConfiguration.IsBondingConfiguration())
            {
                Log.Verify(LogEnum.BLE_Comm, null, nameof(Connect));
                ngqConnectionSetup = new NGQConnectionSetup(ExternalApplicationRoleType.PatientController,
                            connectionConfiguration.ConnectionDuration, connectionConfiguration.ReconnectTimeout, connectionConfiguration.PublicIdentityRecord,
                            connectionConfiguration.BondCredentials, connectionConfiguration.PrivateKey);
            }
            else
            {
                ngqConnectionSetup = new NGQConnectionSetup(ExternalApplicationRoleType.PatientController,
                            connectionConfiguration.ConnectionDuration, connectionConfiguration.ReconnectTimeout, connectionConfiguration.PublicIdentityRecord, connectionConfiguration.RelationshipKey);
            }

            Log.Info(LogEnum.BLE_Comm, null, nameof(Connect), args: ngqConnectionSetup);
            // Uses the entry from the latest matching DeviceFound; only Success counts as a
            // started connection.
            status = deviceEntry.Connect(ngqConnectionSetup);
            Log.Info(LogEnum.BLE_Comm, null, nameof(Connect), args: status);
            CommProxyStatusLogger.LogCommProxyStatus(status);

            return status == CommProxyStatus.Success;
        }

        private void SetAbortRequested(bool abortRequested)
        {
            Log.Debug(LogEnum.BLE_Comm, null, nameof(SetAbortRequested), args: abortRequested);
            // Acts on the handler of the current connection, which Connect replaced.
            ioHandler.AbortRequested = abortRequested;
        }

        private DisconnectReason GetDisconnectReasonForStatus(CommProxyStatus status)
        {
            // Any status not handled below, or handled without setting a reason, returns Unknown.
            var reason = DisconnectReason.Unknown;

            CommProxyStatusLogger.LogCommProxyStatus(status);
            switch (status)
            {
                case CommProxyStatus.NotSupported:
                    Log.Info(LogEnum.BLE_Comm, null, nameof(GetDisconnectReasonForStatus));
                    reason = DisconnectReason.BleStackIssue;
                    break;

                case CommProxyStatus.NGQCyber_InvalidRole:
                    Log.Info(LogEnum.BLE_Comm, null, nameof(GetDisconnectReasonForStatus));
                    reason = DisconnectReason.BleStackIssue;
                    break;

                case CommProxyStatus.UserAbort:
                    reason = DisconnectReason.Normal;
                    break;

                // For an unbonded device a timeout is read as passkey entry timing out; for a
                // bonded one it depends on the state: Interrupted in S_Reconnect, ConnectFailed in
                // S_Connect, Unknown elsewhere, e.g. in S_ReadyForCommands.
                case CommProxyStatus.SystemTimeout:
                    if (!deviceServices.Bonded)
                    {
                        // Passkey entry timed out
                        reason = DisconnectReason.PasskeyEntryTimeout;
                        break;
                    }
                    if (CurrentState.Equals(S_Reconnect))
                    {
                        reason = DisconnectReason.Interrupted;
                        break;
                    }
                    else if (CurrentState.Equals(S_Connect))
                    {
                        reason = DisconnectReason.ConnectFailed;
                        break;
                    }
                    else
                    {
                        // let the default case handle it
                        Log.Info(LogEnum.BLE_Comm, null, nameof(GetDisconnectReasonForStatus), args: status);
                        break;
                    }
                // Reconnect timeouts and BLE system errors both count as an interrupted link.
                case CommProxyStatus.ReConnectTimeout:
                case CommProxyStatus.BleSystemError:
                    reason = DisconnectReason.Interrupted;
                    break;

                case CommProxyStatus.ReachMaxIdleTimeout:
                    Log.Verify(LogEnum.BLE_Comm, null, nameof(GetDisconnectReasonForStatus));
                    reason = DisconnectReason.IdleTimeout;
                    break;

                // Three authorization statuses map to AuthorizationError.
                case CommProxyStatus.InsufficientAuthorization:
                case CommProxyStatus.NGQCyber_InsufficientAuthorization:
                case CommProxyStatus.InvalidBondCredentials:
                    reason = DisconnectReason.AuthorizationError;
                    break;

                case CommProxyStatus.BlePowerOff:
                    reason = DisconnectReason.BlePoweredOff;
                    break;

                case CommProxyStatus.NGQCyber_MissingBondCredential:
                    reason = DisconnectReason.MissingBondCredential;
                    break;

                case CommProxyStatus.NGQCyber_StaleBond:
                    reason = DisconnectReason.StaleBond;
                    break;

                case CommProxyStatus.PairingCancelled:
                    reason = DisconnectReason.PairingCancelled;
                    break;

                // Both expiry statuses map to ExpiredBondCredentials.
                case CommProxyStatus.NGQCyber_TTLExpired:
                case CommProxyStatus.ExpiredCredentials:
                    Log.Verify(LogEnum.BLE_Comm, null, nameof(GetDisconnectReasonForStatus));
                    reason = DisconnectReason.ExpiredBondCredentials;
                    break;

                // Key and credential problems map to InvalidBondCredentials.
                case CommProxyStatus.PKIKeyNotConfigured:
                case CommProxyStatus.InvalidAuthenticationKey:
                case CommProxyStatus.InvalidDataCredentials:
                case CommProxyStatus.NGQCyber_InvalidCredential:
                    Log.Verify(LogEnum.BLE_Comm, null, nameof(GetDisconnectReasonForStatus));
                    reason = DisconnectReason.InvalidBondCredentials;
                    break;
                case CommProxyStatus.NGQCyber_RelationshipExpired:
                    reason = DisconnectReason.RelationshipExpired;
                    break;
                case CommProxyStatus.SupervisionTimeout:
                    // With Bluetooth reported off a supervision timeout becomes BlePoweredOff, so
                    // StateAction_Disconnected will not rescan; otherwise it stays Unknown.
                    if (!deviceServices.BluetoothEnabled)
                    {
                        reason = DisconnectReason.BlePoweredOff;
                    }
                    else
                    {
                        // let the default case handle it
                        Log.Info(LogEnum.BLE_Comm, null, nameof(GetDisconnectReasonForStatus), args: status);
                    }
                    break;
                default:
                    Log.Info(LogEnum.BLE_Comm, null, nameof(GetDisconnectReasonForStatus), args: status);
                    break;
            }
            return reason;
        }

        private void StopFindDevices()
        {
            // Does nothing unless the manager is searching.
            if (DeviceManager.Instance.State == DeviceManagerState.DeviceSearch)
            {
                Log.Debug(LogEnum.BLE_Comm, null, nameof(StopFindDevices));
                var status = DeviceManager.Instance.StopFindDevices();
                CommProxyStatusLogger.LogCommProxyStatus(status);
                Log.Debug(LogEnum.BLE_Comm, null, nameof(StopFindDevices));
                // Wait for DeviceManager to come back to IDLE
                lock (stopFindDevicesLock)
                {
                    // Monitor.Wait releases the lock while waiting for StateChanged to pulse it
                    // and returns false after 2 seconds without a pulse; either way the method
                    // returns.
                    bool timedOut = !System.Threading.Monitor.Wait(stopFindDevicesLock, TimeSpan.FromSeconds(2));
                    Log.Debug(LogEnum.BLE_Comm, null, nameof(StopFindDevices), args: timedOut);
                }
            }
        }

        private AdvertisedDeviceData ConvertToAdvertisedDeviceData(byte alertByte)
        {
            // The raw byte is passed first, followed by five flags read from bits 0x40, 0x80,
            // 0x10, 0x20 and 0x01 in that order; bits 0x02, 0x04 and 0x08 appear only in the raw
            // byte. For example 0x41 gives true, false, false, false, true.
            return new AdvertisedDeviceData(alertByte, ((alertByte & 0x40) > 0), ((alertByte & 0x80) > 0),
                                            ((alertByte & 0x10) > 0), ((alertByte & 0x20) > 0), ((alertByte & 0x01) > 0));
        }
        #endregion
    }
}

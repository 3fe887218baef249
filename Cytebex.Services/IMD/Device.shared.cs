/*
 * Acts as the app's single entry point to the device. It is a lazily created shared instance whose
 * identity properties read and write a device record taken from the repository, and it owns one
 * communication state machine for Bluetooth sessions. Initialize must run before any identity
 * property, BondLost or the save methods are used, because it loads deviceData and deviceDAO and
 * wires up the event service. StartBluetoothSession creates the state machine on its first call
 * and only restarts the session afterwards. Connect and PerformanceData dereference the state
 * machine directly, so they need a session first; Disconnect, StartWorkflowSession, Channel and
 * InService do nothing or return defaults without one.
 */
using Cytebex.Services.IMD.Communication;
using Cytebex.Services.IMD.Data;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Common;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Common.Utils;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.Logging;
using DordaTec;
using Cytebex.Services.Workflow.Communication;
using System;
using System.Threading;
using System.Threading.Tasks;
using Cytebex.Services.MerlinDotNet.Json;

namespace Cytebex.Services.IMD
{
    public class Device : IDevice
    {
        /// <summary>
        /// With PublicationOnly, concurrent first readers may each run the constructor, but only
        /// the first finished instance is stored and returned to all of them. The constructor's
        /// platform and adapter calls can therefore run more than once.
        /// </summary>
        private static Lazy<IDevice> instance = new Lazy<IDevice>(() => new Device(), LazyThreadSafetyMode.PublicationOnly);
        public static IDevice SharedInstance => instance.Value;

        /// <summary>
        /// Assigned from the DAO in Initialize. Until then every identity getter and setter below
        /// throws NullReferenceException, and volatile makes the assignment visible to other
        /// threads.
        /// </summary>
        private volatile IDeviceData deviceData;
        private ICommunicationStateMachine CommunicationStateMachine { get; set; }
        public IChannel Channel => CommunicationStateMachine?.Channel;
        public BleConnectionParameters BleConnectionParameters { get; set; }
        private ICommunicationStateMachine mockCommunicationStateMachine;
        private IEvent eventServices;
        private IDeviceDAO deviceDAO;

        private volatile bool _bluetoothEnabled;
        /// <summary>
        /// This has no null check, so reading it before StartBluetoothSession throws.
        /// </summary>
        public PerformanceData PerformanceData => CommunicationStateMachine.PerformanceData;

        public string SerialNumber
        {
            get => deviceData.SerialNumber;
            set => PropertyHelper.SetProperty(deviceData, nameof(SerialNumber), value);
        }

        public string ModelNumber
        {
            get => deviceData.ModelNumber;
            set => PropertyHelper.SetProperty(deviceData, nameof(ModelNumber), value);
        }

        public string FwVersion
        {
            get => deviceData.FwVersion;
            set => PropertyHelper.SetProperty(deviceData, nameof(FwVersion), value);
        }

        public string DimVersion
        {
            get => deviceData.DimVersion;
            set => PropertyHelper.SetProperty(deviceData, nameof(DimVersion), value);
        }

        public string BleIdentifier
        {
            get => deviceData.BleIdentifier;
            set => PropertyHelper.SetProperty(deviceData, nameof(BleIdentifier), value);
        }

        public string RelationshipKey
        {
            get => deviceData.RelationshipKey;
            set => PropertyHelper.SetProperty(deviceData, nameof(RelationshipKey), value);
        }

        public long RelationshipTimestamp
        {
            get => deviceData.RelationshipTimestamp;
            // Unlike the other identity setters, this one assigns straight to deviceData without
            // going through PropertyHelper.
            set => deviceData.RelationshipTimestamp = value;
        }

        public bool Bonded
        {
            get => deviceData.Bonded;
            set => PropertyHelper.SetProperty(deviceData, nameof(Bonded), value);
        }

        public bool DeviceAtERI
        {
            get => deviceData.DeviceAtERI;
            // The extra callback given to SetProperty publishes DeviceBatteryStatusChangedEvent,
            // tying this flag to battery-status listeners.
            set => PropertyHelper.SetProperty(deviceData, nameof(DeviceAtERI), value, () =>
            {
                eventServices.Publish<DeviceBatteryStatusChangedEvent>();
            });
        }

        public bool ServiceApp
        {
            get => deviceData.ServiceApp;
            set => PropertyHelper.SetProperty(deviceData, nameof(ServiceApp), value);
        }

        public DateTimeOffset? LastDiscovered { get; set; }

        public bool BluetoothEnabled
        {
            get
            {
                return _bluetoothEnabled;
            }
            private set
            {
                _bluetoothEnabled = value;

                if (_bluetoothEnabled)
                {
                    Log.Info(LogEnum.BLUETOOTH_STATE_CHANGED_ON);
                }
                else
                {
                    Log.Info(LogEnum.BLUETOOTH_STATE_CHANGED_OFF);
                }
                // The constructor sets this property before Initialize has assigned eventServices,
                // so the null-conditional skips publishing on that first assignment.
                eventServices?.Publish<BluetoothStateChangedEvent, bool>(_bluetoothEnabled);
            }
        }

        public bool InService => CommunicationStateMachine?.InService ?? false;

        public bool ConnectionInProgress { get; set; }
        public bool MockDeviceInteractions { get; set; }

        public Device() : base()
        {
            AndroidPlatformService.InitializePlaform();
            // On Android, a device with no Bluetooth adapter returns a null DefaultAdapter, which
            // is read here as disabled.
            BluetoothEnabled = Android.Bluetooth.BluetoothAdapter.DefaultAdapter?.IsEnabled ?? false;
        }

        public bool HasBluetoothPermission => true;

        public void Initialize(ICommunicationStateMachine mockCommunicationStateMachine = null, bool mockDeviceInteractions = false, bool isVerboseLogging = true)
        {
            Log.Info(LogEnum.IMD_INITIALIZE, null, nameof(Initialize), this.GetType().Name);

            this.mockCommunicationStateMachine = mockCommunicationStateMachine;

            // Verbose selects Debug and anything else selects Info; SetProxyLoggingVerbose applies
            // the same mapping later.
            if (isVerboseLogging)
            {
                TraceListener.Level = TraceListener.TraceLevel.Debug;
            }
            else
            {
                TraceListener.Level = TraceListener.TraceLevel.Info;
            }
            // Routes library trace output through ProxyTraceDelegate, which writes it to the app
            // log and throttles repeated device-found lines.
            TraceListener.Delegate = new ProxyTraceDelegate();

            eventServices = ServiceUtil.Get<IEvent>();
            deviceDAO = Repository.Get<IDeviceDAO>();
            deviceData = deviceDAO.DeviceData;

            Log.Info(LogEnum.IMD_DEVICE_INFO, null, nameof(Initialize), this.GetType().Name, args: deviceData);

            // These handlers keep BluetoothEnabled in step with platform events after start-up;
            // each one goes through the setter, so it logs and publishes.
            eventServices.Subscribe<BluetoothEnabledEvent>(() => OnBluetoothEnabled());
            eventServices.Subscribe<BluetoothDisabledEvent>(() => OnBluetoothDisabled());

            this.MockDeviceInteractions = mockDeviceInteractions;
        }

        public void BondLost()
        {
            deviceDAO.Reset();
        }

        /// <summary>
        /// The first call builds the state machine with these settings and runs Execute. Later
        /// calls reuse the same machine and pass the new key and settings to StartSession.
        /// </summary>
        public void StartBluetoothSession(string caPublicKeyPem, BleConfigParams bleConfigParams)
        {
            if (CommunicationStateMachine == null)
            {
                CommunicationStateMachine = new CommunicationStateMachine(caPublicKeyPem, bleConfigParams);
                CommunicationStateMachine.Execute();
            }
            else
            {
                CommunicationStateMachine.StartSession(caPublicKeyPem, bleConfigParams);
            }
        }

        public void StartWorkflowSession()
        {
            CommunicationStateMachine?.StartWorkflowSession();
        }

        public void SetProxyLoggingVerbose(bool isVerbose)
        {
            if (isVerbose)
            {
                TraceListener.Level = TraceListener.TraceLevel.Debug;
            }
            else
            {
                TraceListener.Level = TraceListener.TraceLevel.Info;
            }
            Log.Info(LogEnum.PROXY_LOGGING_LEVEL, args: TraceListener.Level);
        }

        public void UpdateBleConfigParams(BleConfigParams bleConfigParams)
        {
            return;
        }

        public void Connect(ConnectionConfiguration connectionConfiguration)
        {
            Log.Info(LogEnum.IMD_ACTION);
            // There is no null check, so Connect requires StartBluetoothSession to have created
            // the state machine first.
            CommunicationStateMachine.ConnectToDevice(connectionConfiguration);
        }

        public void Disconnect(DisconnectReason disconnectReason = DisconnectReason.Normal)
        {
            Log.Info(LogEnum.IMD_DISCONNECT, null, nameof(Disconnect), this.GetType().Name);
            // If no session was ever started, this is a no-op.
            CommunicationStateMachine?.Disconnect(disconnectReason);
        }

        public void SerializeDeviceEntry(DeviceEntry deviceEntry)
        {
            Log.Info(LogEnum.IMD_SERIALIZE_DEVICE_ENTRY, null, nameof(SerializeDeviceEntry), this.GetType().Name);
        }

        public Task SaveDeviceInformationAsync()
        {
            // Fetches the DAO from the repository again instead of using the field, copies the
            // current values into its DeviceData, and returns the DAO's own save task for callers
            // to await.
            var dao = Repository.Get<IDeviceDAO>();
            UpdateDeviceData(dao);
            return dao.SaveAsync();
        }

        public void SaveDeviceInformation()
        {
            var dao = Repository.Get<IDeviceDAO>();
            UpdateDeviceData(dao);
            dao.Save();
        }

        private void OnBluetoothEnabled()
        {
            // Assigning through the property logs the change and publishes
            // BluetoothStateChangedEvent before the Verify entry is written.
            BluetoothEnabled = true;
            Log.Verify(LogEnum.BLUETOOTH_STATE_CHANGED_ON);
        }

        private void OnBluetoothDisabled()
        {
            BluetoothEnabled = false;
            Log.Verify(LogEnum.BLUETOOTH_STATE_CHANGED_OFF);
        }

        private void UpdateDeviceData(IDeviceDAO deviceDAO)
        {
            // Copies the ten identity values with plain assignments, bypassing PropertyHelper, so
            // saving does not raise DeviceBatteryStatusChangedEvent.
            IDeviceData deviceDataObject = deviceDAO.DeviceData;
            deviceDataObject.SerialNumber = SerialNumber;
            deviceDataObject.ModelNumber = ModelNumber;
            deviceDataObject.FwVersion = FwVersion;
            deviceDataObject.DimVersion = DimVersion;
            deviceDataObject.BleIdentifier = BleIdentifier;
            deviceDataObject.RelationshipKey = RelationshipKey;
            deviceDataObject.Bonded = Bonded;
            deviceDataObject.ServiceApp = ServiceApp;
            deviceDataObject.DeviceAtERI = DeviceAtERI;
            deviceDataObject.RelationshipTimestamp = RelationshipTimestamp;
        }
    }
}

/*
 * Exposes one shared Device that sits in front of the persisted device record and the Bluetooth
 * communication state machine. Initialize must run first. It sets the DordaTec trace level and
 * delegate, resolves the event service and the device DAO, and takes the DAO's DeviceData as the
 * backing store for the identity and bonding properties. It also subscribes to the Bluetooth
 * enable and disable events that keep BluetoothEnabled current. StartBluetoothSession then creates
 * or reuses the state machine, and Connect, Disconnect, session restarts and channel access all go
 * through it. The save methods copy the current property values into a freshly resolved DAO and
 * persist them.
 */
using System;
using System.Threading.Tasks;
using DordaTec;
using Cytebex.Platform.Common;
using Cytebex.Platform.Common.ServiceLocator;
using Cytebex.Platform.Data;
using Cytebex.Platform.Event;
using Cytebex.Platform.Logging;
using Cytebex.Platform.Common.Utils;
using Cytebex.Platform.IMD.Communication;
using Cytebex.Platform.IMD.Data;
using Cytebex.Platform.Permissions;
using TraceListener = DordaTec.TraceListener;
#pragma warning disable 162
#pragma warning disable CA1416

namespace Cytebex.Platform.IMD
{
    public partial class Device : IDevice
    {
        /// <summary>
        /// Backing store for the identity, bonding and flag properties. It is null until Initialize
        /// runs, so reading any of those properties earlier throws NullReferenceException.
        /// </summary>
        private volatile IDeviceData deviceData;
        private ICommunicationStateMachine mockCommunicationStateMachine;
        private IEvent eventServices;
        private IDeviceDAO deviceDAO;
        /// <summary>
        /// Backs BluetoothEnabled and is written only through its private setter, which both
        /// InitializeBluetoothLibraries and the Bluetooth enable and disable handlers use.
        /// </summary>
        private volatile bool _bluetoothEnabled;

        /// <summary>
        /// PublicationOnly lets several threads that race on first access each run the constructor,
        /// including its platform initialization. Every caller still receives the one instance that
        /// finished first.
        /// </summary>
        private static Lazy<IDevice> instance = new Lazy<IDevice>(() => new Device(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        public static IDevice SharedInstance
        {
            get
            {
                return instance.Value;
            }
        }

        /// <summary>
        /// Null until the first StartBluetoothSession call. Channel, InService and the session and
        /// disconnect methods use ?. to tolerate that, but PerformanceData and Connect need a
        /// session to have been started.
        /// </summary>
        private ICommunicationStateMachine CommunicationStateMachine
        {
            get;
            set;
        }

        public Workflow.Communication.IChannel Channel
        {
            get
            {
                return CommunicationStateMachine?.Channel;
            }
        }

        public Communication.PerformanceData PerformanceData
        {
            get
            {
                return CommunicationStateMachine.PerformanceData;
            }
        }

        public string SerialNumber
        {
            get
            {
                return deviceData.SerialNumber;
            }
            set
            {
                PropertyHelper.SetProperty(deviceData, "SerialNumber", value);
            }
        }

        public string ModelNumber
        {
            get
            {
                return deviceData.ModelNumber;
            }
            set
            {
                PropertyHelper.SetProperty(deviceData, "ModelNumber", value);
            }
        }

        public string DimVersion
        {
            get
            {
                return deviceData.DimVersion;
            }
            set
            {
                PropertyHelper.SetProperty(deviceData, "DimVersion", value);
            }
        }

        public string BleIdentifier
        {
            get
            {
                return deviceData.BleIdentifier;
            }
            set
            {
                PropertyHelper.SetProperty(deviceData, "BleIdentifier", value);
            }
        }

        public string RelationshipKey
        {
            get
            {
                return deviceData.RelationshipKey;
            }
            set
            {
                PropertyHelper.SetProperty(deviceData, "RelationshipKey", value);
            }
        }

        /// <summary>
        /// Assigned straight to deviceData, without going through PropertyHelper as the
        /// neighbouring persisted properties do.
        /// </summary>
        public long RelationshipTimestamp
        {
            get
            {
                return deviceData.RelationshipTimestamp;
            }
            set
            {
                deviceData.RelationshipTimestamp = value;
            }
        }

        public bool Bonded
        {
            get
            {
                return deviceData.Bonded;
            }
            set
            {
                PropertyHelper.SetProperty(deviceData, "Bonded", value);
            }
        }

        public bool DeviceAtERI
        {
            get
            {
                return deviceData.DeviceAtERI;
            }
            set
            {
                // The callback handed to PropertyHelper publishes DeviceBatteryStatusChangedEvent
                // through eventServices, so this setter depends on Initialize having resolved that
                // service.
                PropertyHelper.SetProperty(deviceData, "DeviceAtERI", value, () =>
                {
                    this.eventServices.Publish<DeviceBatteryStatusChangedEvent>();
                });
            }
        }

        public bool ServiceApp
        {
            get
            {
                return deviceData.ServiceApp;
            }
            set
            {
                PropertyHelper.SetProperty(deviceData, "ServiceApp", value);
            }
        }

        /// <summary>
        /// Held only in memory: it is not part of deviceData and UpdateDeviceData does not copy it.
        /// </summary>
        public DateTimeOffset? LastDiscovered
        {
            get;
            set;
        }


        public bool BluetoothEnabled
        {
            get
            {
                return this._bluetoothEnabled;
            }
            // Every assignment logs and publishes BluetoothStateChangedEvent, even when the value
            // does not change. The ?. lets InitializeBluetoothLibraries set the flag before
            // Initialize has resolved eventServices.
            private set
            {
                this._bluetoothEnabled = value;

                if(this._bluetoothEnabled)
                {
                    Log.Info(LogEnum.S0153);
                }
                else
                {
                    Log.Info(LogEnum.S0154);
                }

                this.eventServices?.Publish<BluetoothStateChangedEvent, bool>(this._bluetoothEnabled);

                
            }
        }

        public bool InService
        {
            get
            {
                return this.CommunicationStateMachine?.InService ?? false;
            }
        }

        public bool ConnectionInProgress
        {
            get;
            set;
        }

        public bool MockDeviceInteractions
        {
            get;
            set;
        }

        public bool MockDeviceAutoAdvertise
        {
            get;
            set;
        }

        /// <summary>
        /// Order matters here. deviceData must be loaded before anything reads the delegating
        /// properties, and the two subscriptions are what keep BluetoothEnabled in step with later
        /// adapter changes.
        /// </summary>
        public void Initialize(ICommunicationStateMachine mockCommunicationStateMachine = null, bool mockDeviceInteractions = false, bool mockDeviceAutoAdvertise = false, bool isVerboseLogging = true)
        {
            Log.Info(LogEnum.S0018, callerInfo: GetType().Name);
            this.mockCommunicationStateMachine = mockCommunicationStateMachine;

            // Picks the Info trace level when verbose, otherwise Error. SetProxyLoggingVerbose can
            // switch it again at run time.
            if (isVerboseLogging)
            {
                DordaTec.TraceListener.Level = DordaTec.TraceListener.TraceLevel.Info;
            }
            else
            {
                DordaTec.TraceListener.Level = DordaTec.TraceListener.TraceLevel.Error;
            }


            DordaTec.TraceListener.Delegate = new ProxyTraceDelegate();

            this.eventServices = ServiceUtil.Get<IEvent>();
            deviceDAO = Repository.Get<IDeviceDAO>();
            deviceData = deviceDAO.DeviceData;

            Log.Info(LogEnum.S0017, callerInfo: GetType().Name, param1 : deviceData);

            this.eventServices.Subscribe<BluetoothEnabledEvent>(this.OnBluetoothEnabled);
            this.eventServices.Subscribe<BluetoothDisabledEvent>(this.OnBluetoothDisabled);
            this.MockDeviceInteractions = mockDeviceInteractions;
            this.MockDeviceAutoAdvertise = mockDeviceAutoAdvertise;
        }

        /// <summary>
        /// Resets the stored record through the DAO. The deviceData field is not re-read here; it
        /// keeps the object taken in Initialize.
        /// </summary>
        public void BondLost()
        {
            deviceDAO.Reset();
        }

        /// <summary>
        /// The first call builds the state machine and runs Execute on it. Later calls keep that
        /// machine and pass the new key, attributes and config to StartSession instead.
        /// </summary>
        public void StartBluetoothSession(byte[] caPublicKey, SessionAttributes sessionAttributes, AppBluetoothConfig appBluetoothConfig)
        {
            if (CommunicationStateMachine == null)
            {
                this.CommunicationStateMachine = new CommunicationStateMachine(caPublicKey, sessionAttributes, appBluetoothConfig);
                this.CommunicationStateMachine.Execute();
            }
            else
            {
                this.CommunicationStateMachine.StartSession(caPublicKey, sessionAttributes, appBluetoothConfig);
            }
        }

        public void StartWorkflowSession()
        {
            this.CommunicationStateMachine?.StartWorkflowSession();
        }

        public void SetProxyLoggingVerbose(bool isVerbose)
        {
            if (isVerbose == true)
            {
                DordaTec.TraceListener.Level = DordaTec.TraceListener.TraceLevel.Info;
            }
            else
            {
                DordaTec.TraceListener.Level = DordaTec.TraceListener.TraceLevel.Error;
            }

            Log.Info(LogEnum.P0214, param1: DordaTec.TraceListener.Level);
        }

        /// <summary>
        /// CommunicationStateMachine is used without a null check, so StartBluetoothSession must
        /// have been called before connecting.
        /// </summary>
        public void Connect(ConnectionConfiguration connectionConfiguration)
        {
            Log.Info(LogEnum.S0022);
            CommunicationStateMachine.ConnectToDevice(connectionConfiguration);
        }

        public void Disconnect(DisconnectReason disconnectReason = DisconnectReason.Normal)
        {
            Log.Info(LogEnum.S0020, callerInfo: GetType().Name);
            this.CommunicationStateMachine?.Disconnect(disconnectReason: disconnectReason);
        }

        public void SerializeDeviceEntry(DeviceEntry deviceEntry)
        {
            Log.Info(LogEnum.S0021, callerInfo: GetType().Name);
        }

        /// <summary>
        /// Resolves the DAO again instead of using the field. It copies the current property values
        /// into that DAO's DeviceData and returns the DAO's save task without awaiting it.
        /// </summary>
        public Task SaveDeviceInformationAsync()
        {
            var deviceDAO = Repository.Get<IDeviceDAO>();
            UpdateDeviceData(deviceDAO);
            return deviceDAO.SaveAsync();
        }

        public void SaveDeviceInformation()
        {
            var deviceDAO = Repository.Get<IDeviceDAO>();
            UpdateDeviceData(deviceDAO);
            deviceDAO.Save();
        }

        public void RequestBluetoothSessionRestart()
        {
            this.CommunicationStateMachine?.RequestBluetoothSessionRestart();
        }

        /// <summary>
        /// Registered in Initialize. Both handlers assign through the property setter, so each
        /// change is also logged and republished as BluetoothStateChangedEvent.
        /// </summary>
        private void OnBluetoothEnabled()
        {
            this.BluetoothEnabled = true;
            Log.Verify(LogEnum.S0153);
        }

        private void OnBluetoothDisabled()
        {
            this.BluetoothEnabled = false;
            Log.Verify(LogEnum.S0154);
        }

        /// <summary>
        /// The local deviceData shadows the field. Values are read through this object's
        /// properties, which are backed by the field, and written into the DeviceData of the DAO
        /// passed in.
        /// </summary>
        private void UpdateDeviceData(IDeviceDAO deviceDAO)
        {
            var deviceData = deviceDAO.DeviceData;

            deviceData.SerialNumber = this.SerialNumber;
            deviceData.ModelNumber = this.ModelNumber;
            deviceData.DimVersion = this.DimVersion;
            deviceData.BleIdentifier = this.BleIdentifier;
            deviceData.RelationshipKey = this.RelationshipKey;
            deviceData.Bonded = this.Bonded;
            deviceData.ServiceApp = this.ServiceApp;
            deviceData.DeviceAtERI = this.DeviceAtERI;
            deviceData.RelationshipTimestamp = this.RelationshipTimestamp;
        }
    }
}
#pragma warning restore CA1416

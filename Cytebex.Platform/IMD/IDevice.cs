/*
 * The app's handle on the implanted device. It carries identity and relationship fields mirroring
 * IDeviceData, Bluetooth availability and connection flags, and mock settings. Initialize receives
 * a communication state machine and the mock and logging flags. After that, StartBluetoothSession,
 * Connect and Disconnect manage the link, StartWorkflowSession begins workflow work, and
 * SaveDeviceInformation persists the identity fields.
 */
using Cytebex.Platform.IMD.Communication;
using Cytebex.Platform.IMD.Data;
using Cytebex.Platform.IMD.Workflow.Communication;
using DordaTec;
using System;
using System.Threading.Tasks;
namespace Cytebex.Platform.IMD
{
    public interface IDevice
    {
        /// <summary>
        /// These identity and bond properties match IDeviceData one for one and are settable here
        /// as well.
        /// </summary>
        string SerialNumber { get; set; }
        string ModelNumber { get; set; }
        IChannel Channel { get; }

        PerformanceData PerformanceData { get; }

        string DimVersion { get; set; }
        string BleIdentifier { get; set; }
        string RelationshipKey { get; set; }
        long RelationshipTimestamp { get; set; }
        bool DeviceAtERI { get; set; }
        bool ServiceApp { get; set; }
        bool BluetoothEnabled { get; }
        bool HasBluetoothPermission { get; }
        bool InService { get; }

        bool Bonded { get; set; }
        /// <summary>
        /// Settable, unlike InService, so callers can mark a connection attempt as under way.
        /// </summary>
        bool ConnectionInProgress { get; set; }
        /// <summary>
        /// The same mock flags are also passed to Initialize.
        /// </summary>
        bool MockDeviceInteractions { get; set; }
        bool MockDeviceAutoAdvertise { get; set; }

        DateTimeOffset? LastDiscovered { get; set; }

        /// <summary>
        /// The communication state machine is supplied by the caller; the parameter name indicates
        /// a mock is expected.
        /// </summary>
        void Initialize(ICommunicationStateMachine mockCommunicationStateMachine, bool mockDeviceInteractions, bool mockDeviceAutoAdvertise, bool isVerboseLogging);

        void BondLost();
        void StartBluetoothSession(byte[] caPublicKey, SessionAttributes sessionAttributes, AppBluetoothConfig appBluetoothConfig);
        void StartWorkflowSession();

        /// <summary>
        /// Connect to device
        /// </summary>
        void Connect(ConnectionConfiguration connectionConfiguration);

        /// <summary>
        /// Disconnect from device
        /// </summary>
        /// <param name="disconnectReason"></param>
        void Disconnect(DisconnectReason disconnectReason = DisconnectReason.Normal);
        /// <summary>
        /// Takes a DeviceEntry and serializes it into this device's data.
        /// </summary>
        void SerializeDeviceEntry(DeviceEntry deviceEntry);
        void SaveDeviceInformation();

        /// <summary>
        /// The async form of SaveDeviceInformation, for callers that must not block.
        /// </summary>
        Task SaveDeviceInformationAsync();
        void SetProxyLoggingVerbose(bool isVerbose);

        void InitializeBluetoothLibraries();
        /// <summary>
        /// The same request appears on ICommunicationStateMachine.
        /// </summary>
        void RequestBluetoothSessionRestart();
    }
}

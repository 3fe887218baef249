/*
 * Drives device communication as a state machine. A caller starts a session with key material and
 * configuration, connects, and later disconnects with a reason. It exposes the active channel,
 * performance data and an in-service flag.
 */
using Cytebex.Platform.IMD.Workflow.Communication;
using Cytebex.Platform.IMD.Data;
namespace Cytebex.Platform.IMD.Communication
{
    public interface ICommunicationStateMachine
    {
        IChannel Channel { get; }
        PerformanceData PerformanceData { get; }
        bool InService { get; }

        void Execute(object data = null);

        /// <summary>
        /// Takes the CA public key bytes together with the session and Bluetooth settings.
        /// </summary>
        void StartSession(byte[] caPublicKey, SessionAttributes sessionAttributes, AppBluetoothConfig appBluetoothConfig);
        void ConnectToDevice(ConnectionConfiguration connectionConfiguration);
        /// <summary>
        /// The DisconnectReason value tells the state machine why the link is being closed.
        /// </summary>
        void Disconnect(DisconnectReason disconnectReason);
        void StartWorkflowSession();
        void RequestBluetoothSessionRestart();
    }
}

/*
 * A communication channel that exposes its underlying socket.
 */
namespace Cytebex.Platform.IMD.Workflow.Communication
{
    public interface IChannel
    {
        ISocket Socket { get; }
    }
}

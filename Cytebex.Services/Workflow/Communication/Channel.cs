/*
 * Channel implementation that wraps the socket given at construction.
 */
namespace Cytebex.Services.Workflow.Communication
{
    public class Channel : IChannel
    {
        public Channel(ISocket socket)
        {
            Socket = socket;
        }

        public ISocket Socket { get; }
    }
}

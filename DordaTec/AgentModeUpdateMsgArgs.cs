/*
 * Message arguments that carry a single agent mode byte, always created with a Success status.
 */
namespace DordaTec
{
    public class AgentModeUpdateMsgArgs : CommProxyMsgArgs
    {
        public byte AgentMode;

        public AgentModeUpdateMsgArgs(byte agentMode) : base(CommProxyStatus.Success)
        {
            this.AgentMode = agentMode;
        }
    }
}
